namespace RENLAVO.Backup.Core;

/// <summary>
/// Vendor-owned recovery workflow selected from a proven Windows blocker.
/// The identity, URI, and instructions belong together so callers cannot pair
/// a scary reason with an unrelated device page or recovery steps.
/// </summary>
/// <param name="Reason">The proven Windows blocker category.</param>
/// <param name="Label">Vendor name and device purpose.</param>
/// <param name="Uri">Fixed vendor support or recovery page.</param>
/// <param name="Steps">Plain, single-device instructions.</param>
internal sealed record MaintenanceDeviceWorkflow(string Reason, string Label, string Uri, string Steps);
