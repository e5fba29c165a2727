/*
 * Records for an installed-application list: each entry's family, name, publisher and version,
 * plus whether the inventory finished.
 */
using System.Collections.Generic;

namespace RENLAVO.Backup.Core;

public sealed record MaintenanceInstalledApplication(string Family, string Name, string Publisher, string Version);
public sealed record MaintenanceApplicationInventoryReport(List<MaintenanceInstalledApplication> Applications, bool Completed);
