/*
 * Rebuilds content-addressed trees from JSON lines of base64 chunks. Each tree is received
 * contiguously from offset zero, one tree at a time, and its SHA-256 must equal its id before it
 * is passed to the consumer. A final summary line must give the completed-tree count and exactly
 * the expected roots, after which no further lines are accepted. Complete then confirms that the
 * summary arrived and no tree was left partial.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RENLAVO.Backup.Core;

// Consumes the bounded tree batches emitted by the pinned metadata utility.
// Bytes are never written to disk; each completed batch is hash-verified and
// handed to SeedTree before the reference is released.
public sealed class TreeCatalogStream : IDisposable
{
    /// <summary>
    /// The memory passed to the consumer is a slice of the internal buffer, which is disposed right
    /// after the call, so it is only valid during that call.
    /// </summary>
    private readonly Action<string, ReadOnlyMemory<byte>, CancellationToken> consumeTree;
    private readonly HashSet<string> roots;
    /// <summary>
    /// Holds the ids of verified trees. It blocks resending a tree and supplies the count that the
    /// summary is checked against.
    /// </summary>
    private readonly HashSet<string> completed = new(StringComparer.Ordinal);
    private readonly CancellationToken token;
    public const int MaximumChunkBytes = 1024 * 1024;
    public const int MaximumTreeBytes = 128 * 1024 * 1024;
    private const string InvalidMetadata = "Backup file metadata is invalid. Version cleanup was stopped.";
    /// <summary>
    /// A null buffer means no tree is in progress; currentId, total and received describe the open
    /// tree.
    /// </summary>
    private MemoryStream? buffer;
    private string? currentId;
    private int total, received;
    private bool summarized;

    public TreeCatalogStream(FileVersionCatalog catalog, IReadOnlyList<string> roots, CancellationToken token)
        : this(catalog.SeedTree, roots, token) { }

    // Internal test seam identical to the production catalog consumer.
    internal TreeCatalogStream(Action<string, ReadOnlyMemory<byte>, CancellationToken> consumeTree,
        IReadOnlyList<string> roots, CancellationToken token)
    {
        this.consumeTree = consumeTree;
        this.token = token;
        this.roots = new(roots, StringComparer.Ordinal);
        // There must be 1 to 128 roots. Duplicates show up as a smaller set, so roots ["a…","a…"]
        // give a set count of 1 against 2.
        if (roots.Count is < 1 or > 128 || this.roots.Count != roots.Count || roots.Any(id => !IsId(id)))
            throw Invalid();
    }

    /// <summary>
    /// Only lowercase hex with exact anchors is accepted, so an uppercase id fails here even though
    /// the hash comparison ignores case.
    /// </summary>
    private static bool IsId(string? id) => id is not null &&
        Regex.IsMatch(id, "\\A[a-f0-9]{64}\\z", RegexOptions.CultureInvariant);
    private static InvalidDataException Invalid() => new(InvalidMetadata);

    private static string Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()! : throw Invalid();
    /// <summary>
    /// A non-number value makes TryGetInt32 throw InvalidOperationException, which ReadLine
    /// converts to the uniform error.
    /// </summary>
    private static int Number(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.TryGetInt32(out var number) ? number : throw Invalid();

    // Receives one verbatim line; nothing is passed through a shell.
    public void ReadLine(string line)
    {
        token.ThrowIfCancellationRequested();
        if (summarized) throw Invalid();
        try
        {
            using var document = JsonDocument.Parse(line);
            var item = document.RootElement;
            if (item.ValueKind is not JsonValueKind.Object) throw Invalid();
            switch (Text(item, "message_type"))
            {
                case "dd_tree_chunk": ReadChunk(item); break;
                case "dd_tree_summary":
                    // A summary is rejected while a tree is only partly received.
                    if (buffer != null || Number(item, "trees") != completed.Count ||
                        !item.TryGetProperty("roots", out var summarizedRoots) ||
                        summarizedRoots.ValueKind != JsonValueKind.Array) throw Invalid();
                    var announced = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var value in summarizedRoots.EnumerateArray())
                    {
                        var id = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                        if (!IsId(id) || !announced.Add(id!)) throw Invalid();
                    }
                    // The completed set may include non-root trees. With roots {A}, completed
                    // {A,B} and "trees": 2, the summary passes.
                    if (!roots.SetEquals(announced) || !roots.IsSubsetOf(completed)) throw Invalid();
                    summarized = true;
                    break;
                default: throw Invalid();
            }
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException
            or OverflowException or DecoderFallbackException) { throw Invalid(); }
    }

    private void ReadChunk(JsonElement item)
    {
        var id = Text(item, "id");
        var offset = Number(item, "offset");
        var expected = Number(item, "total");
        if (!IsId(id) || expected is < 1 or > MaximumTreeBytes || offset < 0) throw Invalid();
        var base64 = Text(item, "data");
        // The length is checked before decoding: (1,048,576 + 2) / 3 * 4 = 1,398,104 characters,
        // the base64 size of one full chunk.
        if (base64.Length > (MaximumChunkBytes + 2) / 3 * 4) throw Invalid();
        var data = Convert.FromBase64String(base64);
        var length = data.Length;
        // Rejecting empty chunks ensures that every accepted chunk advances the received count.
        if (length is < 1 or > MaximumChunkBytes) throw Invalid();
        if (buffer == null)
        {
            // A new tree must start at offset 0 and cannot repeat a tree that has already been
            // completed.
            if (offset != 0 || completed.Contains(id)) throw Invalid();
            currentId = id; total = expected; received = 0;
            buffer = new MemoryStream(Math.Min(expected, MaximumChunkBytes));
        }
        // Chunks must arrive in order without gaps. For total 3,000,000, after a 1,048,576-byte
        // chunk the next offset must be 1,048,576, and a final chunk cannot overshoot.
        if (id != currentId || expected != total || offset != received || data.Length > total - received)
            throw Invalid();
        buffer.Write(data);
        received += data.Length;
        if (received != total) return;
        token.ThrowIfCancellationRequested();
        // GetBuffer can be larger than the data written, so only the first received bytes are
        // hashed.
        if (!Convert.ToHexString(SHA256.HashData(buffer.GetBuffer().AsSpan(0, received))).Equals(id, StringComparison.OrdinalIgnoreCase)) throw Invalid();
        consumeTree(id, buffer.GetBuffer().AsMemory(0, received), token);
        // The id is recorded only after the consumer returns. If the consumer throws, the buffer
        // stays open and Complete fails.
        completed.Add(id); buffer.Dispose(); buffer = null; currentId = null;
    }

    public void Complete()
    {
        token.ThrowIfCancellationRequested();
        if (!summarized || buffer != null) throw Invalid();
    }
    public void Dispose() { buffer?.Dispose(); buffer = null; }
}
