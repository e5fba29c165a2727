/*
 * Recognises rclone statistics lines in a child process's output and re-emits each one as a small
 * JSON progress message through a callback. Consume accepts a line only if it has the "rclone: "
 * prefix, fits the size limit and parses to an error-level object. That object's stats must hold
 * non-negative bytes, speed, elapsedTime, errors and transfers. Accepted frames pass a
 * token-bucket rate check before they are forwarded. Reset emits a zero reading flagged as a
 * reset.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace RENLAVO.Backup.Core;

// Converts rclone's JSON transfer stats frames into a RENLAVO-private progress
// envelope.
internal sealed class RcloneTransferMeter
{
    private const string Prefix = "rclone: ";
    private const int MaximumFrameCharacters = 16 * 1024;
    private const int BurstFrames = 64;
    private Action<string> progress;
    private double frameBudget = BurstFrames;
    private long budgetUpdated = Stopwatch.GetTimestamp();

    public RcloneTransferMeter(Action<string> progress) => this.progress = progress;

    public void Reset()
        => progress("{\"message_type\":\"dd_cloud_transfer_status\",\"bytes_transferred\":0,\"elapsed_seconds\":0,\"reset\":true}");

    public bool Consume(string line)
    {
        // Return true only for the stats frame; any other line, JSON or not,
        // is left to the caller.
        if (line.Length > MaximumFrameCharacters || !line.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }
        long bytes;
        double elapsed;
        try
        {
            // Only the text after the prefix is parsed. Malformed JSON or nesting deeper than the
            // limit raises JsonException, and such a line is treated as not being a stats frame.
            using var document = JsonDocument.Parse(line.AsMemory(Prefix.Length),
                new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("level", out var level) || level.ValueKind != JsonValueKind.String || level.GetString() != "error"
                || !root.TryGetProperty("msg", out var msg) || msg.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("time", out var time) || time.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("stats", out var stats) || stats.ValueKind != JsonValueKind.Object
                || !Count(stats, "bytes", out bytes)
                || !FiniteNumber(stats, "speed", out _)
                || !FiniteNumber(stats, "elapsedTime", out elapsed)
                || !Count(stats, "errors", out _) || !Count(stats, "transfers", out _))
            {
                return false;
            }
        }
        catch (JsonException)
        {
            return false;
        }
        var now = Stopwatch.GetTimestamp();
        // The budget refills at four frames per second and is capped at 64. For example, 64 frames
        // arriving at once drain it to about zero, and a 65th frame within the next quarter second
        // finds less than one token, so it throws instead of being dropped.
        frameBudget = Math.Min(BurstFrames,
            frameBudget + Stopwatch.GetElapsedTime(budgetUpdated, now).TotalSeconds * 4);
        budgetUpdated = now;
        if (frameBudget < 1)
        {
            throw new IOException("Cloud transfer statistics exceeded the safe update rate.");
        }
        frameBudget--;
        // bytes is written as an integer and elapsed uses the round-trip format, both
        // culture-invariant, so the envelope contains plain JSON numbers.
        progress("{\"message_type\":\"dd_cloud_transfer_status\",\"bytes_transferred\":" +
            bytes.ToString(CultureInfo.InvariantCulture) + ",\"elapsed_seconds\":" +
            elapsed.ToString("R", CultureInfo.InvariantCulture) + "}");
        return true;
    }

    private static bool FiniteNumber(JsonElement value, string name, out double parsed)
    {
        parsed = 0;
        return value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number &&
            item.TryGetDouble(out parsed) && double.IsFinite(parsed) && parsed >= 0;
    }

    /// <summary>
    /// Accepts only integers that fit in a long and are not negative, so a value of 12.5 or -1
    /// fails.
    /// </summary>
    private static bool Count(JsonElement value, string name, out long count)
    {
        count = 0;
        return value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.Number &&
            item.TryGetInt64(out count) && count >= 0;
    }
}
