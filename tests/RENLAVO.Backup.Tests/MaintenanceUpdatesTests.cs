/*
 * Drives the update queue through MaintenanceUpdates with a fixed clock. Discovery reports are
 * reconciled into a shared MaintenanceUpdateQueueState, and the assertions read item phases and
 * the next discovery time back from it. In the first test each report acts on the items the
 * previous one left behind. The second test sets phases by hand to mimic an interruption.
 */
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.Tests;

public class MaintenanceUpdatesTests
{
    /// <summary>
    /// A fixed instant makes every expected timestamp exact, since each is written as an offset
    /// from it.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The Id comes from domain, product and version, so the same product and version give the same
    /// Id in a later report; silent picks Silent, otherwise Unsupported.
    /// </summary>
    static MaintenanceUpdateCandidate Candidate(string product, string version, bool silent, DateTimeOffset observed) => new()
    {
        Id = MaintenanceUpdateCandidate.Identity(MaintenanceUpdateDomain.Applications, product, version),
        Domain = MaintenanceUpdateDomain.Applications, ProductKey = product, Title = product, TargetVersion = version,
        AdapterId = "winget", ObservedUtc = observed,
        Capability = silent ? MaintenanceUpdateCapability.Silent : MaintenanceUpdateCapability.Unsupported,
    };

    static MaintenanceUpdateDiscoveryReport Report(DateTimeOffset collected, bool completed, params MaintenanceUpdateCandidate[] candidates) => new()
    {
        Domain = MaintenanceUpdateDomain.Applications, Completed = completed, CollectedUtc = collected, Candidates = [.. candidates],
    };

    [Fact]
    public void DiscoveryQueuesOffersAndANewerTargetSupersedesTheOlder()
    {
        var state = new MaintenanceUpdateQueueState();
        var git = Candidate("Git.Git", "2.47.0", true, Now.AddHours(-2));
        var coreTemp = Candidate("ALCPU.CoreTemp", "1.21", false, Now.AddHours(-2));
        MaintenanceUpdates.Reconcile(state, Report(Now.AddHours(-2), true, git, coreTemp), Now.AddHours(-2));
        Assert.Equal(MaintenanceUpdatePhase.Queued, state.Items.Single(i => i.Candidate.Id == git.Id).Phase);
        Assert.Equal(MaintenanceUpdatePhase.AutomationUnsupported, state.Items.Single(i => i.Candidate.Id == coreTemp.Id).Phase);
        // Reconciled at Now minus 2 hours, the next discovery is 24 hours later, at Now plus 22
        // hours.
        Assert.Equal(Now.AddHours(22), state.NextDiscoveryUtc[MaintenanceUpdateDomain.Applications]);

        var newer = Candidate("Git.Git", "2.48.0", true, Now);
        MaintenanceUpdates.Reconcile(state, Report(Now, true, newer, Candidate("ALCPU.CoreTemp", "1.21", true, Now)), Now);
        Assert.Equal(MaintenanceUpdatePhase.Superseded, state.Items.Single(i => i.Candidate.Id == git.Id).Phase);
        Assert.Equal(MaintenanceUpdatePhase.Queued, state.Items.Single(i => i.Candidate.Id == newer.Id).Phase);
        // CoreTemp 1.21 keeps its Id, so the existing item moves from AutomationUnsupported to
        // Queued instead of a second item being added.
        Assert.Equal(MaintenanceUpdatePhase.Queued, state.Items.Single(i => i.Candidate.Id == coreTemp.Id).Phase);

        // An older report never overwrites a newer one, and a failed discovery backs off.
        MaintenanceUpdates.Reconcile(state, Report(Now.AddHours(-3), true, Candidate("Git.Git", "2.46.0", true, Now.AddHours(-3))), Now);
        // The three items are Git 2.47.0, Git 2.48.0 and CoreTemp 1.21; the 2.46.0 candidate was
        // not added.
        Assert.Equal(3, state.Items.Count);
        MaintenanceUpdates.Reconcile(state, Report(Now.AddMinutes(1), false), Now);
        MaintenanceUpdates.DiscoveryFailed(state, MaintenanceUpdateDomain.Applications, Now);
        // After the failure at Now, the next attempt is 2 hours out rather than the 24 hours seen
        // after a completed discovery.
        Assert.Equal(Now.AddHours(2), state.NextDiscoveryUtc[MaintenanceUpdateDomain.Applications]);
    }

    [Fact]
    public void InterruptedWorkIsRequeuedOrVerifiedButNeverStagedTwice()
    {
        var state = new MaintenanceUpdateQueueState();
        var a = Candidate("Git.Git", "2.47.0", true, Now);
        var b = Candidate("GitHub.cli", "2.60.0", true, Now);
        MaintenanceUpdates.Reconcile(state, Report(Now, true, a, b), Now);
        var preparing = state.Items.Single(i => i.Candidate.Id == a.Id);
        var committed = state.Items.Single(i => i.Candidate.Id == b.Id);
        preparing.Phase = MaintenanceUpdatePhase.Preparing;
        committed.Phase = MaintenanceUpdatePhase.Committed;
        committed.InstallerMayBeActive = true;
        committed.TransactionId = Guid.NewGuid().ToString("N");
        committed.StartedUtc = Now;
        // This state passes Validate, including the Committed item with transaction id, start time
        // and a possibly active installer.
        MaintenanceUpdates.Validate(state);
        MaintenanceUpdates.RecoverInterrupted(state, Now);
        Assert.Equal(MaintenanceUpdatePhase.Queued, preparing.Phase);
        // The Preparing item returns to Queued with a 15 minute retry delay.
        Assert.Equal(Now.AddMinutes(15), preparing.RetryAfterUtc);
        Assert.Equal(MaintenanceUpdatePhase.AwaitingVerification, committed.Phase);
        committed.InstallerMayBeActive = true;
        committed.Phase = MaintenanceUpdatePhase.Queued;
        // A Queued item that still claims an active installer fails Validate with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => MaintenanceUpdates.Validate(state));
    }
}
