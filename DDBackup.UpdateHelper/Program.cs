/*
 * Runs in one of two modes chosen by the arguments: a shutdown host when given
 * "--shutdown-after-jobs" and a pid, or an update installer when given one path to a JSON settings
 * file. The update path loads the settings and rejects reparse points and unexpected folders. It
 * checks the installer's SHA-256 and signature, signals readiness, and waits for the parent
 * process to exit. It then rechecks the hash and runs msiexec silently. Results are reported
 * through marker files in the staging folder and update-result.json in the data folder, and the
 * finally block relaunches the new or previous executable once the handoff has approved the
 * install. ShutdownHost checks that its parent is the executable beside this helper, asks other
 * processes' visible windows to close, waits, then powers off.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using RENLAVO.Backup.Security;

static class Program
{
    /// <summary>
    /// Case-insensitive property matching lets JSON keys in any casing bind to Config's positional
    /// record parameters.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// ParentStartTicks must equal the parent's start time in UTC ticks or the handoff throws;
    /// Sha256 must be 64 hex characters for the automatic commit check, and Automatic defaults to
    /// false when the key is absent.
    /// </summary>
    sealed record Config(
        int ParentPid,
        long ParentStartTicks,
        string Installer,
        string Sha256,
        string DataDirectory,
        string Executable,
        string InstalledExecutable,
        bool Automatic = false);

    static bool Inside(string parent, string child) => Path.GetFullPath(child).StartsWith(Path.GetFullPath(parent).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Walks from the full path up to the drive root and throws on any existing element with the
    /// ReparsePoint attribute; elements that don't exist yet are skipped, so a file about to be
    /// created passes when its existing ancestors are plain.
    /// </summary>
    static void NoLinks(string path)
    {
        for (DirectoryInfo? d = new(Path.GetFullPath(path)); d != null; d = d.Parent)
        {
            if (Directory.Exists(d.FullName) || File.Exists(d.FullName))
            {
                FileAttributes attributes = File.GetAttributes(d.FullName);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("Invalid update folder.");
                }
            }
        }
    }

    /// <summary>
    /// Deletes a tree depth-first, returning true when the path is absent or fully removed and
    /// false, possibly after partial deletion, on any reparse-point entry or IO or access error;
    /// the reparse check comes before Directory.Exists so a linked folder is never descended into.
    /// </summary>
    static bool Clean(string path)
    {
        if (!Directory.Exists(path))
        {
            return true;
        }
        try
        {
            NoLinks(path);
            foreach (string child in Directory.EnumerateFileSystemEntries(path))
            {
                FileAttributes attributes = File.GetAttributes(child);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }
                if (Directory.Exists(child))
                {
                    if (!Clean(child))
                    {
                        return false;
                    }
                }
                else
                {
                    File.Delete(child);
                }
            }
            // This non-recursive delete works only because every child was removed above.
            Directory.Delete(path);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns uppercase hex, so callers compare with Config.Sha256 ignoring case.
    /// </summary>
    static string Hash(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Returns 2 for a wrong argument count, 1 for any failure and 0 for success or when the
    /// handoff declines the install.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        // For example "--shutdown-after-jobs 1234" goes to ShutdownHost, while
        // "--shutdown-after-jobs 0" falls through and returns 2 because two arguments were given.
        if (args.Length == 2 && args[0] == "--shutdown-after-jobs" &&
            int.TryParse(args[1], out int shutdownParentPid) && shutdownParentPid > 0)
        {
            return await ShutdownHost.RunAsync(shutdownParentPid).ConfigureAwait(false);
        }
        if (args.Length != 1)
        {
            return 2;
        }
        // The catch and finally blocks read these: config enables result reporting, stage enables
        // marker files, installed chooses which executable is relaunched and parentExited alone
        // gates the relaunch.
        Config? config = null;
        string? stage = null;
        bool installed = false;
        bool parentExited = false;
        try
        {
            string configFile = Path.GetFullPath(args[0]);
            NoLinks(configFile);
            // A file holding JSON null would deserialize to null, so it is turned into an
            // exception here.
            config = JsonSerializer.Deserialize<Config>(File.ReadAllText(configFile), JsonOptions) ?? throw new IOException("Invalid update settings.");
            stage = Path.GetDirectoryName(configFile);
            string updateDirectory = Path.Combine(config.DataDirectory, "updates");
            NoLinks(config.DataDirectory);
            NoLinks(stage!);
            string localAppPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string expectedInstalled = Path.Combine(localAppPath, "Programs", "RENLAVO Backup", "RENLAVO Backup.exe");
            // The installed path must match exactly, because string != compares case-sensitively.
            if (!Inside(updateDirectory, stage!) ||
                Path.GetDirectoryName(Path.GetFullPath(config.Installer)) != stage ||
                Path.GetFullPath(config.InstalledExecutable) != expectedInstalled)
            {
                throw new IOException("Invalid update folder.");
            }
            if (!Hash(config.Installer).Equals(config.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("The update checksum could not be verified. Try again.");
            }
            // Verify throws on a bad signature or publisher, so the "ready" marker is written only
            // after both the checksum and signature checks pass.
            TrustedPublisher.Verify(config.Installer);
            bool approved = await AutomaticUpdateHandoff.WaitForParentExitAsync(
                stage!, config.ParentPid, config.ParentStartTicks, config.Sha256, config.Automatic,
                () => File.WriteAllText(Path.Combine(stage!, "ready"), "verified")).ConfigureAwait(false);
            // Declined means an automatic update without a matching commit file; parentExited
            // stays false, so nothing is relaunched.
            if (!approved)
            {
                File.WriteAllText(Path.Combine(stage!, "completed"), Environment.ProcessId.ToString());
                return 0;
            }
            parentExited = true;
            // The installer is hashed again after the wait, and the install goes ahead only if the
            // file still matches.
            if (!Hash(config.Installer).Equals(config.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("The installer changed before installation.");
            }
            // Using ArgumentList quotes each argument separately, so installer and log paths with
            // spaces pass intact.
            ProcessStartInfo installer = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            foreach (string argument in new[] { "/i", config.Installer, "/qn", "/norestart",
                "REBOOT=ReallySuppress", "MSIRESTARTMANAGERCONTROL=Disable",
                "/L*v", Path.Combine(config.DataDirectory, "last-update-install.log") })
            {
                installer.ArgumentList.Add(argument);
            }
            using (Process process = Process.Start(installer) ?? throw new IOException("The update installer could not start."))
            {
                await process.WaitForExitAsync().ConfigureAwait(false);
                // Exit codes 0 and 3010 both count as success; any other code throws with the code
                // in the message and leaves installed false.
                if (process.ExitCode != 0 && process.ExitCode != 3010)
                {
                    throw new IOException("Installer exit code: " + process.ExitCode);
                }
            }
            installed = true;
            // A failed cache cleanup does not fail the update; it is only recorded as
            // cacheDeleted.
            bool cacheDeleted = Clean(Path.Combine(config.DataDirectory, "cache"));
            File.WriteAllText(Path.Combine(config.DataDirectory, "update-result.json"), JsonSerializer.Serialize(new
            {
                success = true,
                cacheDeleted
            }));
            return 0;
        }
        catch (Exception ex)
        {
            // Without config there is no data folder to write to, so only exit code 1 reports the
            // failure; installed can be true here when a step after msiexec threw.
            if (config != null)
            {
                File.WriteAllText(Path.Combine(config.DataDirectory, "update-result.json"), JsonSerializer.Serialize(new
                {
                    installed,
                    message = "Update failed. The previous installation and settings are retained.",
                    detail = ex.Message
                }));
                if (stage != null)
                {
                    File.WriteAllText(Path.Combine(stage, "failed"), ex.Message);
                }
            }
            return 1;
        }
        finally
        {
            // Relaunch happens after success or failure once parentExited is set: a failed msiexec
            // relaunches config.Executable, a successful one InstalledExecutable, and the catch
            // runs first, so "failed" is written before "completed".
            if (config != null && parentExited)
            {
                string executable = installed ? config.InstalledExecutable : config.Executable;
                if (File.Exists(executable))
                {
                    // Automatic updates relaunch without a visible window and with --tray added by
                    // RelaunchArguments.
                    ProcessStartInfo info = new(executable)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = config.Automatic,
                        WindowStyle = config.Automatic ? System.Diagnostics.ProcessWindowStyle.Hidden : System.Diagnostics.ProcessWindowStyle.Normal
                    };
                    foreach (string arg in AutomaticUpdateHandoff.RelaunchArguments(config.DataDirectory, config.Automatic))
                    {
                        info.ArgumentList.Add(arg);
                    }
                    if (stage != null)
                    {
                        // "completed" is written before Process.Start, so it exists even if
                        // starting the executable throws.
                        File.WriteAllText(Path.Combine(stage, "completed"), Environment.ProcessId.ToString());
                    }
                    Process.Start(info);
                }
            }
        }
    }
}

static class ShutdownHost
{
    [DllImport("user32.dll")]
    static extern bool EnumWindows(WindowCallback callback, nint parameter);

    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll")]
    static extern nint GetShellWindow();

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// GetProcessById throws ArgumentException for an unknown pid, and any failure, including a
    /// parent whose main module is not the executable beside this helper, ends as exit code 1 with
    /// the message on stderr.
    /// </summary>
    public static async Task<int> RunAsync(int parentPid)
    {
        try
        {
            using Process parent = Process.GetProcessById(parentPid);
            string expected = Path.Combine(AppContext.BaseDirectory, "RENLAVO Backup.exe");
            if (!string.Equals(parent.MainModule?.FileName, expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Invalid shutdown parent.");
            }

            // Real delays are passed in, so ShutdownSequence waits in one-second steps before
            // PowerOff.
            await RENLAVO.Backup.SystemActions.ShutdownSequence.RunAsync(
                () => RequestNormalClose(parentPid),
                PowerOff,
                duration => Task.Delay(duration)).ConfigureAwait(false);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }


    /// <summary>
    /// Takes one snapshot of visible top-level windows, skipping those of the shell, this helper
    /// and the parent, and posts message 0x10 to each; the returned probe stays true while any
    /// snapshot handle still exists and still belongs to the same process id.
    /// </summary>
    static Func<bool> RequestNormalClose(int parentPid)
    {
        uint shellPid;
        GetWindowThreadProcessId(GetShellWindow(), out shellPid);
        var windows = new List<(nint Handle, uint Process)>();
        EnumWindows((window, parameter) =>
        {
            GetWindowThreadProcessId(window, out uint windowPid);
            if (IsWindowVisible(window) && windowPid != shellPid &&
                windowPid != Environment.ProcessId && windowPid != parentPid)
            {
                windows.Add((window, windowPid));
            }
            // Returning true keeps EnumWindows going through every window.
            return true;
        }, nint.Zero);

        foreach ((nint window, _) in windows)
        {
            // PostMessage failures are ignored; a window that stays open just keeps the probe true
            // until the sequence times out.
            PostMessage(window, 0x10, nint.Zero, nint.Zero);
        }
        return () => windows.Any(item => IsWindow(item.Handle) &&
            GetWindowThreadProcessId(item.Handle, out uint currentPid) != 0 && currentPid == item.Process);
    }

    /// <summary>
    /// Runs shutdown.exe from the System folder with /s /f /t 0 and a comment, so the power-off
    /// begins without delay.
    /// </summary>
    static async Task PowerOff()
    {
        ProcessStartInfo info = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "shutdown.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        foreach (string argument in new[] { "/s", "/f", "/t", "0", "/d", "p:4:1", "/c", "RENLAVO Backup: the current backup queue has finished." })
        {
            info.ArgumentList.Add(argument);
        }
        using Process process = Process.Start(info) ?? throw new IOException("Windows shutdown could not start.");
        // Both pipes are drained before waiting, so a full output buffer cannot stall the child
        // before it exits.
        Task<string> error = process.StandardError.ReadToEndAsync();
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync().ConfigureAwait(false);
        // A nonzero exit throws with the captured error and output text appended.
        if (process.ExitCode != 0)
        {
            throw new IOException("Windows refused shutdown (" + process.ExitCode + "). " +
                                  await error.ConfigureAwait(false) + await output.ConfigureAwait(false));
        }
    }


    /// <summary>
    /// Matches the EnumWindows callback signature; returning false would stop enumeration.
    /// </summary>
    delegate bool WindowCallback(nint window, nint parameter);
}
