using System.Text.Json;
using RENLAVO.Backup.Core;
using RENLAVO.Backup.DeviceMaintenance;
using RENLAVO.Backup.PackageMaintenance;

namespace RENLAVO.Backup.Tests;

public sealed class MaintenanceJobsTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("maintenance-").FullName;
    public void Dispose() => Directory.Delete(root, true);

    sealed class Quiet : IMaintenanceWorkload
    {
        public MaintenanceWorkloadStatus Observe() => new(false, "", DateTimeOffset.UtcNow);
    }
    // The package worker's --discover answers, saved as JSON.
    sealed class SavedInventory(params string[] answers) : IMaintenancePackageInventory
    {
        int next;
        public Task<PackageInventoryReport> DiscoverAsync(PackageInventoryRequest request, CancellationToken token) => Task.FromResult(
            JsonSerializer.Deserialize<PackageInventoryReport>(answers[Math.Min(next++, answers.Length - 1)], PackageUpdateProtocol.Json)!
            with { CollectedUtc = DateTimeOffset.UtcNow });
    }
    // The elevated broker's pipe answers, saved as JSON per operation.
    sealed class SavedBroker(Dictionary<DeviceBrokerOperation, string> answers) : IMaintenanceDeviceBroker
    {
        public Dictionary<DeviceBrokerOperation, string> Answers => answers;
        public readonly List<DeviceBrokerOperation> Sent = [];
        public bool IsAvailable => true;
        public Task<DeviceBrokerResponse> SendAsync(DeviceBrokerRequest request, CancellationToken token)
        {
            Sent.Add(request.Operation);
            return Task.FromResult(JsonSerializer.Deserialize<DeviceBrokerResponse>(answers[request.Operation], DeviceBrokerProtocol.Json)!
                with { TransactionId = request.TransactionId, CandidateId = request.CandidateId });
        }
    }

    BackupEngine Engine(out StateStore store)
    {
        store = new StateStore(Path.Combine(root, "profile"));
        var engine = new BackupEngine(store, new ResticClient("restic", Path.Combine(root, "cache")), new WindowsVolumes(), new WindowsActivity(), new ViberClient());
        engine.ConfigureMaintenance(workload: new Quiet());
        return engine;
    }

    const string GitHubCli = """
        {"Format":"dd-backup-package-inventory-1","Completed":true,"Limited":false,"InstalledCount":2,"CorrelatedCount":2,"Scope":"Official WinGet catalogue",
         "Updates":[{"PackageId":"GitHub.cli","Name":"GitHub CLI","Publisher":"GitHub, Inc.","InstalledVersion":"2.60.0","TargetVersion":"2.61.0",
           "SourceUri":"https://github.com/microsoft/winget-pkgs/tree/master/manifests/g/GitHub/cli/2.61.0","InstalledScope":"Machine","InstallerType":"Wix",
           "KnownSilentRecipe":true,"Importance":"Recommended"},
          {"PackageId":"ALCPU.CoreTemp","Name":"Core Temp","Publisher":"ALCPU","InstalledVersion":"1.18","TargetVersion":"1.18.1",
           "SourceUri":"https://github.com/microsoft/winget-pkgs/tree/master/manifests/a/ALCPU/CoreTemp/1.18.1","InstalledScope":"Machine","InstallerType":"Inno"}]}
        """;

    [Fact]
    public async Task ApplicationUpdateIsDiscoveredInstalledThroughTheBrokerAndVerified()
    {
        using var engine = Engine(out var store);
        var broker = new SavedBroker(new()
        {
            [DeviceBrokerOperation.Prepare] = """{"Format":"dd-backup-maintenance-response-1","State":"Ready","SignatureVerified":true,"ApplicabilityVerified":true,"Silent":true,"NoForcedRestart":true,"NoApplicationTermination":true,"NoElevationPrompt":true,"DurableHandoff":true,"Evidence":"Signed MSI staged"}""",
            [DeviceBrokerOperation.Commit] = """{"Format":"dd-backup-maintenance-response-1","State":"Running","TransactionVerified":true,"Evidence":"Installer started"}""",
            [DeviceBrokerOperation.Status] = """{"Format":"dd-backup-maintenance-response-1","State":"Succeeded","TransactionVerified":true,"InventoryComplete":true,"TargetSatisfied":true,"InstalledVersion":"2.61.0","Evidence":"Installed version read back"}""",
        });
        engine.ConfigureMaintenanceUpdates([new WindowsPackageUpdateAdapter(new SavedInventory(GitHubCli), broker)]);
        engine.SetMaintenanceUpdateAutomation(MaintenanceUpdateDomain.Applications, true);

        await engine.RunMaintenanceUpdatesAsync(default);
        var items = store.Read().Maintenance.UpdateQueue.Items;
        Assert.Equal(MaintenanceUpdatePhase.AutomationUnsupported, items.Single(i => i.Candidate.ProductKey == "ALCPU.CORETEMP").Phase);
        var visible = Assert.Single(engine.GetMaintenanceUpdateQueue(store.Read(), MaintenanceUpdateDomain.Applications));
        Assert.Equal(("GITHUB.CLI", MaintenanceUpdatePhase.Queued), (visible.Candidate.ProductKey, visible.Phase));

        await engine.RunMaintenanceUpdatesAsync(default);
        var cli = store.Read().Maintenance.UpdateQueue.Items.Single(i => i.Candidate.ProductKey == "GITHUB.CLI");
        Assert.Equal([DeviceBrokerOperation.Prepare, DeviceBrokerOperation.Commit, DeviceBrokerOperation.Status], broker.Sent);
        Assert.Equal(MaintenanceUpdatePhase.Succeeded, cli.Phase);
        Assert.False(cli.InstallerMayBeActive);
        Assert.Equal("2.61.0", cli.VerifiedInstalledVersion);
    }

    const string CoreTempInstalled = """
        {"Format":"dd-backup-package-inventory-1","Completed":true,"Limited":false,"InstalledCount":2,"CorrelatedCount":2,
         "Verifications":[{"CandidateId":"ID","PackageId":"ALCPU.CoreTemp","TargetVersion":"1.18.1","InventoryComplete":true,"ProductPresent":true,"InstalledVersion":"1.18.1","TargetSatisfied":true}]}
        """;

    [Fact]
    public async Task OpenedResolutionTriggersAFreshReviewThatConfirmsTheManualUpdate()
    {
        using var engine = Engine(out var store);
        var id = MaintenanceUpdateCandidate.Identity(MaintenanceUpdateDomain.Applications, "ALCPU.CORETEMP", "1.18.1");
        engine.ConfigureMaintenanceUpdates([new WindowsPackageUpdateAdapter(new SavedInventory(GitHubCli, CoreTempInstalled.Replace("ID", id)), new SavedBroker([]))]);
        await engine.RunMaintenanceUpdatesAsync(default);
        await engine.RunMaintenanceUpdatesAsync(default);
        Assert.Equal(MaintenanceUpdatePhase.AutomationUnsupported, store.Read().Maintenance.UpdateQueue.Items.Single(i => i.Candidate.Id == id).Phase);

        engine.RecordMaintenanceUpdateResolution(id, opened: true);
        Assert.Equal("https://www.alcpu.com/CoreTemp/", store.Read().Maintenance.Journal.Last(e => e.SuggestionId == id).Source);
        await engine.RunMaintenanceUpdatesAsync(default);
        var item = store.Read().Maintenance.UpdateQueue.Items.Single(i => i.Candidate.Id == id);
        Assert.Equal((MaintenanceUpdatePhase.Succeeded, "1.18.1"), (item.Phase, item.VerifiedInstalledVersion));
        Assert.Throws<ArgumentException>(() => engine.RecordMaintenanceUpdateResolution(id, opened: true));
    }

    [Fact]
    public async Task CommittedInstallerInterruptedByARestartIsVerifiedBeforeAnythingElseRuns()
    {
        var broker = new SavedBroker(new()
        {
            [DeviceBrokerOperation.Status] = """{"Format":"dd-backup-maintenance-response-1","State":"Running","TransactionVerified":true,"Evidence":"Installer still running"}""",
        });
        string id;
        using (var first = Engine(out var before))
        {
            first.ConfigureMaintenanceUpdates([new WindowsPackageUpdateAdapter(new SavedInventory(GitHubCli), broker)]);
            await first.RunMaintenanceUpdatesAsync(default);
            id = MaintenanceUpdateCandidate.Identity(MaintenanceUpdateDomain.Applications, "GITHUB.CLI", "2.61.0");
            before.UpdateMaintenance(s =>
            {
                var cli = s.Maintenance.UpdateQueue.Items.Single(i => i.Candidate.Id == id);
                (cli.Phase, cli.InstallerMayBeActive, cli.TransactionId, cli.StartedUtc) = (MaintenanceUpdatePhase.Committed, true, Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow);
            });
        }
        using var engine = Engine(out var store);
        engine.ConfigureMaintenanceUpdates([new WindowsPackageUpdateAdapter(new SavedInventory(GitHubCli), broker)]);
        Assert.Equal(MaintenanceUpdatePhase.AwaitingVerification, store.Read().Maintenance.UpdateQueue.Items.Single(i => i.Candidate.Id == id).Phase);
        Assert.True(engine.IsBusy);
        await engine.RunMaintenanceUpdatesAsync(default);
        Assert.True(store.Read().Maintenance.UpdateQueue.Items.Single(i => i.Candidate.Id == id).InstallerMayBeActive);

        broker.Answers[DeviceBrokerOperation.Status] = """{"Format":"dd-backup-maintenance-response-1","State":"Succeeded","TransactionVerified":true,"InventoryComplete":true,"TargetSatisfied":true,"InstalledVersion":"2.61.0","Evidence":"Installed version read back"}""";
        await engine.RunMaintenanceUpdatesAsync(default);
        Assert.Equal([DeviceBrokerOperation.Status, DeviceBrokerOperation.Status], broker.Sent);
        Assert.Equal(MaintenanceUpdatePhase.Succeeded, store.Read().Maintenance.UpdateQueue.Items.Single(i => i.Candidate.Id == id).Phase);
        Assert.False(engine.IsBusy);
    }

    // The device broker's --discover / --inventory answers, saved as JSON.
    sealed class SavedDevices(string discovery, string inventory) : IMaintenanceDeviceUpdateReader
    {
        public string Inventory = inventory;
        public Task<DeviceUpdateScan> DiscoverAsync(CancellationToken token) => Task.FromResult(JsonSerializer.Deserialize<DeviceUpdateScan>(discovery, DeviceBrokerProtocol.Json)!);
        public Task<DeviceUpdateScan> InventoryAsync(CancellationToken token) => Task.FromResult(JsonSerializer.Deserialize<DeviceUpdateScan>(Inventory, DeviceBrokerProtocol.Json)!);
    }
    // Official vendor pages served from saved text.
    sealed class SavedPages(Dictionary<string, byte[]> pages) : HttpMessageHandler
    {
        public readonly List<string> Requested = [];
        public Dictionary<string, byte[]> Pages => pages;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Requested.Add(request.RequestUri!.AbsoluteUri);
            return Task.FromResult(pages.TryGetValue(request.RequestUri.AbsoluteUri, out var page)
                ? new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(page), RequestMessage = request }
                : new HttpResponseMessage(System.Net.HttpStatusCode.NotFound));
        }
    }
    static byte[] Bytes(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", name));
    static string Data(string name) => System.Text.Encoding.UTF8.GetString(Bytes(name));

    static MaintenanceDiagnosticReport Diagnostics(string bios = "2305") => new()
    {
        CollectionCompleted = true, CollectedUtc = DateTimeOffset.UtcNow.AddMinutes(-1),
        OperatingSystem = new() { Caption = "Microsoft Windows 11 Pro", BuildNumber = 26100, ProductType = 1 },
        Bios = new() { Manufacturer = "ASUSTeK COMPUTER INC.", BoardModel = "ProArt Z690-CREATOR WIFI", Version = bios },
        Devices = [new() { DeviceId = "1", Model = "Samsung SSD 870 QVO 4TB", Firmware = "SVQ01B6Q", BusType = "SATA" }],
    };

    const string Bluetooth = """{"HardwareId":"USB\\VID_8087&PID_0032","Version":"22.150.0.1","Name":"Intel Wireless Bluetooth"}""";
    const string Rtx = """{"HardwareId":"PCI\\VEN_10DE&DEV_2684&SUBSYS_16F310DE","Version":"32.0.15.6094","Name":"NVIDIA GeForce RTX 4090"}""";
    const string DeviceScan = $$"""
        {"Format":"dd-backup-device-scan-1","Completed":true,"InventoryComplete":true,"Inventory":[{{Bluetooth}},{{Rtx}}],
         "Updates":[{"UpdateId":"3f0a4f6e-9a5d-4c1b-8f63-2b7d1c0e9a11","Revision":201,"HardwareId":"USB\\VID_8087&PID_0032","Title":"Intel - Bluetooth - 23.60.0.1",
           "Vendor":"Intel","DriverClass":"Bluetooth","TargetVersion":"23.60.0.1","InstalledVersion":"22.150.0.1","LocalMatch":true,"SilentEligible":true}]}
        """;

    [Fact]
    public async Task DriverOffersAndTheNvidiaFeedAreQueuedAndAFreshInventoryResolvesTheGraphicsDriver()
    {
        using var engine = Engine(out var store);
        store.UpdateMaintenance(s => s.Maintenance.Diagnostics = Diagnostics());
        var devices = new SavedDevices(DeviceScan, DeviceScan);
        using var pages = new MaintenanceVendorContent(new SavedPages(new() { [MaintenanceVendorDeviceUpdates.NvidiaCatalogue] = Bytes("nvidia-feed.json") }));
        engine.ConfigureMaintenanceUpdates([new WindowsDeviceUpdateAdapter(devices, new SavedBroker([]), () => store.Read(), new MaintenanceVendorDeviceUpdates(pages))]);

        await engine.RunMaintenanceUpdatesAsync(default);
        var drivers = store.Read().Maintenance.UpdateQueue.Items;
        var bluetooth = drivers.Single(i => i.Candidate.Vendor == "Intel");
        Assert.Equal((MaintenanceUpdateCapability.Silent, MaintenanceUpdatePhase.Queued), (bluetooth.Candidate.Capability, bluetooth.Phase));
        var nvidia = drivers.Single(i => i.Candidate.ProductKey == MaintenanceVendorDeviceUpdates.NvidiaProductKey);
        Assert.Equal(("560.94", "566.36", MaintenanceUpdateResolution.VendorGuide), (nvidia.Candidate.InstalledVersion, nvidia.Candidate.TargetVersion, nvidia.Candidate.Resolution));

        devices.Inventory = DeviceScan.Replace("32.0.15.6094", "32.0.15.6636");
        await engine.RefreshMaintenanceInstalledVersionsAsync();
        drivers = store.Read().Maintenance.UpdateQueue.Items;
        Assert.Equal(MaintenanceUpdatePhase.Succeeded, drivers.Single(i => i.Candidate.Id == nvidia.Candidate.Id).Phase);
        Assert.Equal(MaintenanceUpdatePhase.Queued, drivers.Single(i => i.Candidate.Id == bluetooth.Candidate.Id).Phase);
        Assert.Contains("resolved 1 pending", store.Read().Maintenance.Journal.Last().Detail);
    }

    // The PowerShell/CIM diagnostic script's output, saved.
    sealed class SavedDiagnostics(string bios) : IMaintenanceDiagnosticRunner
    {
        public Task<ProcessResult> RunAsync(CancellationToken token) => Task.FromResult(new ProcessResult(0, $$"""
            {"format":"dd-backup-diagnostics-1","collectedUtc":"{{DateTimeOffset.UtcNow:O}}","windowStartUtc":"{{DateTimeOffset.UtcNow.AddDays(-7):O}}",
             "systemInventoryVersion":1,"cpuModel":"12th Gen Intel(R) Core(TM) i9-12900K",
             "bios":{"manufacturer":"ASUSTeK COMPUTER INC.","boardModel":"ProArt Z690-CREATOR WIFI","version":"{{bios}}","releaseDate":"2023-06-01"},
             "memoryModules":[{"slot":"DIMM_A1","manufacturer":"Kingston","partNumber":"KF552C40-32","capacityBytes":34359738368,"configuredMHz":4800}],
             "devices":[{"deviceId":"0","uniqueId":"eui.0026B7","model":"Samsung SSD 870 QVO 4TB","firmware":"SVQ01B6Q","busType":"SATA","reliabilityStatus":"Available","readErrors":0,"writeErrors":0,"powerOnHours":900}],
             "events":[],"issues":[]}
            """, ""));
    }

    static async Task Until(Func<bool> done)
    {
        for (var wait = 0; !done(); wait += 20)
        {
            Assert.True(wait < 20000, "The maintenance queue did not finish.");
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task VendorReviewRunsWhenDueAndAnIncompleteReviewKeepsTheEarlierBiosFinding()
    {
        using var engine = Engine(out var store);
        var pages = new SavedPages(new() { [WindowsMaintenanceSuggestions.AsusBiosSource] = Bytes("asus-bios.html") });
        using var content = new MaintenanceVendorContent(pages);
        engine.ConfigureMaintenance(new WindowsMaintenanceDiagnostics(new SavedDiagnostics("2305")), workload: new Quiet(), suggestions: new WindowsMaintenanceSuggestions(content));
        bool Idle() => !store.Read().Maintenance.Requests.Any(r => r.State == MaintenanceRequestState.Running || r.State == MaintenanceRequestState.Queued && r.RetryAfter is null);

        await engine.MaintainRestoreCatalogsAsync(default);
        await engine.TickAsync(default);
        await Until(Idle);
        var suggestions = store.Read().Maintenance.Suggestions;
        var bios = MaintenanceSystemHealth.OwnedSuggestions(suggestions).Single(s => s.Type == MaintenanceSuggestionType.BiosFirmware);
        Assert.Equal(("2305", "3603", true), (bios.InstalledVersion, bios.AvailableVersion, bios.ApplicabilityVerified));
        Assert.True(suggestions.NextVendorAttemptUtc > DateTimeOffset.UtcNow.AddDays(29));
        Assert.True(BackupEngine.HasCurrentBiosOffer(store.Read(), bios.BiosDownload!));

        var again = engine.QueueMaintenance(MaintenanceActionKind.DiscoverVendorUpdates);
        await engine.TickAsync(default);
        Assert.Equal(MaintenanceRequestState.Queued, store.Read().Maintenance.Requests.Single(r => r.Id == again.Id).State);
        Assert.Single(pages.Requested);

        pages.Pages.Clear();
        store.UpdateMaintenance(s => s.Maintenance.Suggestions.NextVendorAttemptUtc = DateTimeOffset.UtcNow.AddMinutes(-1));
        await engine.TickAsync(default);
        await Until(Idle);
        suggestions = store.Read().Maintenance.Suggestions;
        Assert.Equal(2, pages.Requested.Count);
        Assert.False(suggestions.VendorReport!.Completed);
        Assert.Equal(bios.Id, MaintenanceSystemHealth.OwnedSuggestions(suggestions).Single().Id);
        Assert.Equal(1, suggestions.VendorFailures);
        Assert.True(suggestions.NextVendorAttemptUtc > DateTimeOffset.UtcNow.AddHours(23));
        await engine.WaitForIdleAsync(default);
    }

    [Fact]
    public async Task VendorPagesYieldOnlyTheExactStableRelease()
    {
        var asus = Data("asus-bios.html");
        var package = MaintenanceBiosDownloads.ParseAsus(asus, "2305", DateTimeOffset.UtcNow)!;
        Assert.Equal(("3603", "https://dlcdnets.asus.com/pub/ASUS/mb/BIOS/ProArt-Z690-CREATOR-WIFI-ASUS-3603.zip"), (package.Version, package.DownloadUri));
        Assert.Null(MaintenanceBiosDownloads.ParseAsus(asus, "3603", DateTimeOffset.UtcNow));
        Assert.Null(MaintenanceBiosDownloads.ParseAsus(asus, "2305", new DateTimeOffset(2025, 3, 1, 0, 0, 0, TimeSpan.Zero)));
        Assert.Null(MaintenanceBiosDownloads.ParseAsus(asus.Replace("\"IsRelease\":5,\"DownloadUrl\":6", "\"IsRelease\":5,\"DownloadUrl\":7"), "2305", DateTimeOffset.UtcNow));

        var samsung = Data("samsung-firmware.html");
        Assert.True(MaintenanceVendorDeviceUpdates.TrySamsungQvo(samsung, out var qvo));
        Assert.Equal("SVQ02B6Q", qvo);
        Assert.False(MaintenanceVendorDeviceUpdates.TrySamsungQvo(samsung + "SATA SSD 870 QVO Firmware ISO SVQ03B6Q", out _));

        var scan = JsonSerializer.Deserialize<DeviceUpdateScan>(DeviceScan, DeviceBrokerProtocol.Json)!;
        var feed = Data("nvidia-feed.json");
        Assert.Equal("566.36", MaintenanceVendorDeviceUpdates.ParseNvidia(feed, scan, DateTimeOffset.UtcNow).Candidates.Single().TargetVersion);
        Assert.Throws<InvalidDataException>(() => MaintenanceVendorDeviceUpdates.ParseNvidia(feed.Replace("\"IsBeta\":\"0\"", "\"IsBeta\":\"1\""), scan, DateTimeOffset.UtcNow));
        using var beta = new MaintenanceVendorContent(new SavedPages(new() { [MaintenanceVendorDeviceUpdates.NvidiaCatalogue] = System.Text.Encoding.UTF8.GetBytes(feed.Replace("\"IsBeta\":\"0\"", "\"IsBeta\":\"1\"")), [MaintenanceVendorDeviceUpdates.SamsungSource] = Bytes("nvidia-feed.json") }));
        var vendor = new MaintenanceVendorDeviceUpdates(beta);
        Assert.True((await vendor.DiscoverAsync(MaintenanceUpdateDomain.Drivers, scan, Diagnostics(), default)).Limited);
        Assert.False((await vendor.DiscoverAsync(MaintenanceUpdateDomain.Firmware, scan, Diagnostics(), default)).Completed);
        Assert.Empty(MaintenanceVendorDeviceUpdates.ParseNvidia(feed, scan with { Inventory = [scan.Inventory[1] with { Version = "32.0.15.6636" }] }, DateTimeOffset.UtcNow).Candidates);
    }

    // Windows' answers for the board (Win32_BIOS) and USB disks (Get-Disk, MSFT_Partition, Get-Volume), saved; a folder stands for the stick.
    sealed class SavedPlatform(string stick) : IBiosUpdatePlatform
    {
        public BiosHardwareSnapshot Hardware = new("ASUSTeK COMPUTER INC.", "ProArt Z690-CREATOR WIFI", "2305", "16.1.30.2307", Guid.NewGuid().ToString("D"));
        public Task<BiosHardwareSnapshot> ReadHardwareAsync(CancellationToken token) => Task.FromResult(Hardware);
        public Task<IReadOnlyList<BiosUsbChoice>> ListUsbChoicesAsync(CancellationToken token) => Task.FromResult(WindowsBiosUpdatePlatform.AssessUsbChoices(
            JsonSerializer.Deserialize<WindowsBiosUpdatePlatform.UsbObservation[]>(Data("usb-disks.json"), StateStore.JsonOptions)!));
        public async Task<IReadOnlyList<BiosUsbDrive>> ListUsbDrivesAsync(CancellationToken token) =>
            (await ListUsbChoicesAsync(token)).Where(c => c.EligibleDrive != null).Select(c => c.EligibleDrive!).ToArray();
        public string VolumeRoot(BiosUsbDrive selected) => stick;
    }

    [Fact]
    public async Task BiosArchiveIsVerifiedCopiedToTheStickAndTheAttemptSurvivesTheRestart()
    {
        var stick = Directory.CreateDirectory(Path.Combine(root, "stick")).FullName;
        const string archive = "https://dlcdnets.asus.com/pub/ASUS/mb/BIOS/ProArt-Z690-CREATOR-WIFI-ASUS-3603.zip";
        var pages = new SavedPages(new() { [WindowsMaintenanceSuggestions.AsusBiosSource] = Bytes("asus-bios.html"), [archive] = Bytes("ProArt-Z690-CREATOR-WIFI-ASUS-3603.zip")[..^1] });
        using var content = new MaintenanceVendorContent(pages);
        var report = await new WindowsMaintenanceSuggestions(content).DiscoverAsync(new() { Diagnostics = Diagnostics(), ScanVendorFeeds = true }, default);
        using var engine = Engine(out var store);
        store.UpdateMaintenance(s => (s.Maintenance.Diagnostics, s.Maintenance.Suggestions.VendorReport) = (Diagnostics(), report.VendorReport));
        var package = report.VendorReport!.Suggestions.Single().BiosDownload!;
        var platform = new SavedPlatform(stick);
        using var downloads = new MaintenanceBiosDownloads(pages, rateLimit: false);
        engine.ConfigureBiosDownloads(downloads, platform, content);

        var usb = (await engine.ListBiosUsbChoicesAsync()).Single(c => c.EligibleDrive is not null);
        await Assert.ThrowsAsync<IOException>(() => engine.PrepareSelectedBiosUsbAsync(package, usb, eraseApproved: false));
        Assert.Equal(MaintenanceBiosDownloadStatus.Failed, store.Read().Maintenance.Suggestions.BiosDownloads.Single().Status);
        Assert.Empty(Directory.EnumerateFileSystemEntries(stick));

        pages.Pages[archive] = Bytes("ProArt-Z690-CREATOR-WIFI-ASUS-3603.zip");
        var attempt = (await engine.PrepareSelectedBiosUsbAsync(package, usb, eraseApproved: false))!;
        var capsule = Path.Combine(stick, "ProArt-Z690-CREATOR-WIFI-ASUS-3603.CAP");
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(capsule))), attempt.CapsuleSha256);
        Assert.Equal([capsule], Directory.EnumerateFileSystemEntries(stick));
        Assert.Equal(MaintenanceBiosDownloads.DirectoryFor(store.DirectoryPath, package), await engine.VerifiedBiosDownloadDirectoryAsync());

        engine.MarkBiosInstructions(package, "2305", printed: true, "en");
        var ready = await engine.CheckBiosWorkflowAsync(package, "en", force: true, default);
        Assert.Equal((true, true, false), (ready.UsbPrepared, ready.InstructionsPrinted, ready.InstructionsEmailed));
        await engine.StartBiosUpdateAsync(attempt.Id, default);
        engine.MarkBiosRestartAccepted(attempt.Id);
        platform.Hardware = platform.Hardware with { Version = "3603", BootId = Guid.NewGuid().ToString("D") };
        var progress = await engine.CheckBiosWorkflowAsync(package, "en", force: true, default);
        Assert.True(progress.RestartCompleted);
        Assert.Equal((BiosUpdateStatus.Installed, true), (progress.Attempt!.Status, progress.Attempt.RestartAccepted));
        Assert.Equal(BiosUpdateStatus.Installed, new StateStore(store.DirectoryPath).Read().Maintenance.Suggestions.BiosAttempt!.Status);

        store.Update(s => s.Jobs.Add(new BackupJob { Name = "Stick", Sources = [new() { VolumeId = usb.EligibleDrive!.VolumeId }] }));
        Assert.DoesNotContain(await engine.ListBiosUsbChoicesAsync(), c => c.EligibleDrive is not null);
    }

    [Fact]
    public void OnlyASingleHealthyUnprotectedFat32PartitionIsOffered()
    {
        var disks = JsonSerializer.Deserialize<WindowsBiosUpdatePlatform.UsbObservation[]>(Data("usb-disks.json"), StateStore.JsonOptions)!;
        var choices = WindowsBiosUpdatePlatform.AssessUsbChoices(disks);
        Assert.Equal(("E:\\", "BIOS"), (choices[0].EligibleDrive!.Root, choices[0].EligibleDrive!.Label));
        Assert.Empty(choices[0].Issues);
        Assert.Null(choices[1].EligibleDrive);
        Assert.Contains("A FAT32 partition is required.", choices[1].Issues);
        Assert.Null(choices[2].EligibleDrive);
        Assert.Contains("This USB disk contains a system, boot, or hidden partition.", choices[2].Issues);
        Assert.All(choices, c => Assert.Null(c.DeviceIdentity));

        disks[1] = disks[1] with { VolumeId = disks[0].VolumeId, FileSystem = "FAT32" };
        Assert.All(WindowsBiosUpdatePlatform.AssessUsbChoices(disks), c => Assert.Null(c.EligibleDrive));
        disks[0] = disks[0] with { Partitions = 2 };
        Assert.Contains("The USB disk must have exactly one partition.", WindowsBiosUpdatePlatform.AssessUsbChoices(disks)[0].Issues);
    }

    [Fact]
    public async Task IntegrityFailureTurnsTheJobRedUntilResolvedAndMetricsCompareLikeRuns()
    {
        using var engine = Engine(out var store);
        var now = DateTimeOffset.UtcNow;
        var (repository, snapshot) = (new string('a', 64), new string('b', 64));
        JobTiming Run(double seconds, DateTimeOffset done) => new(false, false, 1_000_000_000, 20_000, new() { ["Backing up"] = seconds }, "all", done, true, repository, snapshot);
        var job = new BackupJob
        {
            Name = "Documents", Icon = "external-ssd", RepositoryId = repository, LastSnapshotId = snapshot, Status = "Succeeded",
            LastSuccess = now.AddHours(-1), LastVerified = now.AddHours(-1), LastFullCheck = now.AddDays(-2), NextRunUtc = now.AddHours(23),
            Timings = [Run(100, now.AddDays(-1)), Run(80, now.AddHours(-1))],
        };
        store.Update(s =>
        {
            s.Jobs.Add(job);
            s.Activity.Add(new(now.AddHours(-3), job.Id, job.Name, "Restore", "Error", "restic: pack 3f2a: hash mismatch at https://ann:pw1@dav.example/repo, Authorization: Bearer tok2"));
        });

        await engine.AssessMaintenanceAsync(default);
        var state = store.Read();
        var incident = state.Maintenance.IntegrityIncidents.Single();
        Assert.Equal((job.Id, MaintenanceHealthColor.Red), (incident.JobId, engine.GetMaintenanceJobHealth(state).Single().Color));
        Assert.Equal("restic: pack 3f2a: hash mismatch at https://dav.example/repo, Authorization: [redacted]", incident.Detail);
        Assert.Contains(state.Maintenance.Findings, f => f.Id == "integrity:unresolved" && f.JobId == job.Id);
        Assert.Contains(state.Maintenance.Journal, e => e.Kind == MaintenanceJournalKind.Health && e.Outcome == "Red" && e.JobId == job.Id);
        var metrics = engine.GetMaintenanceJobMetrics(state).Single();
        Assert.Equal((true, 12_500_000d, 25d), (metrics.IsLatestSuccessfulBackup, metrics.ProcessedBytesPerSecond, Math.Round(metrics.RateChangePercent!.Value)));
        Assert.Equal(MaintenanceMetricTrend.Faster, metrics.Trend);

        engine.ResolveMaintenanceIntegrityIncident(incident.Id, "Pack rewritten from a verified copy; full check passed.");
        await engine.AssessMaintenanceAsync(default);
        state = store.Read();
        Assert.Equal(MaintenanceHealthColor.Green, engine.GetMaintenanceJobHealth(state).Single().Color);
        Assert.DoesNotContain(state.Maintenance.Findings, f => f.Id == "integrity:unresolved");
        Assert.Contains(state.Maintenance.Journal, e => e.Kind == MaintenanceJournalKind.Integrity && e.Outcome == "Resolved");
        Assert.Single(state.Maintenance.IntegrityIncidents);
    }

    // Windows performance counters (PDH) and memory status, as read.
    sealed class Counters : IMaintenanceTelemetry
    {
        public double Cpu;
        public MaintenanceTelemetrySample Read() => new() { CpuPercent = Cpu, AvailableMemoryBytes = 8L << 30, TotalMemoryBytes = 32L << 30, DiskBusyPercent = 3, DiskQueueLength = 0 };
    }

    [Fact]
    public async Task UpdateWorkWaitsWhileTheComputerIsBusyAndStartsOnlyAfterItStaysQuiet()
    {
        using var engine = Engine(out var store);
        var (counters, clock) = (new Counters { Cpu = 85 }, DateTimeOffset.UtcNow);
        using var workload = new WindowsMaintenanceWorkload(new WindowsActivity(), counters, () => clock);
        engine.ConfigureMaintenance(workload: workload);
        engine.ConfigureMaintenanceUpdates([new WindowsPackageUpdateAdapter(new SavedInventory(GitHubCli), new SavedBroker([]))]);
        string Waiting() => store.Read().Maintenance.Journal.Last().Detail;

        await engine.RunMaintenanceUpdatesAsync(default);
        Assert.Equal("The processor is busy", Waiting());
        (counters.Cpu, clock) = (5, clock.AddSeconds(4));
        await engine.RunMaintenanceUpdatesAsync(default);
        Assert.Equal("Waiting for the computer to stay quiet", Waiting());
        Assert.Empty(store.Read().Maintenance.UpdateQueue.Items);
        clock = clock.AddSeconds(31);
        await engine.RunMaintenanceUpdatesAsync(default);
        Assert.Equal(2, store.Read().Maintenance.UpdateQueue.Items.Count);
        Assert.False(engine.GetMaintenanceWorkloadStatus().ShouldYield);
    }
}
