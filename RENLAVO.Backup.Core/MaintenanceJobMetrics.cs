namespace RENLAVO.Backup.Core;

/// <summary>
/// Descriptive, measured timing metrics for one visible maintenance job.
/// </summary>
public sealed record MaintenanceJobMetrics
{
    public string JobId { get; init; } = "";
    public bool HasRecordedRun { get; init; }
    public bool HasRecordedData { get; init; }
    public bool IsLatestSuccessfulBackup { get; init; }
    /// <summary>
    /// Nullable so a run with no recorded outcome stays distinct from a recorded failure.
    /// </summary>
    public bool? Successful { get; init; }
    public DateTimeOffset? CompletedUtc { get; init; }
    /// <summary>Saved active wall-clock duration; pause periods are excluded.</summary>
    public TimeSpan? Duration { get; init; }
    public long? ProcessedBytes { get; init; }
    public long? ProcessedFiles { get; init; }
    /// <summary>Logical bytes processed per saved active second, not physical disk throughput.</summary>
    public double? ProcessedBytesPerSecond { get; init; }
    public TimeSpan? PreviousDuration { get; init; }
    public double? PreviousProcessedBytesPerSecond { get; init; }
    public MaintenanceMetricTrend Trend { get; init; }
    public double? RateChangePercent { get; init; }
    /// <summary>
    /// The defaults match a job that has no usable completed timing history.
    /// </summary>
    public string Status { get; init; } = "Recorded metrics unavailable";
    public string Detail { get; init; } = "No usable completed timing history is recorded.";
    public string Scope { get; init; } =
        "Saved active timing only. Pauses are excluded; resumed work and all job phases are included. Logical processed rate is not physical drive speed or network throughput.";
}
