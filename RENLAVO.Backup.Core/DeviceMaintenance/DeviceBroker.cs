/*
 * Lists the device broker kinds, including None, and the operations brokers distinguish.
 */
namespace RENLAVO.Backup.DeviceMaintenance;

public enum DeviceBrokerKind { None, WindowsDevice, Package }
public enum DeviceBrokerOperation { Prepare, Commit, Status, CancelPreparation, Probe }
