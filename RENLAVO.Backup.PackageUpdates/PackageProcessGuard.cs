/*
 * Scans every running process and reports whether any matches the recipe's process names, ignoring
 * case, or runs an executable under the install folder.
 */
using System.ComponentModel;
using System.Diagnostics;
using RENLAVO.Backup.PackageMaintenance;

namespace RENLAVO.Backup.PackageUpdates;

// An application is running when one of its reviewed processes, or any process from its install folder, is.
internal static class PackageProcessGuard
{
    internal static bool IsRunning(ReviewedPackageRecipe? recipe, string installDirectory)
    {
        // The trailing separator keeps C:\App from matching C:\Apps\x.exe. A relative or empty
        // path leaves root empty, which turns the folder check off.
        string root = Path.IsPathFullyQualified(installDirectory)
            ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory)) + Path.DirectorySeparatorChar : "";
        bool running = false;
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    running |= recipe?.Processes.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase) == true
                        || root.Length > 0 && process.MainModule?.FileName is string path && path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception error) when (error is InvalidOperationException or Win32Exception or NotSupportedException) { }
            }
        }
        return running;
    }
}
