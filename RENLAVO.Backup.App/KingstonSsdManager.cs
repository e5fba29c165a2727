/*
 * Opens a vendor's SSD management tool, first downloading and running its setup when no installed
 * executable is found. InstalledPath checks the uninstall registry entry in the 64-bit and then
 * the 32-bit view, accepting only locations under Program Files, then falls back to a fixed
 * folder. OpenAsync downloads into a fresh temporary folder through DownloadAsync, which enforces
 * the request URI and exact byte count. VerifySetupAsync then checks size, SHA-256 and publisher
 * through an InstallerPathLease before setup is launched and awaited. Afterwards the folder is
 * removed and the lookup repeated, and a still-missing install throws IOException.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using RENLAVO.Backup.Core;
using RENLAVO.Backup.Security;
using Microsoft.Win32;

namespace RENLAVO.Backup.App;

internal static class KingstonSsdManager
{
    internal const string SetupUrl =
        "https://media.kingston.com/support/downloads/KSM_setup_1.5.6.5.exe";
    /// <summary>
    /// The exact expected download size. It is enforced against Content-Length, during streaming,
    /// after streaming, and again on the leased file.
    /// </summary>
    private const int SetupBytes = 55_567_032;
    private const string SetupHash =
        "CBB99454CF4CD1A804755ABF89DFD12A1C9A69AEC58028BF8E78EDC49A022E38";
    private const string Publisher = "Kingston Technology Company, Inc";
    private const string Executable = "KSM_Gen15.exe";
    private const string UninstallKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{53F657CD-C4FC-4DCD-826E-6862917532AC}_is1";

    // Formal installations advertise the only supported executable location.
    // A bounded default covers an unregistered portable layout.
    private static string InstalledPath()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = machine.OpenSubKey(UninstallKey);
            if (key?.GetValue("InstallLocation") is string location
                && Path.IsPathFullyQualified(location))
            {
                var path = Path.GetFullPath(Path.Combine(location, Executable));
                // GetFullPath collapses any ".." first. Appending the separator stops a sibling
                // such as "C:\Program FilesX" from passing the prefix test.
                if (path.StartsWith(programFiles + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                    return path;
            }
        }
        var candidate = Path.Combine(programFiles, "Kingston_SSD_Manager", Executable);
        return File.Exists(candidate) ? candidate : null;
    }

    /// <summary>Opens Kingston SSD Manager; installs the verified vendor setup first when it is missing.</summary>
    internal static async Task OpenAsync()
    {
        var installed = InstalledPath();
        if (installed is null)
        {
            // A new GUID-named folder per attempt means the CreateNew open in DownloadAsync does
            // not hit an existing file.
            var folder = Path.Combine(Path.GetTempPath(), "RENLAVO Backup Kingston " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var setup = Path.Combine(folder, Path.GetFileName(new Uri(SetupUrl).LocalPath));
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) })
                    await DownloadAsync(http, setup, CancellationToken.None);
                // Verification reads the lease's stream, and the setup is started from the lease's
                // path, so both steps go through the same lease.
                using var lease = new InstallerPathLease(setup);
                await VerifySetupAsync(lease, CancellationToken.None);
                using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(lease.Path) { UseShellExecute = true })
                    ?? throw new IOException("Kingston setup could not start.");
                await process.WaitForExitAsync();
            }
            finally
            {
                // IOException from the cleanup is swallowed, so it does not replace an exception
                // thrown by the download, verification or setup.
                try { Directory.Delete(folder, true); }
                catch (IOException) { }
            }
            // Setup may exit without installing, so the install is looked up again rather than
            // assumed.
            installed = InstalledPath() ?? throw new IOException("Kingston SSD Manager was not installed.");
        }
        // The tool is started and its Process handle is disposed at once. The method does not wait
        // for the tool.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installed) { UseShellExecute = true })?.Dispose();
    }

    internal static async Task DownloadAsync(HttpClient http, string path, CancellationToken token)
    {
        using var response = await http.GetAsync(SetupUrl,
            HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // Rejects the response if its recorded request URI is not SetupUrl. A Content-Length is
        // checked only when the server sends one, and the streaming count covers the case where it
        // is absent.
        if (response.RequestMessage?.RequestUri?.AbsoluteUri != SetupUrl
            || response.Content.Headers.ContentLength is { } length
            && length != SetupBytes)
            throw new IOException("Unexpected Kingston setup response.");
        await using var input = await response.Content.ReadAsStreamAsync(token);
        await using var output = new FileStream(path, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        var buffer = new byte[64 * 1024];
        long count = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, token)) > 0)
        {
            count += read;
            // Throws before writing the chunk that would pass the limit, so the file never grows
            // beyond SetupBytes.
            if (count > SetupBytes) throw new IOException("Kingston setup exceeds its expected size.");
            await output.WriteAsync(buffer.AsMemory(0, read), token);
        }
        if (count != SetupBytes) throw new IOException("Kingston setup is incomplete.");
    }

    // Keep the known binary size, checksum and Authenticode subject as separate fail-closed checks.
    internal static async Task VerifySetupAsync(InstallerPathLease lease, CancellationToken token)
    {
        // The length check short-circuits, so a wrong-sized file is never hashed. The publisher is
        // checked only after the checksum matches.
        if (lease.Stream.Length != SetupBytes
            || Convert.ToHexString(await SHA256.HashDataAsync(lease.Stream, token)) != SetupHash)
            throw new IOException("Kingston setup checksum verification failed.");
        TrustedPublisher.Verify(lease.Path, Publisher);
    }
}
