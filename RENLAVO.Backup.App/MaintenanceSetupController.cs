/*
 * Decides, at most once per app version, whether to run the maintenance installer, and records
 * each decision in a small JSON receipt under the profile directory. EnsureAsync runs one caller
 * at a time behind a semaphore: it reads the receipt, checks readiness, and installs only when
 * provisioning is possible, the receipt is readable and no receipt exists for the current version.
 * Save writes "Attempting" before the install and then "Ready", "Declined" or "Failed" after it.
 * Every path except the ineligible one ends in Finish, which can pass the outcome, stage and an
 * error category to an optional observer.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using RENLAVO.Backup.Core;
using RENLAVO.Backup.DeviceMaintenance;

namespace RENLAVO.Backup.App;
/// <summary>
/// Owns the exactly-once offer branch of Version 1.9.0 automatic maintenance readiness.
/// </summary>
internal sealed class MaintenanceSetupController
{
    /// <summary>
    /// Marker written into every receipt; Read rejects a receipt whose marker differs.
    /// </summary>
    private const string Format = "dd-backup-infrastructure-setup-1";
    /// <summary>
    /// Lets only one EnsureAsync run at a time, so two concurrent calls cannot both pass the
    /// version fence and both install.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly string profileDirectory;
    private readonly string version;
    private readonly Func<bool> canProvision;
    private readonly Func<Task<bool>> isReady;
    private readonly Func<Task> install;
    private readonly Action capabilitiesReady;
    private readonly Action<MaintenanceSetupReport>? observeOutcome;
    /// <summary>
    /// Changed only while the gate is held, so in practice it is 0 or 1; IsRunning reads it without
    /// taking the gate.
    /// </summary>
    private int running;

    public MaintenanceSetupController(
        string profileDirectory,
        string version,
        Func<bool> canProvision,
        Func<Task<bool>> isReady,
        Func<Task> install,
        Action capabilitiesReady,
        Action<MaintenanceSetupReport>? observeOutcome = null)
    {
        this.profileDirectory = profileDirectory;
        this.version = version;
        this.canProvision = canProvision;
        this.isReady = isReady;
        this.install = install;
        this.capabilitiesReady = capabilitiesReady;
        this.observeOutcome = observeOutcome;
    }

    internal bool IsRunning => Volatile.Read(in running) > 0;

    internal string ReceiptPath => Path.Combine(profileDirectory, "maintenance", "administrator-setup.json");

    /// <summary>
    /// Returns the outcome unchanged, so callers can write "return Finish(...)". The report is
    /// skipped when there is no observer or the outcome is the enum's default value. The switch
    /// tests the error type from the top down, so a FileNotFoundException maps to "io" and a type
    /// with no arm maps to "unexpected".
    /// </summary>
    private MaintenanceSetupOutcome Finish(
        MaintenanceSetupOutcome outcome,
        string stage,
        Exception? error = null)
    {
        if (observeOutcome is not null && outcome != default)
        {
            var category = error switch
            {
                Win32Exception => "windows",
                OperationCanceledException => "cancelled",
                UnauthorizedAccessException => "access",
                JsonException => "metadata",
                TimeoutException => "timeout",
                IOException => "io",
                null => "none",
                _ => "unexpected"
            };
            try
            {
                observeOutcome(new MaintenanceSetupReport(
                    version, outcome, stage, category, (error as Win32Exception)?.NativeErrorCode));
            }
            catch (Exception crashReport) when (crashReport is not OutOfMemoryException and not StackOverflowException)
            {
                // Diagnostics must preserve the original safe recovery result.
            }
        }
        return outcome;
    }

    /// <summary>
    /// True only for a normal run of the per-user install, for example executable
    /// "%LOCALAPPDATA%\Programs\RENLAVO Backup\RENLAVO Backup.exe" with profile
    /// "%LOCALAPPDATA%\RENLAVO Backup", compared case-insensitively after resolving relative paths
    /// against the current directory.
    /// </summary>
    internal static bool IsCanonicalExecution(
        string executable,
        string profile,
        bool isolated = false,
        bool render = false)
    {
        if (isolated || render || string.IsNullOrWhiteSpace(executable))
        {
            return false;
        }
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return string.Equals(Path.GetFullPath(executable),
                Path.Combine(local, "Programs", "RENLAVO Backup", "RENLAVO Backup.exe"), StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFullPath(profile), Path.Combine(local, "RENLAVO Backup"), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when no receipt exists. It throws IOException for a file over 8192 bytes or a
    /// failed field check, and JsonException for unknown members or nesting deeper than 4;
    /// EnsureAsync treats any of these as an uncertain receipt.
    /// </summary>
    private Receipt? Read()
    {
        DeviceBrokerProtocol.NoReparseAncestors(ReceiptPath);
        if (!File.Exists(ReceiptPath))
        {
            return null;
        }
        if (new FileInfo(ReceiptPath).Length > 8192)
        {
            throw new IOException("The administrator setup receipt is invalid.");
        }
        var receipt = JsonSerializer.Deserialize<Receipt>(File.ReadAllBytes(ReceiptPath),
            new JsonSerializerOptions { MaxDepth = 4, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow });
        // The version must be 1 to 64 characters and parse with Version.TryParse, so "1.9.0"
        // passes while "beta" fails; the outcome must be one of the four states that Save writes.
        if (receipt is null || receipt.Format != Format || receipt.Version is not { Length: > 0 and <= 64 }
            || !Version.TryParse(receipt.Version, out _)
            || receipt.Outcome is not ("Attempting" or "Ready" or "Declined" or "Failed"))
        {
            throw new IOException("The administrator setup receipt is invalid.");
        }
        return receipt;
    }

    /// <summary>
    /// Writes a uniquely named temp file in the same directory with write-through and a flush to
    /// disk, then moves it over the receipt. A reader therefore sees either the old receipt or the
    /// complete new one.
    /// </summary>
    private void Save(string outcome)
    {
        DeviceBrokerProtocol.NoReparseAncestors(ReceiptPath);
        var directory = Path.GetDirectoryName(ReceiptPath)!;
        Directory.CreateDirectory(directory);
        // Checked again after CreateDirectory, because the directory may only now exist.
        DeviceBrokerProtocol.NoReparseAncestors(directory);
        var scratch = Path.Combine(directory, "administrator-setup-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(scratch, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
                       FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, new Receipt(Format, version, outcome, DateTimeOffset.UtcNow));
                stream.Flush(true);
            }
            File.Move(scratch, ReceiptPath, overwrite: true);
        }
        finally
        {
            // Reached with the temp file still present only if writing or the move threw; the
            // exception still propagates after cleanup.
            if (File.Exists(scratch))
            {
                File.Delete(scratch);
            }
        }
    }

    internal async Task<MaintenanceSetupOutcome> EnsureAsync(bool eligible)
    {
        // Ineligible calls return without waiting on the gate, touching the receipt or reporting.
        if (!eligible)
        {
            return MaintenanceSetupOutcome.Skipped;
        }
        await gate.WaitAsync();
        Interlocked.Increment(ref running);
        // Records the step in progress, so a failure is reported with the step where it happened.
        var stage = "metadata";
        try
        {
            Receipt? previous = null;
            var uncertainReceipt = false;
            Exception? receiptError = null;
            stage = "metadata";
            try
            {
                // An unreadable receipt does not stop the readiness check; a ready component still
                // counts as ready.
                previous = Read();
            }
            catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
            {
                uncertainReceipt = true;
                receiptError = error;
            }
            stage = "readiness";
            if (await isReady())
            {
                // The receipt is rewritten only when it is missing, unreadable, not "Ready" or
                // from another version. For example, "Ready" for 1.8.0 while running 1.9.0
                // publishes capabilities and saves "Ready" for 1.9.0.
                if (previous is null || previous.Outcome != "Ready" || previous.Version != version)
                {
                    stage = "publication";
                    capabilitiesReady();
                    stage = "receipt";
                    Save("Ready");
                }
                return Finish(MaintenanceSetupOutcome.AlreadyReady,
                    uncertainReceipt ? "metadata-recovered" : "completed");
            }
            stage = "eligibility";
            if (!canProvision())
            {
                return Finish(MaintenanceSetupOutcome.Unavailable, stage);
            }
            // A corrupt receipt counts as a previous attempt, so bad metadata never triggers a new
            // install.
            if (uncertainReceipt)
            {
                return Finish(MaintenanceSetupOutcome.PreviouslyAttempted, "metadata", receiptError);
            }
            // A receipt for this version fences further attempts whatever it says, including
            // "Ready" when the readiness check now returns false.
            if (previous?.Version == version)
            {
                return Finish(MaintenanceSetupOutcome.PreviouslyAttempted, "attempt-fenced");
            }
            stage = "receipt";
            // Saved before installing, so if the process dies mid-install, the same-version
            // receipt still fences later runs.
            Save("Attempting");
            try
            {
                stage = "installation";
                await install();
                stage = "readiness";
                // A completed install is not trusted on its own; failing readiness is thrown and
                // recorded as "Failed".
                if (!await isReady())
                {
                    throw new IOException("The protected maintenance component could not confirm readiness.");
                }
                stage = "publication";
                capabilitiesReady();
                stage = "receipt";
                Save("Ready");
                return Finish(MaintenanceSetupOutcome.Installed, "completed");
            }
            catch (Win32Exception error) when (error.NativeErrorCode == 1223)
            {
                // UAC cancellation is an explicit user decline, not a repeatable failure.
                Save("Declined");
                return Finish(MaintenanceSetupOutcome.Declined, stage, error);
            }
            catch (OperationCanceledException error)
            {
                Save("Declined");
                return Finish(MaintenanceSetupOutcome.Declined, stage, error);
            }
            catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
            {
                Save("Failed");
                return Finish(MaintenanceSetupOutcome.Failed, stage, error);
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
        {
            return Finish(MaintenanceSetupOutcome.Failed, stage, error);
        }
        finally
        {
            Interlocked.Decrement(ref running);
            gate.Release();
        }
    }

    private sealed record Receipt(string Format, string Version, string Outcome, DateTimeOffset AttemptedUtc);
}
