/*
 * Runs the updater as a separate dotnet process and checks that bad input is refused through exit
 * codes, a failed marker file, the result file and the error output.
 */
using System.Text.Json;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.Tests;

public class UpdaterTests
{
    /// <summary>
    /// Starts the built updater dll under dotnet with the given arguments and a one minute timeout.
    /// </summary>
    static Task<ProcessResult> Updater(params string[] args) =>
        ChildProcess.RunAsync("dotnet", [Path.Combine(AppContext.BaseDirectory, "RENLAVO Backup Updater.dll"), .. args],
            timeout: TimeSpan.FromMinutes(1));

    [Fact]
    public async Task UpdateOutsideTheUpdatesFolderIsRefusedAndNothingInstalled()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        // The installer and update.json are placed in a folder named elsewhere under the temp
        // root, and the updater rejects that folder.
        var stage = Directory.CreateDirectory(Path.Combine(root, "elsewhere")).FullName;
        var installer = Path.Combine(stage, "RENLAVO Backup.msi");
        File.WriteAllText(installer, "msi");
        var config = Path.Combine(stage, "update.json");
        File.WriteAllText(config, JsonSerializer.Serialize(new
        {
            ParentPid = Environment.ProcessId, ParentStartTicks = 0L, Installer = installer, Sha256 = new string('0', 64),
            DataDirectory = data, Executable = Path.Combine(root, "RENLAVO Backup.exe"), InstalledExecutable = Path.Combine(root, "RENLAVO Backup.exe"),
        }));
        var result = await Updater(config);
        Assert.Equal(1, result.ExitCode);
        Assert.Equal("Invalid update folder.", File.ReadAllText(Path.Combine(stage, "failed")));
        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "update-result.json")));
        Assert.False(report.RootElement.GetProperty("installed").GetBoolean());
        // A result with installed set to false is still written to the data folder, but no install
        // log appears there.
        Assert.False(File.Exists(Path.Combine(data, "last-update-install.log")));
    }

    [Fact]
    public async Task WrongArgumentsAndAForeignShutdownParentAreRefused()
    {
        // Zero or two arguments give exit code 2; shutdown mode with the test's own process id is
        // refused with exit code 1.
        Assert.Equal(2, (await Updater()).ExitCode);
        Assert.Equal(2, (await Updater("a.json", "b.json")).ExitCode);
        var shutdown = await Updater("--shutdown-after-jobs", Environment.ProcessId.ToString());
        Assert.Equal(1, shutdown.ExitCode);
        Assert.Contains("Invalid shutdown parent.", shutdown.Error);
    }
}
