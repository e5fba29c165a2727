/*
 * Each test gets its own temporary root, with the engine's state under root/data. It creates local
 * jobs through CreateAsync and reads results back from the persisted state through Job. Backups,
 * retention, restores, pause and stop, recovery on a second engine, deletion and the shutdown
 * queue are exercised. Dispose cancels the engine and waits for it before the temporary folder is
 * deleted.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.Tests;

// The app's backup jobs through BackupEngine, built as Program.cs builds it, on Debian's restic behind stubs/restic.
public sealed class BackupJobsTests : IDisposable
{
    /// <summary>
    /// The same password lets a second engine open the repository in
    /// AnExistingRepositoryConnectsOnceForBrowsing.
    /// </summary>
    const string Password = "correct horse battery";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("renlavo-jobs-").FullName;
    readonly ViberClient viber = new();
    readonly BackupEngine engine;

    public BackupJobsTests() => engine = Engine(Path.Combine(root, "data"));

    /// <summary>
    /// The state and the restic cache live under data, so an engine built on another data folder
    /// acts like another computer.
    /// </summary>
    BackupEngine Engine(string data)
    {
        var store = new StateStore(data);
        var cloud = new CloudService(store, Path.Combine(AppContext.BaseDirectory, "rclone"));
        return new BackupEngine(store, new ResticClient(Path.Combine(AppContext.BaseDirectory, "restic"), Path.Combine(data, "cache"), cloud: cloud),
            new WindowsVolumes(), new WindowsActivity(), viber, cloud);
    }

    string Folder(string name, params (string Path, string Text)[] files)
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllText(Path.Combine(folder, path), text);
        }
        return folder;
    }

    /// <summary>
    /// Rereads the stored state, so the result reflects what the engine persisted; Single throws if
    /// the job is gone.
    /// </summary>
    BackupJob Job(string id) => engine.Store.Read().Jobs.Single(j => j.Id == id);

    // Create a local job as the app does; the scheduler's tick creates the repository and runs the first backup.
    async Task<BackupJob> CreateAsync(string source, RetentionPolicy? retention = null, string repository = "repository")
    {
        var job = await engine.QueueJobAsync("Documents", [source], Path.Combine(root, repository), Password, 24,
            retention ?? new RetentionPolicy(), false, [], CancellationToken.None);
        Assert.NotNull(job.PendingCreation);
        await engine.TickAsync(CancellationToken.None);
        job = Job(job.Id);
        // The assertion message carries status and detail, so a failed creation shows why.
        Assert.True(job.PendingCreation is null && job.Status == "Protected", job.Status + ": " + job.Detail);
        return job;
    }

    [Fact]
    public async Task CreatedJobBacksUpOnScheduleAndOnDemandAndRestoresFromTheCatalog()
    {
        var source = Folder("source", ("a.txt", "first"), ("docs/b.txt", "bravo"));
        var job = await CreateAsync(source);
        Assert.True(File.Exists(Path.Combine(root, "repository", "config")));
        var first = job.LastVerifiedSnapshotId;
        File.WriteAllText(Path.Combine(source, "a.txt"), "second version");
        await engine.RunBackupAsync(job.Id);
        job = Job(job.Id);
        Assert.True(job.Status == "Protected" && job.LastVerifiedSnapshotId != first, job.Detail);

        await engine.MaintainRestoreCatalogsAsync(CancellationToken.None);
        // The root level shows only the first segment of the source path. For
        // /tmp/renlavo-jobs-x/source, Split gives "", "tmp", …, so the single entry is /tmp.
        Assert.Equal(["/" + source.Split('/')[1]], engine.RestoreCatalog.Folders(job, "/", 0, 50).Select(e => e.Path));
        Assert.Contains(source, engine.RestoreCatalog.Folders(job, Path.GetDirectoryName(source)!, 0, 50).Select(e => e.Path));
        var entries = engine.RestoreCatalog.Entries(job, source, 0, 50);
        // The folder comes first, then both versions of a.txt, the newest before the older one.
        Assert.Equal(["docs", "a.txt", "a.txt"], entries.Select(e => e.Name));
        var versions = engine.RestoreCatalog.Search([job], "a.txt", 0, 50);
        // Searching by name returns the same two versions in the same order.
        Assert.Equal(entries.Skip(1), versions);

        var target = Folder("restored");
        // The selection is passed in reverse order. The absolute source path is recreated under
        // the target, as the reads below show.
        await engine.RestoreSelectionAsync([entries[1], entries[0]], target, CancellationToken.None);
        Assert.Equal("second version", File.ReadAllText(target + source + "/a.txt"));
        Assert.Equal("bravo", File.ReadAllText(target + source + "/docs/b.txt"));
        var older = entries[2];
        Assert.Equal(first, older.SnapshotId);
        var earlier = Folder("earlier");
        // Restores one path from one older snapshot, here the first backup's a.txt.
        await engine.RestoreAsync(job.Id, older.SnapshotId, earlier, older.Path, CancellationToken.None);
        Assert.Equal("first", File.ReadAllText(earlier + older.Path));

        // Versions of two backup dates go into a new folder, each date into its own subfolder.
        var both = Path.Combine(root, "both");
        Assert.Equal(both, await engine.RestoreSelectionAsync([entries[1], older], both, CancellationToken.None));
        // Order makes the check independent of how the per-date subfolders are named or listed.
        Assert.Equal(["first", "second version"], Directory.GetDirectories(both).Select(d => File.ReadAllText(d + source + "/a.txt")).Order());
        // A new target folder is created only when its parent exists.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => engine.RestoreSelectionAsync([older], Path.Combine(root, "missing", "new"), CancellationToken.None));

        // Restoring over a file the target already holds keeps that file and reports the restore as incomplete.
        File.WriteAllText(earlier + older.Path, "mine");
        await Assert.ThrowsAsync<IOException>(() => engine.RestoreSelectionAsync([older], earlier, CancellationToken.None));
        Assert.Equal("mine", File.ReadAllText(earlier + older.Path));
    }

    [Fact]
    public async Task JobSettingsPreviewRetentionVerifyAndCleanUpOlderVersions()
    {
        var source = Folder("source", ("a.txt", "one"));
        // Only the newest snapshot is to be kept, with every time-based rule at zero.
        var policy = new RetentionPolicy { KeepLast = 1, KeepDays = 0, KeepWeekly = 0, KeepMonthly = 0 };
        var job = await CreateAsync(source, policy);
        var first = job.LastVerifiedSnapshotId;
        await engine.RunBackupAsync(job.Id);
        // The preview is a JSON array of groups, each with a remove list of snapshots. After two
        // backups, only the first one is listed.
        using (var plan = JsonDocument.Parse(await engine.PreviewRetentionAsync(job.Id, CancellationToken.None)))
            Assert.Equal([first], plan.RootElement.EnumerateArray().SelectMany(g => g.GetProperty("remove").EnumerateArray()).Select(s => s.GetProperty("id").GetString()));
        // Previewing removes nothing: both snapshots are still there.
        Assert.Equal(2, (await engine.ListSnapshotsAsync(job.Id, CancellationToken.None)).Count);
        Assert.True(await engine.VerifyAsync(job.Id, false, CancellationToken.None));

        // Manual mode pushes DueAt to DateTimeOffset.MaxValue. The policy is now enabled, so the
        // next backup applies it.
        engine.ChangeJobOptions(job.Id, new BackupSchedule { Mode = "Manual" }, policy with { Enabled = true }, 0, 0, []);
        Assert.Equal(DateTimeOffset.MaxValue, Job(job.Id).DueAt);
        await engine.RunBackupAsync(job.Id);
        // With retention on and KeepLast 1, only the snapshot just taken is left.
        var left = Assert.Single(await engine.ListSnapshotsAsync(job.Id, CancellationToken.None));
        Assert.Equal(Job(job.Id).LastVerifiedSnapshotId, left.Id);

        var other = Folder("other", ("keep.txt", "k"), ("skip.tmp", "s"));
        // The second source joins with an exclude pattern, so skip.tmp is never backed up.
        engine.ChangeJobSources(job.Id, [source, other], ["*.tmp"]);
        Assert.Equal([source, other], engine.GetJobSourcePaths(job.Id));
        await engine.RunBackupAsync(job.Id);
        await engine.MaintainRestoreCatalogsAsync(CancellationToken.None);
        Assert.Equal(["keep.txt"], engine.RestoreCatalog.Entries(Job(job.Id), other, 0, 50).Select(e => e.Name));
    }

    [Fact]
    public async Task FilesRetentionKeepsOnlyTheNewestVersionsOfEachFile()
    {
        var source = Folder("source", ("a.txt", "v0"), ("b.txt", "same"));
        // Files mode with KeepLast 2 keeps the newest two versions of each file.
        var job = await CreateAsync(source, new RetentionPolicy { Mode = "files", Enabled = true, KeepLast = 2, KeepDays = 0 });
        // a.txt is saved as v0, v1 and v2, which makes three versions, of which two are kept.
        // b.txt never changes, so it has a single version.
        for (var i = 1; i <= 2; i++)
        {
            File.WriteAllText(Path.Combine(source, "a.txt"), "v" + i);
            await engine.RunBackupAsync(job.Id);
            Assert.True(Job(job.Id).Status == "Protected", Job(job.Id).Detail);
        }
        await engine.MaintainRestoreCatalogsAsync(CancellationToken.None);
        var versions = engine.RestoreCatalog.Search([Job(job.Id)], "a.txt", 0, 50);
        // The message lists each restore repository's health to explain a wrong count.
        Assert.True(versions.Count == 2, versions.Count + " versions; " + string.Join("; ", engine.GetRestoreRepositories().Select(r => r.Health + " " + r.Message)));
        Assert.Single(engine.RestoreCatalog.Search([Job(job.Id)], "b.txt", 0, 50));
        var target = Folder("restored");
        // versions[0] is the newest, so v2 comes back.
        await engine.RestoreSelectionAsync([versions[0]], target, CancellationToken.None);
        Assert.Equal("v2", File.ReadAllText(target + source + "/a.txt"));
    }

    async Task WaitForStatus(string id, string status)
    {
        // Polls every 20 ms, at most 3000 times, about a minute in all, then asserts so that a
        // timeout fails with the last status.
        for (var i = 0; i < 3000 && Job(id).Status != status; i++) await Task.Delay(20);
        Assert.Equal(status, Job(id).Status);
    }

    // Moves the job's due time into the past, runs the scheduler once and tells whether a new version was saved.
    async Task<bool> TickWhenDue(string id)
    {
        var before = Job(id).LastVerifiedSnapshotId;
        engine.Store.Update(s => s.Jobs.Single(j => j.Id == id).NextRunUtc = DateTimeOffset.UtcNow.AddMinutes(-1));
        await engine.TickAsync(CancellationToken.None);
        // A changed verified snapshot id is taken as a new saved version.
        return Job(id).LastVerifiedSnapshotId != before;
    }

    [Fact]
    public async Task PausedStoppedAndDisabledJobsWaitWhileResumedAndEnabledJobsRun()
    {
        var source = Folder("source", ("a.txt", "a"));
        var job = await CreateAsync(source);
        var large = Path.Combine(source, "large.bin");
        // 48 << 20 is 48 MiB of random bytes, which cannot be compressed or deduplicated, so the
        // backup lasts long enough to be caught while Backing up.
        File.WriteAllBytes(large, RandomNumberGenerator.GetBytes(48 << 20));
        var running = Task.Run(() => engine.RunBackupAsync(job.Id));
        await WaitForStatus(job.Id, "Backing up");
        // Pausing lets RunBackupAsync return with status Paused and a checkpoint kept for later.
        engine.PauseJob(job.Id);
        await running;
        Assert.Equal("Paused", Job(job.Id).Status);
        Assert.NotNull(Job(job.Id).Checkpoint);
        // A paused job does not run even when due; resuming lets the next tick finish it.
        Assert.False(await TickWhenDue(job.Id));
        engine.ResumeJob(job.Id);
        await engine.TickAsync(CancellationToken.None);
        Assert.True(Job(job.Id).Status == "Protected" && Job(job.Id).LastVerifiedSnapshotId != job.LastVerifiedSnapshotId, Job(job.Id).Detail);

        engine.SetEnabled(job.Id, false);
        Assert.False(await TickWhenDue(job.Id));
        engine.SetEnabled(job.Id, true);
        Assert.True(await TickWhenDue(job.Id));

        File.WriteAllBytes(large, RandomNumberGenerator.GetBytes(48 << 20));
        running = Task.Run(() => engine.RunBackupAsync(job.Id));
        await WaitForStatus(job.Id, "Backing up");
        engine.StopJob(job.Id);
        await running;
        job = Job(job.Id);
        // Stopping, unlike pausing, drops the checkpoint and sets RetryAfter in the future, so a
        // due tick still waits.
        Assert.True(job.Status == "Cancelled" && job.Checkpoint is null && job.RetryAfter > DateTimeOffset.UtcNow, job.Status);
        Assert.False(await TickWhenDue(job.Id));
    }

    [Fact]
    public async Task AnExistingRepositoryConnectsOnceForBrowsing()
    {
        var job = await CreateAsync(Folder("source", ("a.txt", "a")));
        // A second engine with its own data folder opens the same repository.
        var elsewhere = Engine(Path.Combine(root, "other-pc"));
        try
        {
            var repository = Path.Combine(root, "repository");
            var recovered = await elsewhere.RecoverRepositoryAsync("Recovered", repository, Password, CancellationToken.None);
            // The recovered job carries the original job and repository ids, which the second
            // engine's fresh store could only have from the repository, and it starts disabled.
            Assert.True(recovered.Id == job.Id && recovered.RepositoryId == job.RepositoryId && !recovered.Enabled);
            Assert.Equal(job.LastVerifiedSnapshotId, Assert.Single(await elsewhere.ListSnapshotsAsync(job.Id, CancellationToken.None)).Id);
            // Recovering the same repository a second time on that engine is refused.
            await Assert.ThrowsAsync<ArgumentException>(() => elsewhere.RecoverRepositoryAsync("Again", repository, Password, CancellationToken.None));
        }
        finally { elsewhere.Dispose(); }
    }

    [Fact]
    public async Task DeletingAJobRemovesItsRepositoryOnlyWhenAsked()
    {
        var kept = await CreateAsync(Folder("kept", ("a.txt", "a")), repository: "kept-repository");
        var removed = await CreateAsync(Folder("removed", ("b.txt", "b")), repository: "removed-repository");
        // Deletion takes two steps: Prepare returns a token and a name, and DeleteJobAsync must
        // repeat the same remove-repository choice.
        var plan = await engine.PrepareJobDeletionAsync(kept.Id, false, CancellationToken.None);
        await engine.DeleteJobAsync(plan.Token, plan.JobName, false, CancellationToken.None);
        plan = await engine.PrepareJobDeletionAsync(removed.Id, true, CancellationToken.None);
        // Disagreeing with the plan's choice throws, and the plan's token still works afterwards.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.DeleteJobAsync(plan.Token, plan.JobName, false, CancellationToken.None));
        await engine.DeleteJobAsync(plan.Token, plan.JobName, true, CancellationToken.None);
        Assert.Empty(engine.Store.Read().Jobs);
        Assert.True(File.Exists(Path.Combine(root, "kept-repository", "config")));
        // Neither the removed repository nor any entry starting with .ddbackup-delete remains in
        // root.
        Assert.DoesNotContain(Directory.EnumerateFileSystemEntries(root), p => Path.GetFileName(p).Contains("removed-repository") || Path.GetFileName(p).StartsWith(".ddbackup-delete"));
    }

    [Fact]
    public async Task ShutdownAfterTheQueueCountsDownOnlyWhenQueuedBackupsFinished()
    {
        var job = await CreateAsync(Folder("source", ("a.txt", "a")));
        // Arming is refused while no backup is queued.
        Assert.Throws<InvalidOperationException>(engine.ArmShutdown);
        engine.Store.Update(s => s.Jobs.Single(j => j.Id == job.Id).NextRunUtc = DateTimeOffset.UtcNow.AddMinutes(-1));
        engine.ArmShutdown();
        // One job is due once the shutdown is armed. After the tick, the second count drops to
        // zero and the countdown may begin.
        Assert.Equal(new ShutdownQueueStatus(1, 1, 0, 0), engine.ShutdownStatus);
        Assert.False(engine.TryBeginShutdownCountdown());
        await engine.TickAsync(CancellationToken.None);
        Assert.Equal(new ShutdownQueueStatus(1, 0, 0, 0), engine.ShutdownStatus);
        Assert.True(engine.TryBeginShutdownCountdown());
        Assert.True(engine.ShutdownPending && engine.ShutdownSecondsRemaining is > 0 and <= 10);
        engine.CancelShutdown();
        Assert.True(!engine.ShutdownPending && engine.ShutdownStatus is null);
    }

    public void Dispose()
    {
        // Cancel, then wait up to a minute, so that no backup still writes into root when it is
        // deleted.
        engine.Cancel();
        engine.WaitForIdleAsync(CancellationToken.None).Wait(TimeSpan.FromMinutes(1));
        engine.Dispose();
        viber.Dispose();
        Directory.Delete(root, true);
    }
}
