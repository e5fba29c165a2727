/*
 * Defines mutable settings records whose property initializers supply the values a new instance
 * starts with. AppSettings nests one ViberSettings, and CloudConnection describes a single
 * connection with its own generated id.
 */
using System.Text.Json.Serialization;

namespace RENLAVO.Backup.Core;

public sealed record CloudConnection
{
    /// <summary>
    /// Each construction creates a new Guid in "N" format, 32 hex digits without hyphens, unless
    /// the setter overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Provider { get; set; } = "";
    public bool Enabled { get; set; }
    public string ProtectedConfigPassword { get; set; } = "";
    public string Status { get; set; } = "Not connected";
}

public sealed record ViberSettings
{
    public const string DefaultWebhook = "https://webhooks.example/backup/viber/webhook";
    public bool UseCustomWebhook { get; set; }
    public int IntervalDays { get; set; } = 1;
    public DateTimeOffset? LastDeliveryAttempt { get; set; }
    public bool Enabled { get; set; }
    public bool DailySummary { get; set; }
    public int SummaryHour { get; set; } = 18;
    public string ProtectedToken { get; set; } = "";
    public string SenderId { get; set; } = "";
    /// <summary>
    /// Starts as DefaultWebhook; UseCustomWebhook is a separate flag, so this text stays the
    /// default until assigned.
    /// </summary>
    public string WebhookUrl { get; set; } = DefaultWebhook;
    public string LastSummaryDate { get; set; } = "";
    public string LastDeliveryStatus { get; set; } = "Not connected";
}

public sealed record AppSettings
{
    public bool AutomaticallyUpdateApplication { get; set; }
    public DateTimeOffset? NextAutomaticApplicationUpdateAttemptUtc { get; set; }
    public bool AutomaticPerformance { get; set; } = true;
    public bool StartBackgroundAtLogin { get; set; } = true;
    public bool OpenDashboardAtLogin { get; set; }
    public bool StartupConfigured { get; set; }
    public string Language { get; set; } = "en";
    /// <summary>
    /// Record equality compares this list by reference, so two AppSettings with equal but distinct
    /// lists are not equal.
    /// </summary>
    public List<string> HiddenCloudProviders { get; set; } = [];
    public int CpuWorkers { get; set; } = 2;
    public int MemoryTargetMiB { get; set; } = 256;
    /// <summary>
    /// 16_384 KiB equals 16 MiB.
    /// </summary>
    public int UploadLimitKiB { get; set; } = 16_384;
    public bool DeferWhileActive { get; set; } = true;
    public int IdleSeconds { get; set; } = 120;
    public bool DeferOnBattery { get; set; } = true;
    public bool Paused { get; set; }
    public int FullCheckDays { get; set; } = 30;
    public int MinimumFreeGiB { get; set; } = 2;
    /// <summary>
    /// A new AppSettings always starts with a non-null ViberSettings, though the setter accepts
    /// null.
    /// </summary>
    public ViberSettings Viber { get; set; } = new();
}
