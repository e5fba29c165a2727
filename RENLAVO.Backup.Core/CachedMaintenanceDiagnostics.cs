/*
 * Wraps another diagnostics provider so that collection runs one at a time, and at most once per
 * success interval, with the last completed report returned in between. The constructor uses an
 * optional saved report to set the first due time. CollectAsync queues callers on a semaphore,
 * checks the due time again, calls the provider, and then either replaces the last good report or
 * records a failure and schedules an exponential backoff. The shared fields are read and written
 * only under gate, so IsDue, NextCollectionUtc and TryGetCached see consistent values.
 */
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace RENLAVO.Backup.Core;

public sealed record MaintenanceDiagnosticBios
{
    public string Manufacturer { get; init; } = "";
    public string BoardModel { get; init; } = "";
    public string Version { get; init; } = "";
    public string ReleaseDate { get; init; } = "";
}

public sealed record MaintenanceDiagnosticMemory
{
    public string Slot { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string PartNumber { get; init; } = "";
    public long? CapacityBytes { get; init; }
    public long? ConfiguredMHz { get; init; }
}

public interface IMaintenanceDiagnostics
{
    Task<MaintenanceDiagnosticReport> CollectAsync(CancellationToken token);
    /// <summary>
    /// Providers that do not override this report 0, so a seed report is never treated as outdated
    /// against them.
    /// </summary>
    int InventoryVersion => 0;
}

public sealed class CachedMaintenanceDiagnostics : IMaintenanceDiagnostics
{
    const string RefreshMessage = "A newer diagnostic refresh did not complete. The previous completed observation is retained with its original date; another attempt waits for resource headroom and retry cooldown.";
    readonly IMaintenanceDiagnostics provider;
    readonly TimeSpan successInterval, retryCooldown;
    readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// The semaphore is held across the provider's await, while the gate lock is only taken briefly
    /// and never across an await.
    /// </summary>
    readonly SemaphoreSlim single = new(1, 1);
    readonly object gate = new();
    MaintenanceDiagnosticReport? lastGood, lastFailure;
    DateTimeOffset next;
    int failures;

    public CachedMaintenanceDiagnostics(
        IMaintenanceDiagnostics provider, MaintenanceDiagnosticReport? seedReport = null,
        TimeSpan? successInterval = null, TimeSpan? retryCooldown = null,
        Func<DateTimeOffset>? clock = null)
    {
        this.provider = provider; this.successInterval = successInterval ?? TimeSpan.FromHours(24);
        this.retryCooldown = retryCooldown ?? TimeSpan.FromMinutes(5);
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        // The interval must lie in (0, 365 days] and the cooldown in (0, 4 hours]; the same 4-hour
        // figure caps the backoff delay.
        if (this.successInterval <= TimeSpan.Zero || this.successInterval > TimeSpan.FromDays(365))
            throw new ArgumentOutOfRangeException(nameof(successInterval));
        if (this.retryCooldown <= TimeSpan.Zero || this.retryCooldown > TimeSpan.FromHours(4))
            throw new ArgumentOutOfRangeException(nameof(retryCooldown));
        if (seedReport?.CollectionCompleted == true)
        {
            // A completed seed that carries a Refresh issue stands for a refresh that did not
            // complete, so the issue is stripped from the good report, kept as a separate failure
            // marker, and a retry is due after one cooldown.
            bool refreshFailed = seedReport.Issues.Any(issue => issue.Probe == "Refresh");
            lastGood = refreshFailed
                ? seedReport with { Issues = [.. seedReport.Issues.Where(issue => issue.Probe != "Refresh")] }
                : seedReport;
            var now = this.clock();
            next = refreshFailed ? now + this.retryCooldown : seedReport.CollectedUtc + this.successInterval;
            if (refreshFailed) lastFailure = new() { Issues =
                [new("Refresh", "Deferred", RefreshMessage)] };
            // This caps how far ahead the seed can push collection: a seed dated one day ahead
            // with a 24-hour interval would otherwise be due in 48 hours and is due in 24 instead.
            if (next > now + this.successInterval) next = now + this.successInterval;
            // If the provider's inventory version is newer than the seed's, collection is due at
            // once.
            if (seedReport.SystemInventoryVersion < provider.InventoryVersion)
                next = DateTimeOffset.MinValue;
        }
        else
        {
            lastFailure = seedReport;
            // With no seed, the lifted sum is null and collection is due immediately; with a
            // failed seed, the retry is due one cooldown after its date, but never later than one
            // cooldown from now.
            next = seedReport?.CollectedUtc + this.retryCooldown ?? DateTimeOffset.MinValue;
            if (next > this.clock() + this.retryCooldown) next = this.clock() + this.retryCooldown;
        }
    }

    public int InventoryVersion => provider.InventoryVersion;
    public bool IsDue { get { lock (gate) return clock() >= next; } }
    public DateTimeOffset NextCollectionUtc { get { lock (gate) return next; } }
    public MaintenanceDiagnosticReport? TryGetCached() { lock (gate) return DisplayLocked(); }

    public async Task<MaintenanceDiagnosticReport> CollectAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        await single.WaitAsync(token);
        try
        {
            // Checking again after the semaphore means a caller that waited while another
            // collected gets that fresh result instead of collecting again; if nothing is cached
            // yet, it collects anyway.
            lock (gate) if (clock() < next) if (DisplayLocked() is { } safe) return safe;
            MaintenanceDiagnosticReport fresh;
            // A result that arrives after cancellation is discarded and handled as a cancellation,
            // which also triggers backoff.
            try { fresh = await provider.CollectAsync(token); token.ThrowIfCancellationRequested(); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { Backoff(); throw; }
            catch (Exception error) when (error is not (OutOfMemoryException or StackOverflowException)) { fresh = new() { Issues =
                [new("Collection", "Unavailable", "Current-account diagnostics could not be collected. Check access and try inspection again.")] }; }
            lock (gate)
            {
                if (fresh.CollectionCompleted)
                {
                    // On success, the previous good report is passed along to keep its release
                    // evidence, failures reset to zero, and the next run is one full interval
                    // away.
                    lastGood = fresh = MaintenanceSystemInventory.PreserveReleaseEvidence(fresh, lastGood);
                    lastFailure = null; failures = 0; next = clock() + successInterval; return fresh;
                }
                // DisplayLocked cannot return null here because lastFailure was just set.
                lastFailure = fresh; BackoffLocked(); return DisplayLocked()!;
            }
        }
        finally { single.Release(); }
    }

    void Backoff() { lock (gate) BackoffLocked(); }
    /// <summary>
    /// If only one report exists, it is returned as is; if both exist, the good report is shown
    /// with at most 135 of its other issues plus one Refresh issue.
    /// </summary>
    MaintenanceDiagnosticReport? DisplayLocked() => lastGood is null ? lastFailure : lastFailure is null ? lastGood :
        lastGood with
        {
            Issues = [.. lastGood.Issues.Where(issue => issue.Probe != "Refresh").Take(135),
                new MaintenanceDiagnosticIssue("Refresh", "Deferred", RefreshMessage)]
        };

    void BackoffLocked()
    {
        // An existing failure report is kept; the placeholder is only made when a cancellation
        // leaves none.
        lastFailure ??= new() { Issues =
            [new("Collection", "Deferred", "Diagnostics were interrupted before a completed report was available. Another attempt waits for resource headroom and retry cooldown.")] };
        failures = Math.Min(6, failures + 1);
        // With a 5-minute cooldown, the delays run 5, 10, 20, 40, 80 and then 160 minutes, and
        // stay there because failures stops at 6; any product above 4 hours is cut to 4 hours.
        var delay = TimeSpan.FromTicks(Math.Min(TimeSpan.FromHours(4).Ticks, retryCooldown.Ticks * (1L << (failures - 1))));
        next = clock() + delay;
    }
}
