/*
 * Snapshot of machine cores, free memory, idle, battery and link speed.
 */
using System.Buffers;
using System.Text.Json.Serialization;

namespace RENLAVO.Backup.Core;

public sealed record SystemResources(int Cores, long AvailableMemoryBytes, bool Idle, bool OnBattery, long LinkBitsPerSecond);
