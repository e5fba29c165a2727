/*
 * Runs the built package worker executable in two ways. The first goes through
 * WindowsPackageInventory and WindowsPackageUpdateAdapter against a catalog file. The second
 * starts the worker directly with a request on standard input. The JSON helper writes one catalog
 * package with an installed version and one available version, which decides whether that package
 * looks outdated.
 */
using System.Text.Json;
using RENLAVO.Backup.Core;
using RENLAVO.Backup.DeviceMaintenance;
using RENLAVO.Backup.PackageMaintenance;

namespace RENLAVO.Backup.Tests;

public class PackageWorkerTests
{
    /// <summary>
    /// ChangeExtension adds .exe on Windows and, given null, strips the extension elsewhere.
    /// </summary>
    static readonly string Worker = Path.Combine(AppContext.BaseDirectory, "PackageUpdates",
        Path.ChangeExtension(DeviceBrokerProtocol.PackageWorkerFileName, OperatingSystem.IsWindows() ? ".exe" : null));

    /// <summary>
    /// The $$ raw string makes double braces the interpolation, so single braces stay literal JSON.
    /// </summary>
    static string Installed(string id, string version, string type, string available, string availableType) => $$"""
        { "Id": "{{id}}", "Name": "{{id}}", "Installed": { "Version": "{{version}}", "Scope": "Machine", "InstallerType": "{{type}}" },
          "Versions": [ { "Version": "{{available}}", "Publisher": "Vendor", "Installers": [ { "InstallerType": "{{availableType}}",
            "Architecture": "X64", "Scope": "System", "ElevationRequirement": "Unknown", "File": "setup.exe" } ] } ] }
        """;

    [Fact]
    public async Task DiscoveryThroughTheWorkerOffersTheOnePackageWithANewerVersion()
    {
        var catalog = Path.Combine(Directory.CreateTempSubdirectory().FullName, "catalog.json");
        File.WriteAllText(catalog, $$"""
            { "Source": { "Name": "winget", "Type": "Microsoft.PreIndexed.Package", "Argument": "https://cdn.winget.microsoft.com/cache" },
              "Packages": [ {{Installed("Git.Git", "2.44.0", "inno", "2.45.1", "Inno")}}, {{Installed("Kitware.CMake", "3.30.2", "msi", "3.30.2", "Wix")}},
                {{Installed("7zip.7zip", "24.08", "exe", "24.08", "Exe")}} ] }
            """);
        // Set on the test process so the worker process started by the inventory inherits it.
        Environment.SetEnvironmentVariable("RENLAVO_WINGET_CATALOG", catalog);
        var adapter = new WindowsPackageUpdateAdapter(new WindowsPackageInventory(Worker));
        var report = await adapter.DiscoverAsync(MaintenanceUpdateDomain.Applications, [], CancellationToken.None);
        Assert.True(report.Completed);
        // CMake and 7-Zip list their installed version as available, so Git 2.44.0 to 2.45.1 is
        // the only candidate; its product key comes back upper-cased.
        var git = Assert.Single(report.Candidates);
        Assert.Equal(("GIT.GIT", "2.44.0", "2.45.1"), (git.ProductKey, git.InstalledVersion, git.TargetVersion));
        // The reviewed Inno recipe applies; without the administrator broker it waits for its setup.
        Assert.Equal(MaintenanceUpdateCapability.RequiresAdministrator, git.Capability);
        Assert.Equal(MaintenanceUpdateResolution.AdministratorSetup, git.Resolution);
    }

    [Fact]
    public async Task AMalformedPackageIdGetsALimitedReportAndExitCodeOne()
    {
        var request = JsonSerializer.Serialize(new PackageInventoryRequest
        {
            Known = [new() { CandidateId = new string('a', 64), PackageId = "not a package", TargetVersion = "1.0" }]
        }, PackageUpdateProtocol.Json);
        // The serialized request is sent to standard input with --discover; the package id
        // containing spaces is the malformed one.
        var result = await ChildProcess.RunAsync(Worker, ["--discover"], standardInput: request, timeout: TimeSpan.FromMinutes(1));
        Assert.Equal(1, result.ExitCode);
        var report = JsonSerializer.Deserialize<PackageInventoryReport>(result.Output, PackageUpdateProtocol.Json)!;
        Assert.True(report.Limited);
        Assert.False(report.Completed);
        // Even with exit code 1 the output is a parseable report, marked Limited and not
        // Completed, with no updates.
        Assert.Empty(report.Updates);
    }
}
