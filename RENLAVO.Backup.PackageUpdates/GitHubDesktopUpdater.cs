/*
 * Updates a per-user GitHub Desktop install with its own Update.exe, fed from a protected local
 * folder. PrepareAsync checks the versions and running updaters, and leases Update.exe. It reads
 * the official RELEASES list for the installed version, downloads the target full package while
 * hashing it, and checks the size, SHA-1 and signatures. Only then does it write a one-line
 * RELEASES file and return a plan. Each later step revalidates that plan. ValidatePreparedAsync
 * rechecks the files PrepareAsync left, StartInfo builds the "--update <feed>" command, and Verify
 * judges the result from the registry, the signed target executable and the running processes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using RENLAVO.Backup.DeviceMaintenance;

namespace RENLAVO.Backup.PackageUpdates;

// GitHub Desktop's own Squirrel updater, fed from a protected local copy of one exact official release.
internal static class GitHubDesktopUpdater
{
    internal const string PackageId = "GitHub.GitHubDesktop";
    private const string Feed = "https://central.github.com/api/deployments/desktop/desktop/latest";
    private const string PackageHost = "desktop.githubusercontent.com";
    /// <summary>
    /// 512 &lt;&lt; 20 is 536,870,912 bytes (512 MiB). It caps both the download and each
    /// executable extracted from it.
    /// </summary>
    private const long MaximumPackageBytes = 512L << 20;
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private static string PackageName(string version) => "GitHubDesktop-" + version + "-full.nupkg";
    /// <summary>
    /// Builds a line such as "&lt;40 uppercase hex&gt; GitHubDesktop-3.4.1-full.nupkg 123456".
    /// ValidatePreparedAsync compares the RELEASES file against this text exactly.
    /// </summary>
    private static string ReleaseLine(GitHubDesktopUpdatePlan plan) => $"{plan.PackageSha1.ToUpperInvariant()} {PackageName(plan.TargetVersion)} {plan.PackageBytes}";
    internal static string FeedDirectory(string directory) => Path.Combine(directory, "feed");

    internal static (Version Installed, Version Target) Versions(string installed, string target)
    {
        if (!Version.TryParse(installed, out Version? current) || !Version.TryParse(target, out Version? next)
            || next.Build < 0 || next.Revision >= 0 || next.ToString() != target || next <= current)
            throw new IOException("GitHub Desktop's updater is used only for a newer stable release of the installed version.");
        return (current, next);
    }

    // Item1: Update.exe or Squirrel.exe is running; Item2: GitHub Desktop runs from a folder other than the target's.
    internal static (bool UpdaterActive, bool OldApplicationActive) Processes(string target)
    {
        // The trailing separator keeps a sibling folder such as "GitHubDesktopOld" from matching
        // the prefix.
        string root = Path.GetFullPath(NativeUpdaterTrust.GitHubDesktopRoot) + Path.DirectorySeparatorChar;
        string current = root + "app-" + target + Path.DirectorySeparatorChar;
        bool updater = false, old = false;
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                string? path;
                // A process whose main module cannot be read, for example because access is denied
                // or it has exited, is skipped rather than failing the scan.
                try { path = process.MainModule?.FileName; }
                catch (Exception error) when (error is Win32Exception or InvalidOperationException or NotSupportedException) { continue; }
                if (path is null || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                string name = Path.GetFileName(path);
                updater |= name.Equals("Update.exe", StringComparison.OrdinalIgnoreCase) || name.Equals("Squirrel.exe", StringComparison.OrdinalIgnoreCase);
                // A GitHubDesktop.exe running from any folder other than app-<target> counts as
                // the old application still running.
                old |= name.Equals("GitHubDesktop.exe", StringComparison.OrdinalIgnoreCase) && !path.StartsWith(current, StringComparison.OrdinalIgnoreCase);
            }
        }
        return (updater, old);
    }

    internal static async Task<GitHubDesktopUpdatePlan> PrepareAsync(string directory, string installed, string target, CancellationToken token)
    {
        Versions(installed, target);
        if (Processes(target).UpdaterActive) throw new IOException("GitHub Desktop is already updating itself. Try again after it finishes.");
        using NativeUpdaterLease updater = NativeUpdaterTrust.LeaseGitHubDesktopUpdater(null);
        using HttpResponseMessage releases = await http.GetAsync(Feed + "/RELEASES?version=" + Uri.EscapeDataString(installed) + "&env=production", token);
        releases.EnsureSuccessStatusCode();
        // The package address is resolved against the final request URI, so the package file name
        // replaces the last path segment of the RELEASES address that was actually served.
        Uri source = releases.RequestMessage!.RequestUri!;
        string text = await releases.Content.ReadAsStringAsync(token);
        // A body over 1 MiB is treated as empty, so it yields no matches and fails the check
        // below. Each line needs a 40-digit hex hash, a name and a size of 1 to 12 digits, and
        // only lines naming exactly the target package are kept.
        Match[] lines = Regex.Matches(text.Length <= 1 << 20 ? text : "", @"^([0-9A-Fa-f]{40})\s+(\S+)\s+(\d{1,12})\s*$", RegexOptions.Multiline)
            .Where(m => m.Groups[2].Value == PackageName(target)).ToArray();
        if (lines.Length != 1) throw new IOException("The official feed does not offer exactly this GitHub Desktop release.");
        // The feed's hash is lowercased so it compares directly with the lowercase hex computed
        // from the download.
        GitHubDesktopRelease release = new(lines[0].Groups[1].Value.ToLowerInvariant(), long.Parse(lines[0].Groups[3].Value));
        Uri package = new(source, PackageName(target));
        string feed = FeedDirectory(directory), file = Path.Combine(feed, PackageName(target));
        ProtectedMaintenanceFiles.CreateJobDirectory(feed);
        using IncrementalHash sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1), sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long bytes = 0;
        using (HttpResponseMessage response = await http.GetAsync(package, HttpCompletionOption.ResponseHeadersRead, token))
        {
            response.EnsureSuccessStatusCode();
            await using Stream input = await response.Content.ReadAsStreamAsync(token);
            // CreateNew throws if a package file is already in the feed folder, so a leftover from
            // an earlier run stops preparation.
            await using FileStream output = new(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, FileOptions.WriteThrough);
            byte[] buffer = new byte[131072];
            for (int read; (read = await input.ReadAsync(buffer, token)) > 0;)
            {
                // The download stops as soon as the running total passes the smaller of the
                // declared size and 512 MiB. With a declared size of 100, the 101st byte throws. A
                // download that is too short is caught by the size check after the loop.
                if ((bytes += read) > Math.Min(release.Bytes, MaximumPackageBytes)) throw new IOException("The GitHub Desktop package exceeded its size.");
                sha1.AppendData(buffer, 0, read);
                sha256.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), token);
            }
        }
        GitHubDesktopUpdatePlan plan = new()
        {
            InstalledVersion = installed, TargetVersion = target, UpdaterSha256 = updater.Sha256,
            PackageSha1 = Convert.ToHexString(sha1.GetHashAndReset()).ToLowerInvariant(),
            PackageSha256 = Convert.ToHexString(sha256.GetHashAndReset()).ToLowerInvariant(),
            PackageBytes = bytes, PackageUri = package.AbsoluteUri
        };
        // SHA-1 and length are what the feed vouches for. The SHA-256 computed alongside them is
        // recorded for the later rechecks.
        if (plan.PackageSha1 != release.Sha1 || bytes != release.Bytes) throw new IOException("The GitHub Desktop package does not match the official feed.");
        ValidatePlan(plan);
        VerifyExecutables(file, Path.Combine(directory, "signature-check"));
        // RELEASES is written only after every check has passed, so the updater's feed never lists
        // an unverified package.
        await File.WriteAllTextAsync(Path.Combine(feed, "RELEASES"), ReleaseLine(plan), token);
        return plan;
    }

    // Every executable in the package's application folder must carry GitHub's signature.
    private static void VerifyExecutables(string package, string scratch)
    {
        ProtectedMaintenanceFiles.CreateJobDirectory(scratch);
        using ZipArchive archive = ZipFile.OpenRead(package);
        // Every .exe anywhere under lib/net45/ is included, subfolders too.
        ZipArchiveEntry[] executables = archive.Entries.Where(e => e.FullName.StartsWith("lib/net45/", StringComparison.Ordinal)
            && e.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).ToArray();
        // The layout must have 1 to 16 executables, including one named exactly GitHubDesktop.exe,
        // and each must declare at most 512 MiB.
        if (executables.Length is 0 or > 16 || !executables.Any(e => e.Name == "GitHubDesktop.exe") || executables.Any(e => e.Length > MaximumPackageBytes))
            throw new IOException("The GitHub Desktop package layout is not the reviewed one.");
        foreach (ZipArchiveEntry entry in executables)
        {
            string path = Path.Combine(scratch, entry.Name);
            // Each executable is extracted by its bare name without overwrite. Two entries with
            // the same name in different subfolders make the second extraction throw. Each file is
            // deleted right after its signature check.
            entry.ExtractToFile(path);
            try { PackageInstallerTrust.Verify(path, PackageId); }
            finally { File.Delete(path); }
        }
        // A non-recursive delete, which succeeds only because every extracted file was already
        // removed.
        Directory.Delete(scratch);
    }

    internal static void ValidatePlan(GitHubDesktopUpdatePlan plan)
    {
        Versions(plan.InstalledVersion, plan.TargetVersion);
        // The plan must match the format string. Its hashes must be lowercase hex of the exact
        // length and its size must be 1 byte to 512 MiB. The package URI must be https on the
        // package host and end in the target's package file name.
        if (plan.Format != "dd-backup-github-desktop-native-1" || !Hex(plan.UpdaterSha256, 64) || !Hex(plan.PackageSha256, 64)
            || !Hex(plan.PackageSha1, 40) || plan.PackageBytes is <= 0 or > MaximumPackageBytes
            || !Uri.TryCreate(plan.PackageUri, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps
            || uri.Host != PackageHost || Path.GetFileName(uri.AbsolutePath) != PackageName(plan.TargetVersion))
            throw new InvalidDataException("The GitHub Desktop preparation is outside its reviewed contract.");
    }

    /// <summary>
    /// The anchors and the lowercase-only class reject uppercase hex, padding and trailing
    /// newlines.
    /// </summary>
    private static bool Hex(string value, int length) => Regex.IsMatch(value, @"\A[a-f0-9]{" + length + @"}\z");

    internal static async Task ValidatePreparedAsync(string directory, GitHubDesktopUpdatePlan plan, CancellationToken token)
    {
        ValidatePlan(plan);
        string feed = FeedDirectory(directory), releases = Path.Combine(feed, "RELEASES"), package = Path.Combine(feed, PackageName(plan.TargetVersion));
        ProtectedMaintenanceFiles.DemandProtected(feed, true);
        // The feed must hold exactly the package and RELEASES, nothing more or less. Sorting both
        // sides makes the comparison independent of enumeration order.
        if (!Directory.EnumerateFileSystemEntries(feed).Order().SequenceEqual(new[] { package, releases }.Order()))
            throw new IOException("The protected GitHub Desktop feed changed.");
        ProtectedMaintenanceFiles.DemandProtected(releases, false);
        ProtectedMaintenanceFiles.DemandProtected(package, false);
        await using FileStream stream = new(package, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The package is hashed through a stream that allows only other readers, so it cannot be
        // changed while it is compared with the plan's length and SHA-256.
        if (await File.ReadAllTextAsync(releases, token) != ReleaseLine(plan) || stream.Length != plan.PackageBytes
            || Convert.ToHexString(await SHA256.HashDataAsync(stream, token)).ToLowerInvariant() != plan.PackageSha256)
            throw new IOException("The protected GitHub Desktop feed changed.");
    }

    internal static ProcessStartInfo StartInfo(string directory, GitHubDesktopUpdatePlan plan, string updater)
    {
        ValidatePlan(plan);
        // The updater starts without the shell, without a window and in its own folder, with only
        // "--update" and the feed folder as arguments.
        ProcessStartInfo start = new(updater) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(updater)! };
        start.ArgumentList.Add("--update");
        start.ArgumentList.Add(FeedDirectory(directory));
        return start;
    }

    // The user's fresh uninstall registration and the signed target executable; staged files alone are no proof.
    internal static GitHubDesktopInstalledProof Verify(GitHubDesktopUpdatePlan plan)
    {
        ValidatePlan(plan);
        (bool active, bool old) = Processes(plan.TargetVersion);
        using RegistryKey? registration = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GitHubDesktop");
        string version = registration?.GetValue("DisplayVersion") as string ?? "";
        // The target executable is expected at GitHubDesktop\app-<target
        // version>\GitHubDesktop.exe.
        string executable = Path.Combine(NativeUpdaterTrust.GitHubDesktopRoot, "app-" + plan.TargetVersion, "GitHubDesktop.exe");
        bool staged = File.Exists(executable), signed = false;
        // A signature failure of these kinds counts as unsigned instead of aborting the check. A
        // non-empty result from Verify counts as signed.
        try { signed = staged && PackageInstallerTrust.Verify(executable, PackageId).Length > 0; }
        catch (Exception error) when (error is IOException or CryptographicException) { }
        // The first value means the install exists: the registration key is present and Update.exe
        // is still there. Success needs the registered version to equal the target, a signed
        // target executable, no running updater and no old copy still running.
        return new(registration is not null && File.Exists(Path.Combine(NativeUpdaterTrust.GitHubDesktopRoot, "Update.exe")),
            version, version == plan.TargetVersion && signed && !active && !old, active, old, staged);
    }
}
