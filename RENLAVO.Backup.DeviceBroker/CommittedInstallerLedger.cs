/*
 * Blocks progress while an installer recorded by a transaction is still running. DemandNoRunning
 * scans the job folders whose names pass the transaction check, reads each installer.json, and
 * throws if the recorded process is alive.
 */
using System.Diagnostics;
using System.Text.Json;
using RENLAVO.Backup.DeviceMaintenance;

namespace RENLAVO.Backup.DeviceBroker;

// The package worker records each launched installer in <job>\installer.json.
internal static class CommittedInstallerLedger
{
    private sealed record InstallerProcessEvidence(string TransactionId, string CandidateId, int ProcessId, DateTimeOffset StartUtc);

    public static void DemandNoRunning(string dataDirectory)
    {
        if (!Directory.Exists(dataDirectory)) return;
        foreach (var job in Directory.EnumerateDirectories(dataDirectory).Where(d => DeviceBrokerProtocol.Transaction(Path.GetFileName(d))))
        {
            var path = Path.Combine(job, "installer.json");
            if (!File.Exists(path)) continue;
            var installer = JsonSerializer.Deserialize<InstallerProcessEvidence>(File.ReadAllBytes(path), DeviceBrokerProtocol.Json);
            if (installer is null) continue;
            try
            {
                using var process = Process.GetProcessById(installer.ProcessId);
                // The start time must also match, so a reused process id belonging to another
                // program is not mistaken for the installer. GetProcessById throws
                // ArgumentException when no such process runs.
                if (new DateTimeOffset(process.StartTime.ToUniversalTime()) == installer.StartUtc)
                    throw new IOException("A committed installer is still running.");
            }
            catch (ArgumentException) { }
        }
    }
}
