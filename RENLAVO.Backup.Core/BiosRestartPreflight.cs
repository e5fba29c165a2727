/*
 * Preflight result pairing AC power readiness with the system drive's protection state.
 */
namespace RENLAVO.Backup.Core;

public sealed record BiosRestartPreflight(bool PowerReady, BiosProtectionState Encryption);
