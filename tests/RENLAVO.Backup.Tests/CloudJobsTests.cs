/*
 * Connects providers through CloudService with a scripted question handler, then drives cloud jobs
 * through BackupEngine. Results are checked in the shared StateStore and in the account folder on
 * disk. The environment variable is set before the services are built. Engine and cloud service
 * share one store, so connection changes show up in the jobs.
 */
using RENLAVO.Backup.Core;

namespace RENLAVO.Backup.Tests;

// Cloud connections and cloud jobs through CloudService and BackupEngine as the app calls them, on Debian's rclone
// behind stubs/rclone (the provider's sign-in; the account is a folder under RENLAVO_CLOUD_ROOT).
public sealed class CloudJobsTests : IDisposable
{
    const string Password = "correct horse battery";
    readonly string root = Directory.CreateTempSubdirectory("renlavo-cloud-").FullName;
    readonly ViberClient viber = new();
    readonly StateStore store;
    readonly CloudService cloud;
    readonly BackupEngine engine;
    /// <summary>
    /// Every question asked and every sign-in address opened while connecting, kept for the
    /// assertions.
    /// </summary>
    readonly List<CloudQuestion> questions = [];
    readonly List<Uri> signIns = [];

    public CloudJobsTests()
    {
        Environment.SetEnvironmentVariable("RENLAVO_CLOUD_ROOT", Path.Combine(root, "account"));
        var data = Path.Combine(root, "data");
        store = new StateStore(data);
        cloud = new CloudService(store, Path.Combine(AppContext.BaseDirectory, "rclone"));
        engine = new BackupEngine(store, new ResticClient(Path.Combine(AppContext.BaseDirectory, "restic"), Path.Combine(data, "cache"), cloud: cloud),
            new WindowsVolumes(), new WindowsActivity(), viber, cloud);
    }

    // The app's question dialog, accepting what it suggests.
    Task<CloudConnection> ConnectAsync(string provider, CloudConnection? previous = null) =>
        cloud.ConnectAsync(provider, previous?.Name ?? CloudProviders.Get(provider).Name,
            question => { questions.Add(question); return Task.FromResult<string?>(question.Default); }, signIns.Add, CancellationToken.None, previous?.Id);

    /// <summary>
    /// The job is queued with runImmediately set, so the next tick creates the repository and backs
    /// it up.
    /// </summary>
    Task<BackupJob> QueueAsync(string connectionId, string folder, string source) => engine.QueueCloudJobAsync("Documents", [source], connectionId,
        folder, Password, 1440, 0, 0, false, [], CancellationToken.None, schedule: null, runImmediately: true, maximumStorageBytes: 0,
        retention: new RetentionPolicy(), storageBudgetMode: "fixed", secondaryFrequency: null, requestId: null);

    string Source(params (string Path, string Text)[] files)
    {
        // Only the source folder itself is created, so file paths must have no subfolders.
        var folder = Directory.CreateDirectory(Path.Combine(root, "source")).FullName;
        foreach (var (path, text) in files) File.WriteAllText(Path.Combine(folder, path), text);
        return folder;
    }

    [Fact]
    public async Task ConnectionIsSignedInReadManagedReplacedAndDisconnected()
    {
        var first = await ConnectAsync("onedrive");
        // Connecting opens exactly one sign-in.
        Assert.Single(signIns);
        var drive = questions[0];
        // OneDrive asks for the drive, suggests b!personal and marks the first choice as
        // recommended.
        Assert.Equal(("Choose your OneDrive", "b!personal"), (drive.Title, drive.Default));
        Assert.True(drive.Choices[0].Recommended);
        Assert.True(store.Read().CloudConnections.Single().Enabled);
        var quota = await engine.ReadCloudQuotaAsync(first.Id, CancellationToken.None);
        Assert.True(quota.Total > 0 && quota.Free > 0);

        // Hiding a provider from the dashboard is refused while its connection is enabled.
        Assert.Throws<InvalidOperationException>(() => engine.SetCloudDashboardVisibility("onedrive", false));
        engine.SetCloudConnectionEnabled(first.Id, false);
        engine.SetCloudDashboardVisibility("onedrive", false);
        Assert.Equal(["onedrive"], store.Read().Settings.HiddenCloudProviders);
        // A disabled connection cannot read its quota.
        await Assert.ThrowsAsync<IOException>(() => engine.ReadCloudQuotaAsync(first.Id, CancellationToken.None));
        engine.SetCloudConnectionEnabled(first.Id, true);
        engine.SetCloudDashboardVisibility("onedrive", true);
        Assert.Empty(store.Read().Settings.HiddenCloudProviders);

        var job = await QueueAsync(first.Id, "Backups/PC", Source());
        questions.Clear();
        var second = await ConnectAsync("onedrive", first);
        // Reconnecting marks the drive chosen before as previously used.
        Assert.True(questions[0].Choices.Single(c => c.Value == "b!personal").PreviouslyUsed);
        // Replacing moves the job to the new connection and leaves only that connection.
        await engine.ReplaceCloudConnectionAsync(first.Id, second, CancellationToken.None);
        Assert.Equal(second.Id, store.Read().Jobs.Single(j => j.Id == job.Id).CloudConnectionId);
        Assert.Equal(second.Id, store.Read().CloudConnections.Single().Id);

        engine.DisconnectCloudConnection(second.Id);
        var disconnected = store.Read().CloudConnections.Single();
        // Disconnecting keeps the record but disables it and removes its config file.
        Assert.False(disconnected.Enabled || File.Exists(cloud.ConfigPath(second.Id)));
        Assert.Equal("Not connected", disconnected.Status);
    }

    [Fact]
    public async Task CloudJobIsCreatedBackedUpRestoredAndDeleted()
    {
        var connection = await ConnectAsync("dropbox");
        // Dropbox connects without asking any question.
        Assert.Empty(questions);
        var source = Source(("a.txt", "first"));
        // A folder containing a .. segment is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => QueueAsync(connection.Id, "Backups/../PC", source));
        var job = await QueueAsync(connection.Id, "Backups/PC", source);
        await engine.TickAsync(CancellationToken.None);
        job = store.Read().Jobs.Single();
        Assert.True(job.PendingCreation is null && job.Status == "Protected", job.Status + ": " + job.Detail);
        // The repository lands under the account folder at the requested path, next to a
        // .dd-backup-setup file.
        var folder = Path.Combine(root, "account", "dropbox", "Backups", "PC");
        Assert.True(File.Exists(Path.Combine(folder, "config")) && File.Exists(Path.Combine(folder, ".dd-backup-setup")));

        var first = job.LastSnapshotId;
        File.WriteAllText(Path.Combine(source, "a.txt"), "second version");
        await engine.RunBackupAsync(job.Id);
        job = store.Read().Jobs.Single();
        Assert.True(job.Status == "Protected" && job.LastSnapshotId != first, job.Detail);
        var restored = Directory.CreateDirectory(Path.Combine(root, "restored")).FullName;
        // LastSnapshotId matches only the start of the full id, so the older snapshot is found by
        // prefix.
        var older = (await engine.ListSnapshotsAsync(job.Id, CancellationToken.None)).Single(s => s.Id.StartsWith(first));
        await engine.RestoreAsync(job.Id, older.Id, restored, Path.Combine(source, "a.txt"), CancellationToken.None);
        // The leading / is trimmed because Path.Combine would otherwise drop everything before a
        // rooted path.
        Assert.Equal("first", File.ReadAllText(Path.Combine(restored, source.TrimStart('/'), "a.txt")));

        var plan = await engine.PrepareJobDeletionAsync(job.Id, true, CancellationToken.None);
        await engine.DeleteJobAsync(plan.Token, job.Name, true, CancellationToken.None);
        Assert.Empty(store.Read().Jobs);
        // Deleting with the repository removes the PC folder, leaving Backups empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(root, "account", "dropbox", "Backups")));
    }

    public void Dispose()
    {
        engine.Dispose();
        viber.Dispose();
        Directory.Delete(root, true);
    }
}
