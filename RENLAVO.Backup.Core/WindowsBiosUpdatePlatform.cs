/*
 * Reads motherboard firmware details and USB disk layouts on Windows, and decides for each USB
 * disk whether it can be used as-is for a firmware update, erased and reformatted, or neither.
 * Both inventories are PowerShell scripts run through Query, which returns their JSON output
 * deserialized and bounds each run at 30 seconds. ListUsbChoicesAsync gets one observation row per
 * partition and passes them to AssessUsbChoices. That method groups the rows by disk, cross-checks
 * layout, identity, health and uniqueness, and builds one choice per disk with readable refusal
 * reasons. ReadHardwareAsync adds the current boot identifier from a native call to the CIM board
 * and BIOS data.
 */
using System.Runtime.InteropServices;

namespace RENLAVO.Backup.Core;

public sealed class WindowsBiosUpdatePlatform : IBiosUpdatePlatform
{
	/// <summary>
	/// Emits one object per partition of each USB-bus disk. An offline or unpartitioned disk gets a
	/// single null-partition row, whose PartitionNumber casts to 0. UniqueDisk and the serial are
	/// checked against all disks, not only USB ones. Flags compare with -ne $false, so a missing
	/// (null) flag counts as set: an unknown IsBoot marks the row Protected. MountsVerified needs
	/// the volume path among the access paths: either as the only one, or as one of exactly two
	/// where the other is the drive-letter root. -InputObject keeps an empty or one-element result
	/// a JSON array.
	/// </summary>
	private const string UsbInventory =
		"$allDisks = @(Get-Disk -ErrorAction Stop)\n" +
		// All partition-access paths are bounded at 30 seconds by the caller.
		"$drives = @(foreach ($disk in $allDisks) {\n" +
		"    if ($disk.BusType -ne 'USB') { continue }\n" +
		"    $serial = ([string]$disk.SerialNumber).Trim()\n" +
		"    $uniqueDisk = ($disk.UniqueId -and $disk.Path -and\n" +
		"        @($allDisks | Where-Object { ([string]$_.UniqueId).Trim() -eq ([string]$disk.UniqueId).Trim() }).Count -eq 1 -and\n" +
		"        @($allDisks | Where-Object { ([string]$_.Path).Trim() -eq ([string]$disk.Path).Trim() }).Count -eq 1)\n" +
		"    $uniqueSerial = ($serial -and @($allDisks | Where-Object { ([string]$_.SerialNumber).Trim() -eq $serial }).Count -eq 1)\n" +
		"    $parts = @(if (!$disk.IsOffline) {\n" +
		"        Get-CimInstance -Namespace 'root/Microsoft/Windows/Storage' -ClassName MSFT_Partition -Filter (\"DiskNumber=\" + [uint32]$disk.Number) -ErrorAction Stop\n" +
		"    })\n" +
		"    $layoutVerified = (!$disk.IsOffline -and $null -ne $disk.NumberOfPartitions -and $parts.Count -eq $disk.NumberOfPartitions)\n" +
		"    if (!$parts.Count) { $parts = @($null) }\n" +
		"    foreach ($p in $parts) {\n" +
		"        $volumes = @(if ($null -ne $p) { Get-Volume -Partition $p -ErrorAction SilentlyContinue })\n" +
		"        $v = if ($volumes.Count -eq 1) { $volumes[0] } else { $null }\n" +
		"        $root = if ($p.DriveLetter -and [int]$p.DriveLetter -gt 0) { [string]$p.DriveLetter + ':\\' } else { '' }\n" +
		"        $style = [string]$disk.PartitionStyle\n" +
		"        $layout = if ($style -eq 'MBR' -and $disk.Signature) { 'MBR:{0:X8}' -f [uint32]$disk.Signature }\n" +
		"            elseif ($style -eq 'GPT' -and $disk.Guid) { 'GPT:' + ([guid]$disk.Guid).ToString('D') }\n" +
		"            elseif ($style -eq 'RAW' -and $disk.NumberOfPartitions -eq 0) { 'RAW' } else { '' }\n" +
		"        $dataPartition = if (!$p) { $false } elseif ($style -eq 'MBR') { [int]$p.MbrType -in @(1,4,6,7,11,12,14) }\n" +
		"            else { ([string]$p.GptType).Trim('{}') -eq 'ebd0a0a2-b9e5-4433-87c0-68b6b72699c7' }\n" +
		"        $type = if (!$p) { '' } elseif ($style -eq 'MBR') { 'MBR:' + [int]$p.MbrType }\n" +
		"            elseif ($style -eq 'GPT' -and $p.GptType) { 'GPT:' + ([guid]$p.GptType).ToString('D') } else { '' }\n" +
		"        $pidText = if ($style -eq 'GPT' -and $p.Guid) { ([guid]$p.Guid).ToString('D') } else { '' }\n" +
		// A NULL access-path collection is filtered out before it is compared.
		"        $access = @($p.AccessPaths | Where-Object { $_ })\n" +
		"        $mounts = ($null -eq $p -or ($volumes.Count -eq 1 -and $access -contains [string]$v.Path -and\n" +
		"            (($root.Length -eq 0 -and $access.Count -eq 1) -or ($access.Count -eq 2 -and $root.Length -eq 3 -and $access -contains $root))))\n" +
		"        [pscustomobject]@{\n" +
		"            VolumeId = [string]$v.Path; Root = $root; Label = [string]$v.FileSystemLabel; DiskName = [string]$disk.FriendlyName\n" +
		"            FileSystem = [string]$v.FileSystem; Health = [string]$v.HealthStatus; DiskHealth = [string]$disk.HealthStatus\n" +
		"            OperationalStatus = ($v.OperationalStatus -join ', '); DiskStatus = ($disk.OperationalStatus -join ', ')\n" +
		"            Partitions = [int]$disk.NumberOfPartitions\n" +
		"            LayoutVerified = $layoutVerified; Offline = ($disk.IsOffline -ne $false -or ($null -ne $p -and $p.IsOffline -ne $false))\n" +
		"            ReadOnly = ($disk.IsReadOnly -ne $false -or ($null -ne $p -and $p.IsReadOnly -ne $false))\n" +
		"            Protected = ($disk.IsBoot -ne $false -or $disk.IsSystem -ne $false -or $disk.BootFromDisk -ne $false -or\n" +
		"                $disk.IsClustered -ne $false -or $disk.IsHighlyAvailable -ne $false -or ($null -ne $p -and\n" +
		"                ($p.IsHidden -ne $false -or $p.IsBoot -ne $false -or $p.IsSystem -ne $false -or $p.IsShadowCopy -ne $false -or\n" +
		"                    ($style -eq 'MBR' -and $p.IsActive -ne $false))))\n" +
		"            DataPartition = $dataPartition\n" +
		"            DiskId = ([string]$disk.UniqueId).Trim(); DiskPath = ([string]$disk.Path).Trim(); LayoutId = $layout\n" +
		"            SizeBytes = [long]$disk.Size; PartitionNumber = [int]$p.PartitionNumber\n" +
		"            PartitionOffset = [long]$p.Offset; PartitionSize = [long]$p.Size\n" +
		"            DiskNumber = [int]$disk.Number; PartitionType = $type; PartitionId = $pidText\n" +
		"            MountsVerified = $mounts; UniqueDisk = $uniqueDisk; DeviceSerial = $(if ($uniqueSerial) { $serial } else { '' })\n" +
		"        }\n" +
		"    }\n})\n" +
		"ConvertTo-Json -InputObject $drives -Compress";

	/// <summary>
	/// Property names match the script's JSON keys, which is how deserialization maps them.
	/// </summary>
	internal sealed record UsbObservation(
		string VolumeId, string Root, string Label, string DiskName, string FileSystem,
		string Health, string DiskHealth, string OperationalStatus, int Partitions,
		bool LayoutVerified, bool Offline, bool ReadOnly, bool Protected, bool DataPartition,
		string DiskId, string DiskPath, string LayoutId, long SizeBytes,
		int PartitionNumber, long PartitionOffset, long PartitionSize, string DiskStatus)
	{
		/// <summary>
		/// The default -1 surfaces as a null DiskNumber in the resulting choice.
		/// </summary>
		public int DiskNumber { get; init; } = -1;
		public string PartitionType { get; init; } = "";
		public string PartitionId { get; init; } = "";
		public bool MountsVerified { get; init; } = true;
		public bool UniqueDisk { get; init; } = true;
		public string DeviceSerial { get; init; } = "";
	}

	private const string HardwareInventory =
		"$board = Get-CimInstance Win32_BaseBoard -ErrorAction Stop | Select-Object -First 1\n" +
		"$bios = Get-CimInstance Win32_BIOS -ErrorAction Stop | Select-Object -First 1\n" +
		"$me = Get-CimInstance -Namespace root\\Intel_ME -Class ME_System -ErrorAction SilentlyContinue | Select-Object -First 1\n" +
		"$date = if ($bios.ReleaseDate) { $bios.ReleaseDate.ToUniversalTime().ToString('yyyy-MM-dd') } else { '' }\n" +
		"[pscustomobject]@{ Manufacturer = [string]$board.Manufacturer; BoardModel = [string]$board.Product;\n" +
		"    Version = [string]$bios.SMBIOSBIOSVersion; MeVersion = [string]$me.FWVersion; ReleaseDate = $date } | ConvertTo-Json -Compress";

	[DllImport("ntdll.dll")]
	private static extern int NtQuerySystemInformation(int infoClass, byte[] buffer, int length, out int needed);

	/// <summary>
	/// If the boot identifier cannot be read, this throws, even when the CIM query succeeded.
	/// </summary>
	public async Task<BiosHardwareSnapshot> ReadHardwareAsync(CancellationToken token)
	{
		var snapshot = await Query<BiosHardwareSnapshot>(HardwareInventory, token);
		// SystemBootEnvironmentInformation is a direct native query of this boot session's
		// boot identifier.
		var bootId = new byte[64];
		// NTSTATUS 0 means success. At least 16 bytes must come back, and an all-zero GUID in them
		// is also rejected.
		if (NtQuerySystemInformation(90, bootId, bootId.Length, out var needed) != 0 ||
			needed < 16 || new Guid(bootId.AsSpan(0, 16)) == Guid.Empty)
			throw new IOException("Windows could not identify this boot session.");
		// The record is copied with BootId in hyphenated "D" form, without braces.
		return snapshot with { BootId = new Guid(bootId.AsSpan(0, 16)).ToString("D") };
	}

	public async Task<IReadOnlyList<BiosUsbChoice>> ListUsbChoicesAsync(CancellationToken token)
	{
		return AssessUsbChoices(await Query<UsbObservation[]>(UsbInventory, token));
	}

	/// <summary>
	/// A pure function of the rows, so it can be exercised without PowerShell.
	/// </summary>
	internal static IReadOnlyList<BiosUsbChoice> AssessUsbChoices(UsbObservation[] observations)
	{
		// Windows permits duplicate volume GUIDs and duplicate drive-letter
		// paths in the published data. Any duplicate is ambiguous and fails
		// closed, including a case-only difference.
		var volumeCounts = observations.GroupBy(v => v.VolumeId, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
		// Only rows with a drive letter are counted, so blank roots never collide with each other.
		var rootCounts = observations.Where(v => v.Root.Length > 0)
			.GroupBy(v => v.Root, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
		// Rows are ordered by partition number, so rows[0] is the lowest partition, or the
		// placeholder row for a blank disk.
		var disks = observations.GroupBy(v => v.DiskNumber)
			.Select(g => g.OrderBy(v => v.PartitionNumber).ToArray()).ToArray();
		return disks.Select(rows =>
		{
			// Disk-wide fields are read from the first row. verifiedLayout then requires every row
			// to agree with it.
			var disk = rows[0];
			var reasons = new List<string>();
			var singlePartition = disk.Partitions == 1 && rows.Length == 1;
			// A blank raw disk has a reported count of zero and only the placeholder row. A
			// partitioned disk must report 1 to 128 partitions, have exactly that many rows, and
			// pass HasNonOverlappingLayout.
			var blankRaw = disk.Partitions == 0 && rows.Length == 1 && disk.PartitionNumber == 0;
			// Partitions must also not overlap.
			var verifiedLayout = (blankRaw || (disk.Partitions is > 0 and <= 128 &&
				rows.Length == disk.Partitions && HasNonOverlappingLayout(rows, disk.SizeBytes))) && rows.All(v =>
				v.LayoutVerified && v.DiskId == disk.DiskId && v.DiskPath == disk.DiskPath &&
				v.LayoutId == disk.LayoutId && v.SizeBytes == disk.SizeBytes &&
				v.Partitions == disk.Partitions);
			// The joined status must be exactly "Online" or "OK", so a multi-status such as
			// "Online, Degraded" fails.
			var online = rows.All(v => v.DiskHealth == "Healthy" && v.DiskStatus is "Online" or "OK");
			if (rows.Any(v => v.Offline)) reasons.Add("The USB disk is offline.");
			if (!singlePartition) reasons.Add("The USB disk must have exactly one partition.");
			if (rows.Any(v => v.ReadOnly)) reasons.Add("The USB disk or partition is read-only.");
			if (rows.Any(v => v.Protected)) reasons.Add("This USB disk contains a system, boot, or hidden partition.");
			if (!online) reasons.Add("Windows reports a USB disk health problem.");
			// An empty file system is not judged here; verifiedVolumes rejects it instead.
			if (singlePartition && disk.FileSystem.Length > 0 &&
				!disk.FileSystem.Equals("FAT32", StringComparison.OrdinalIgnoreCase))
				reasons.Add("A FAT32 partition is required.");
			// HealthStatus can remain Warning during chkdsk while
			// OperationalStatus remains OK.  Any non-Healthy status is a hard
			// reason even when the status vocabulary adds a new qualifier.
			if (rows.Any(v => v.Health.Length > 0 && (v.Health != "Healthy" || v.OperationalStatus != "OK")))
				reasons.Add("Windows reports a USB volume health problem.");
			// Indexing volumeCounts cannot miss, because every VolumeId was grouped. rootCounts is
			// indexed only for well-formed drive-letter roots, which were all counted.
			var verifiedVolumes = blankRaw || rows.All(v =>
				v.DataPartition && v.MountsVerified && v.FileSystem.Length > 0 && v.Health.Length > 0 &&
				BiosUsbDrive.ValidVolume(v.VolumeId) && volumeCounts[v.VolumeId] == 1 &&
				(v.Root == "" || (v.Root?.Length == 3 && char.IsAsciiLetter(v.Root[0]) &&
					v.Root.EndsWith(":\\", StringComparison.Ordinal) && rootCounts[v.Root] == 1)));
			if (!verifiedLayout || !verifiedVolumes)
				reasons.Add("Windows could not verify the USB partition layout and its volumes.");

			// Reasons added after this line only arise when eligible is already null, because the
			// serial reason needs a blank disk.
			var eligible = singlePartition && reasons.Count == 0
				? new BiosUsbDrive(disk.VolumeId, disk.Root, disk.Label) : null;
			// The placeholder row (number 0) is excluded. These rows feed the layout fingerprint
			// and the reported originals.
			var originals = rows.Where(v => v.PartitionNumber > 0).Select(v =>
				new BiosUsbPartition(v.VolumeId, v.Root, v.Label, v.FileSystem, v.PartitionNumber,
					v.PartitionOffset, v.PartitionSize, v.PartitionType, v.PartitionId)).ToArray();
			BiosUsbFormatTarget? target = null;
			// This identifies the containing disk by both immutable ID and path.
			var uniqueDisk = disk.UniqueDisk && !string.IsNullOrWhiteSpace(disk.DiskId) &&
				!string.IsNullOrWhiteSpace(disk.DiskPath) &&
				disks.Count(group => group.Any(v =>
				v.DiskId.Equals(disk.DiskId, StringComparison.OrdinalIgnoreCase))) == 1 &&
				disks.Count(group => group.Any(v =>
				v.DiskPath.Equals(disk.DiskPath, StringComparison.OrdinalIgnoreCase))) == 1;
			// Only a single lettered partition may be reformatted in place while it shows Warning
			// or repair-needed statuses.
			bool singleMounted = singlePartition && disk.Root.Length != 0;
			// Example: a lettered FAT32 volume with Health "Warning" and status "Scan Needed"
			// passes, while the same partition without a drive letter fails. The file system must
			// be FAT, FAT32, exFAT or NTFS, in any case.
			var formattable = blankRaw || rows.All(v =>
				((v.Health == "Healthy" && v.OperationalStatus == "OK") ||
				(singleMounted && v.Health is "Healthy" or "Warning" &&
					v.OperationalStatus is "OK" or "Scan Needed" or "Spot Fix Needed" or "Full Repair Needed")) &&
				v.FileSystem.ToUpperInvariant() is "FAT" or "FAT32" or "EXFAT" or "NTFS");
			// Any duplicate hardware serial is ambiguous, so a blank disk
			// must be identified by a usable serial that no other disk shares.
			var serialIdentified = !blankRaw || (BiosUsbFormatTarget.UsableSerial(disk.DeviceSerial) &&
				disks.Count(group => group.Any(v => v.DeviceSerial.Equals(
					disk.DeviceSerial, StringComparison.OrdinalIgnoreCase))) == 1);
			// Only a blank raw disk can reach this reason.
			if (!serialIdentified)
				reasons.Add("Windows could not uniquely identify this blank USB disk by its device serial number.");
			// Erasability does not depend on reasons, so a multi-partition disk refused for direct
			// use can still be offered for erasing.
			var destructive = uniqueDisk && serialIdentified && verifiedLayout && verifiedVolumes &&
				formattable && online && disk.SizeBytes > 0 && disk.LayoutId.Length > 0 &&
				rows.All(v => !v.Offline && !v.ReadOnly && !v.Protected);
			if (destructive)
			{
				try
				{
					// The mounted case reformats the existing partition and keeps its number,
					// offset, size and volume. Otherwise the whole disk is repartitioned with one
					// partition at offset 1048576, sized by NewPartitionCapacity. That target
					// carries the original partition count, their fingerprint, and the serial only
					// for a blank disk.
					target = singleMounted
						? new BiosUsbFormatTarget(disk.DiskId, disk.DiskPath, disk.LayoutId,
							disk.SizeBytes, disk.PartitionNumber, disk.PartitionOffset,
							disk.PartitionSize, disk.VolumeId)
						{
							Root = disk.Root, Label = disk.Label,
							PlannedSizeBytes = BiosWindowsRestart.UsbFormatSize(disk.PartitionSize)
						}
						: new BiosUsbFormatTarget(disk.DiskId, disk.DiskPath, disk.LayoutId,
							disk.SizeBytes, 0, 1048576, BiosUsbFormatTarget.NewPartitionCapacity(disk.SizeBytes), "")
						{
							OriginalPartitionCount = originals.Length,
							LayoutFingerprint = BiosUsbFormatTarget.Fingerprint(originals),
							PlannedSizeBytes = BiosWindowsRestart.UsbFormatSize(
								BiosUsbFormatTarget.NewPartitionCapacity(disk.SizeBytes)),
							DeviceSerial = blankRaw ? disk.DeviceSerial : ""
						};
					// Only InvalidDataException is caught, which drops the target for this disk
					// alone; other exceptions end the whole listing.
					target.Validate();
				}
				catch (InvalidDataException) { target = null; }
			}
			// This generic reason is skipped when the layout reason already explains why neither
			// use is offered.
			if (eligible == null && target == null &&
				!reasons.Contains("Windows could not verify the USB partition layout and its volumes."))
				reasons.Add("Windows could not verify that this USB disk is safe to erase.");
			// Per-partition fields are exposed only for a single partition, so multi-partition and
			// blank disks show empty root, label and file system.
			return new BiosUsbChoice(singlePartition ? disk.Root : "", singlePartition ? disk.Label : "",
				disk.DiskName, singlePartition ? disk.FileSystem : "", singlePartition ? disk.Health : "",
				disk.DiskHealth, disk.Partitions, eligible, reasons)
			{
				OperationalStatus = singlePartition ? disk.OperationalStatus : "",
				DeviceIdentity = target,
				OriginalPartitions = originals,
				DiskNumber = disk.DiskNumber < 0 ? null : disk.DiskNumber,
				ObservedSerial = disk.DeviceSerial
			};
		}).OrderBy(c => c.Root).ThenBy(c => c.DiskNumber).ToArray();
	}

	/// <summary>
	/// Example on a 1000-byte disk: rows at (100, 400) and (500, 500) pass, while (100, 400) and
	/// (450, 100) fail because 450 is before the previous end at 500. An offset of 0 is also
	/// rejected.
	/// </summary>
	private static bool HasNonOverlappingLayout(UsbObservation[] rows, long diskSize)
	{
		long next = 0;
		foreach (var row in rows.OrderBy(v => v.PartitionOffset))
		{
			// The end is tested as offset > diskSize - size, not offset + size > diskSize. The
			// subtraction cannot overflow because size <= diskSize is checked first.
			if (row.PartitionOffset <= 0 || row.PartitionOffset < next ||
				row.PartitionSize <= 0 || row.PartitionSize > diskSize ||
				row.PartitionOffset > diskSize - row.PartitionSize)
				return false;
			next = row.PartitionOffset + row.PartitionSize;
		}
		return true;
	}

	/// <summary>
	/// Disks that are only erasable are left out; only drives usable as-is are returned.
	/// </summary>
	public async Task<IReadOnlyList<BiosUsbDrive>> ListUsbDrivesAsync(CancellationToken token)
		=> (await ListUsbChoicesAsync(token)).Where(c => c.EligibleDrive != null)
			.Select(c => c.EligibleDrive!).ToArray();

	public Task FormatUsbAsync(BiosUsbFormatTarget target)
		=> BiosWindowsRestart.FormatUsbAsync(target);

	public string VolumeRoot(BiosUsbDrive selected)
	{
		// The volume identifier itself serves as the root path.
		if (!BiosUsbDrive.ValidVolume(selected.VolumeId))
			throw new IOException("The selected USB volume could not be identified.");
		return selected.VolumeId;
	}

	private static async Task<T> Query<T>(string script, CancellationToken token)
	{
		// Uses the Windows PowerShell in the system directory rather than whatever is first on the
		// search path.
		var powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
		// Force UTF-8 output so non-ASCII volume labels survive the process boundary.
		var utf8 = "$ErrorActionPreference='Stop'\n" +
			"[Console]::OutputEncoding=[Text.UTF8Encoding]::new($false)\n" + script;
		// The 30-second limit is linked to the caller's token, so either one cancels the child
		// process run.
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
		deadline.CancelAfter(TimeSpan.FromSeconds(30));
		var result = await ChildProcess.RunAsync(powershell, ["-NoLogo", "-NoProfile", "-NonInteractive",
			"-Command", utf8], token: deadline.Token);
		// Both inventories share this message, so a failure does not show which script failed.
		if (result.ExitCode != 0)
			throw new IOException("Windows could not read the motherboard or USB drive information.");
		// A JSON null result is turned into an exception, so callers never get a null T.
		return System.Text.Json.JsonSerializer.Deserialize<T>(result.Output, StateStore.JsonOptions)
			?? throw new IOException("Windows returned incomplete hardware information.");
	}
}
