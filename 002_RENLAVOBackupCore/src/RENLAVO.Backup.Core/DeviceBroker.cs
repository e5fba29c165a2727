namespace RENLAVO.Backup.DeviceMaintenance;

public enum DeviceBrokerKind { WindowsDevice, Package }
public enum DeviceBrokerOperation { Prepare, Commit, Status, CancelPreparation, Probe }
