/*
 * Asks the package worker for an inventory. DiscoverAsync validates the request, serializes it and
 * bounds its UTF-8 size. It then runs the worker with --discover under a three-minute timeout and
 * an output cap. Finally it deserializes the report and validates it before returning it.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using RENLAVO.Backup.DeviceMaintenance;
using RENLAVO.Backup.PackageMaintenance;

namespace RENLAVO.Backup.Core
{
    /// <summary>
    /// Runs the current-user package worker with <c>--discover</c>: the request goes to its
    /// standard input and its validated report comes back on standard output.
    /// </summary>
    public sealed class WindowsPackageInventory : IMaintenancePackageInventory
    {
        private readonly string executable;

        public WindowsPackageInventory(string? executable = null)
        {
            // Without an explicit path, the worker is looked for in a PackageUpdates folder beside
            // the running application.
            this.executable = executable ?? Path.Combine(AppContext.BaseDirectory, "PackageUpdates",
                DeviceBrokerProtocol.PackageWorkerFileName);
        }

        public async Task<PackageInventoryReport> DiscoverAsync(PackageInventoryRequest request, CancellationToken token)
        {
            PackageUpdateProtocol.Validate(request);
            string input = JsonSerializer.Serialize(request, PackageUpdateProtocol.Json);
            // The limit counts UTF-8 bytes, not characters, so text with non-ASCII characters
            // reaches it at fewer characters.
            if (Encoding.UTF8.GetByteCount(input) > PackageUpdateProtocol.MaximumInputBytes)
                throw new InvalidDataException("The package inventory request exceeded its bounded size.");
            var process = await ChildProcess.RunAsync(executable, ["--discover"], token: token, standardInput: input,
                outputCapacity: PackageUpdateProtocol.MaximumOutputBytes, timeout: TimeSpan.FromMinutes(3));
            // Exit code 1 carries the worker's own limited report.
            if (process.ExitCode is not (0 or 1))
                throw new IOException("The bounded package inventory could not complete.");
            var report = JsonSerializer.Deserialize<PackageInventoryReport>(process.Output, PackageUpdateProtocol.Json)
                ?? throw new InvalidDataException("Missing package inventory.");
            // The report is validated even after exit code 1, so a limited report passes only when
            // it meets the protocol rules.
            PackageUpdateProtocol.Validate(report);
            return report;
        }
    }
}
