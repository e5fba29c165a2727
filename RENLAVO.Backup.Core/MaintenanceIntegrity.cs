/*
 * Decides when an integrity incident for a backup job stops counting as current: the job must
 * since have completed a backup whose full read check is later than the incident.
 * ResolveSuperseded writes that outcome into the incident under a fixed prefix. ResolutionCovers
 * then applies a strict time comparison to resolutions that carry that prefix.
 */
namespace RENLAVO.Backup.Core;

internal static class MaintenanceIntegrity
{
    private const string SupersessionPrefix =
        "Superseded for current backup health by a completed fully verified backup.";

    /// <summary>
    /// A supersession resolution covers only observations strictly before its time; any other
    /// resolution also covers an observation at exactly that time.
    /// </summary>
    internal static bool ResolutionCovers(MaintenanceIntegrityIncident incident, DateTimeOffset observedUtc)
    {
        if (incident.ResolvedUtc is not { } resolved) return false;
        return incident.Resolution.StartsWith(SupersessionPrefix, StringComparison.Ordinal)
            ? resolved > observedUtc
            : resolved >= observedUtc;
    }

    /// <summary>
    /// Requires repository and snapshot ids of 64 lowercase hex characters, and both a full check
    /// and a last success later than the incident. Verification must fall between that check and
    /// the success, and a matching successful timing record must be flagged as a full check.
    /// </summary>
    internal static bool CoveredByCurrentFullBackup(BackupJob? job, DateTimeOffset incidentUtc)
    {
        static bool Hash(string value) => value.Length == 64 &&
            value.All(c => c is >= 'a' and <= 'f' or >= '0' and <= '9');
        if (job is null || job.RestoreVerificationFailed || !Hash(job.RepositoryId)
            || !Hash(job.LastSnapshotId) || job.LastSuccess is not { } success ||
            job.LastFullCheck is not { } fullCheck || job.LastVerified is not { } verified
            || fullCheck <= incidentUtc || verified < fullCheck || verified > success ||
            success <= incidentUtc)
            return false;
        var timing = job.Timings.LastOrDefault(t => t.Succeeded == true &&
            t.CompletedUtc == success && t.RepositoryId == job.RepositoryId &&
            t.SnapshotId == job.LastSnapshotId);
        return timing?.FullCheck == true;
    }

    internal static bool Active(AppState state, MaintenanceIntegrityIncident incident) =>
        !incident.ResolvedUtc.HasValue &&
        !CoveredByCurrentFullBackup(state.Jobs.FirstOrDefault(job => job.Id == incident.JobId), incident.ObservedUtc);

    internal static bool ResolveSuperseded(AppState state)
    {
        var changed = false;
        foreach (var incident in state.Maintenance.IntegrityIncidents.Where(i => !i.ResolvedUtc.HasValue))
        {
            var job = state.Jobs.FirstOrDefault(j => j.Id == incident.JobId);
            if (!CoveredByCurrentFullBackup(job, incident.ObservedUtc)) continue;
            // Resolving at the full check time, which is always after the observation, still
            // satisfies ResolutionCovers' strict test.
            incident.ResolvedUtc = job!.LastFullCheck;
            incident.Resolution = $"{SupersessionPrefix} Repository {job.RepositoryId}; snapshot {job.LastSnapshotId}; full read {job.LastFullCheck:O}; completed {job.LastSuccess:O}. Historical evidence is retained; the original hardware or software cause was not diagnosed.";
            changed = true;
        }
        return changed;
    }
}
