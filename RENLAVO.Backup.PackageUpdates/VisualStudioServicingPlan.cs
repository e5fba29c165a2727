/*
 * Two immutable records carry data for servicing an installation: a plan's channel, version,
 * workload and component IDs and file hashes, and a verification's boolean outcomes with installed
 * version and evidence text.
 */
using System;

namespace RENLAVO.Backup.PackageUpdates;

/// <summary>
/// Values are set only through initializers or with-expressions; record equality checks each
/// property, but the two arrays compare by reference, not by contents.
/// </summary>
internal sealed record class VisualStudioServicingPlan
{
    public string Format { get; init; } = "dd-backup-vs2019-servicing-1";
    public string InstanceId { get; init; } = "";
    public string InstallationPath { get; init; } = "";
    public string ProductId { get; init; } = "";
    public string ChannelId { get; init; } = "";
    public string ChannelUri { get; init; } = "";
    public string InstalledChannelId { get; init; } = "";
    public string InstalledChannelUri { get; init; } = "";
    public string InstalledVersion { get; init; } = "";
    public string TargetVersion { get; init; } = "";
    public string VersionPolicy { get; init; } = "";
    public string ChannelVersion { get; init; } = "";
    public string[] WorkloadIds { get; init; } = [];
    public string[] ComponentIds { get; init; } = [];
    public string SetupSha256 { get; init; } = "";
    public string VsWhereSha256 { get; init; } = "";
    /// <summary>
    /// This default is evaluated when the record is constructed, so a plan built without this value
    /// stamps its own creation time.
    /// </summary>
    public DateTimeOffset PreparedUtc { get; init; } = DateTimeOffset.UtcNow;
}

internal sealed record class VisualStudioServicingVerification
{
    /// <summary>
    /// Every flag defaults to false until an initializer sets it.
    /// </summary>
    public bool InventoryComplete { get; init; }
    public bool ProductPresent { get; init; }
    public bool TargetSatisfied { get; init; }
    public bool OperationActive { get; init; }
    public bool RestartRequired { get; init; }
    public bool ConfigurationPreserved { get; init; }
    public string InstalledVersion { get; init; } = "";
    public string Evidence { get; init; } = "";
}
