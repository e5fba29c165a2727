/*
 * Turns snapshot tree blobs, fetched through the injected reader, into flat maps from path to
 * stored file. ReadAsync walks a snapshot's root tree depth first and calls ReadTree for each
 * directory. ReadTree returns a cached node list or fetches the blob and parses it through
 * SeedTree. Finished maps are cached by root tree id, so snapshots that share a tree share one
 * map. SeedTree can also preload trees, but a second seed with different nodes for the same id is
 * rejected. The static LiteralPath and LiteralPattern check absolute paths and escape them as
 * literal patterns, and any malformed input raises InvalidDataException with one fixed message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RENLAVO.Backup.Core;

/// <summary>Bounded immutable snapshot file catalog. The reader callback must return verified blob text.</summary>
public sealed partial class FileVersionCatalog(Func<string, CancellationToken, Task<string>> readBlob)
{
    private const string InvalidMetadata = "Backup file metadata is invalid. Version cleanup was stopped.";
    /// <summary>
    /// trees caches parsed node lists by tree id, and roots caches finished file maps by root tree
    /// id. Both compare keys ordinally and are plain dictionaries with no locking.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<RestoreCatalogNode>> trees = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IReadOnlyDictionary<string, StoredFile>> roots = new(StringComparer.Ordinal);

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the form Fingerprint produces. Uppercase
    /// letters are rejected, and \A and \z also reject a trailing newline.
    /// </summary>
    private static bool IsId(string? value) => value is not null && Regex.IsMatch(value, @"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant);
    private static InvalidDataException Invalid() => new(InvalidMetadata);

    /// <summary>Builds the immutable file map for one snapshot.</summary>
    public async Task<SnapshotFiles> ReadAsync(Snapshot snapshot, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!IsId(snapshot.Id) || !IsId(snapshot.TreeId))
        {
            throw Invalid();
        }

        // A cache hit wraps the same read-only map in a new SnapshotFiles for this snapshot.
        if (roots.TryGetValue(snapshot.TreeId, out IReadOnlyDictionary<string, StoredFile>? cached))
        {
            return new SnapshotFiles(snapshot, cached);
        }

        var files = new Dictionary<string, StoredFile>(StringComparer.Ordinal);
        // ancestors holds only the trees on the current descent path, and the finally block
        // removes each one again. A subtree may therefore appear under two siblings, but a tree
        // that contains itself fails.
        var ancestors = new HashSet<string>(StringComparer.Ordinal);
        async Task Walk(string tree, string parent, int depth)
        {
            token.ThrowIfCancellationRequested();
            // Nesting deeper than 1024 levels, or reaching a tree already on the path, is treated
            // as corrupt metadata.
            if (depth > 1024 || !ancestors.Add(tree))
            {
                throw Invalid();
            }

            try
            {
                foreach (RestoreCatalogNode node in await ReadTree(tree, token))
                {
                    token.ThrowIfCancellationRequested();
                    // The root call passes an empty parent, so paths start with a slash. For
                    // example, root entry "etc" then child "hosts" gives "/etc/hosts".
                    string path = parent + "/" + node.Name;
                    if (node.Type == "dir")
                    {
                        // An empty directory is recorded as its own "dir" entry with size 0 so it
                        // is not lost, while a non-empty one contributes only its contents. This
                        // read also caches the subtree, so the ReadTree call inside Walk hits the
                        // cache.
                        if ((await ReadTree(node.Subtree!, token)).Count == 0)
                        {
                            // TryAdd fails on a repeated path, for example two entries with the
                            // same name in one tree, and that is treated as invalid.
                            if (!files.TryAdd(path, new StoredFile(path, node.Fingerprint, 0, "dir"))) { throw Invalid(); }
                        }
                        else { await Walk(node.Subtree!, path, depth + 1); }
                    }
                    else if (!files.TryAdd(path, new StoredFile(path, node.Fingerprint, node.Size, node.Type))) { throw Invalid(); }
                }
            }
            finally { ancestors.Remove(tree); }
        }
        await Walk(snapshot.TreeId, "", 0);
        var readOnly = new ReadOnlyDictionary<string, StoredFile>(files);
        roots.Add(snapshot.TreeId, readOnly);
        return new SnapshotFiles(snapshot, readOnly);
    }

    private async Task<IReadOnlyList<RestoreCatalogNode>> ReadTree(string id, CancellationToken token)
    {
        if (!IsId(id)) { throw Invalid(); }
        if (trees.TryGetValue(id, out IReadOnlyList<RestoreCatalogNode>? cached)) { return cached; }
        // The blob goes through SeedTree so the id and JSON checks apply, after which trees[id] is
        // present.
        string raw = await readBlob(id, token);
        SeedTree(id, raw, token);
        return trees[id];
    }
    /// <summary>Seeds an already verified tree text without accepting an alternate value for the same identity.</summary>
    public void SeedTree(string id, string raw, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (!IsId(id)) { throw Invalid(); }
        try
        {
            using var document = JsonDocument.Parse(raw);
            SeedParsed(id, ParseDocument(document.RootElement, token));
        }
        catch (JsonException) { throw Invalid(); }
    }

    /// <summary>Seeds UTF-8 bytes without constructing a large immutable string first.</summary>
    public void SeedTree(string id, ReadOnlyMemory<byte> raw, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (!IsId(id)) { throw Invalid(); }
        SeedParsed(id, ParseTree(raw, token));
    }

    internal static IReadOnlyList<RestoreCatalogNode> ParseTree(ReadOnlyMemory<byte> raw, CancellationToken token)
    {
        try
        {
            // The strict decoder throws DecoderFallbackException on malformed UTF-8 before
            // parsing, and the catch maps it to the invalid-metadata error.
            StrictUtf8.GetCharCount(raw.Span);
            using var document = JsonDocument.Parse(raw);
            return ParseDocument(document.RootElement, token);
        }
        catch (Exception ex) when (ex is JsonException or DecoderFallbackException) { throw Invalid(); }
    }

    private void SeedParsed(string id, IReadOnlyList<RestoreCatalogNode> nodes)
    {
        // Seeding an id again keeps the first list. A list that is not SequenceEqual to it throws,
        // so one id cannot take two different contents.
        if (trees.TryGetValue(id, out IReadOnlyList<RestoreCatalogNode>? existing) && !existing.SequenceEqual(nodes))
        { throw Invalid(); }
        if (!trees.ContainsKey(id)) { trees.Add(id, nodes); }
    }

    private static string Text(JsonElement item, string property)
    {
        if (!item.TryGetProperty(property, out JsonElement value) || value.ValueKind != JsonValueKind.String) { throw Invalid(); }
        return value.GetString()!;
    }

    // One restic tree blob: {"nodes":[{"name","type","size","content"|"subtree"|"linktarget"}]}.
    private static IReadOnlyList<RestoreCatalogNode> ParseDocument(JsonElement root, CancellationToken token)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("nodes", out JsonElement nodes)) { throw Invalid(); }
        // A null nodes value is read as an empty tree.
        if (nodes.ValueKind == JsonValueKind.Null) { return []; }
        if (nodes.ValueKind != JsonValueKind.Array) { throw Invalid(); }
        var result = new List<RestoreCatalogNode>();
        foreach (JsonElement item in nodes.EnumerateArray())
        {
            token.ThrowIfCancellationRequested();
            if (item.ValueKind != JsonValueKind.Object) { throw Invalid(); }
            string name = Text(item, "name"), type = Text(item, "type");
            if (name is "" or "." or ".." || name.Contains('/')) { throw Invalid(); }
            // A missing size counts as 0. A present size must be a non-negative integer that fits
            // in a long.
            long size = 0;
            if (item.TryGetProperty("size", out JsonElement sizeValue) &&
                (sizeValue.ValueKind != JsonValueKind.Number || !sizeValue.TryGetInt64(out size) || size < 0)) { throw Invalid(); }
            string? subtree = type == "dir" ? Text(item, "subtree") : null;
            if (subtree is not null && !IsId(subtree)) { throw Invalid(); }
            // The identity is the subtree id for directories, otherwise the content ids joined by
            // commas, otherwise the link target, otherwise an empty string. Fingerprint then
            // hashes type, size and identity joined by newlines, for example "file\n12\nab,cd".
            string identity = subtree
                ?? (item.TryGetProperty("content", out JsonElement content) && content.ValueKind == JsonValueKind.Array
                    ? string.Join(",", content.EnumerateArray().Select(id => id.ValueKind == JsonValueKind.String ? id.GetString() : throw Invalid()))
                    : item.TryGetProperty("linktarget", out JsonElement link) && link.ValueKind == JsonValueKind.String ? link.GetString()! : "");
            // Only "file" nodes keep their size, yet the fingerprint above still includes the
            // parsed size for every type.
            result.Add(new RestoreCatalogNode(name, type, type == "file" ? size : 0,
                Fingerprint(type + "\n" + size + "\n" + identity), subtree));
        }
        return result.AsReadOnly();
    }

    /// <summary>
    /// Lowercase hex SHA-256, 64 characters, so fingerprints have the same shape IsId accepts.
    /// </summary>
    private static string Fingerprint(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>Converts one absolute UTF-8 path to a GNU tar literal memberspec.</summary>
    public static string LiteralPattern(string path, bool forPatternFile = false)
    {
        LiteralPath(path);
        // Wildcard characters are bracketed so they match literally, for example "/a*b" becomes
        // "/a[*]b". Backslashes need no escaping because LiteralPath rejects them.
        string pattern = string.Concat(path.Select(c => c switch { '*' => "[*]", '?' => "[?]", '[' => "[[]", _ => c.ToString() }));
        if (forPatternFile)
        {
            // For a pattern file, a trailing whitespace character is bracketed so it is kept, for
            // example "/x " becomes "/x[ ]", and "$" is doubled.
            if (char.IsWhiteSpace(path[^1])) { pattern = pattern[..^1] + "[" + path[^1] + "]"; }
            pattern = pattern.Replace("$", "$$", StringComparison.Ordinal);
        }
        // Escaping can make the pattern longer than the path, so the 60000-byte limit is checked
        // again on the result.
        if (Encoding.UTF8.GetByteCount(pattern) > 60000) { throw Invalid(); }
        return pattern;
    }

    /// <summary>Validates a literal absolute user path for file metadata.</summary>
    public static string LiteralPath(string path)
    {
        // The path must start with a slash and have at least two characters, with no backslash or
        // control characters. [1..] skips the empty piece before the leading slash, so "//", "/a/"
        // and "/a/../b" are all rejected.
        if (path.Length < 2 || path[0] != '/' || path.Contains('\\') || path.Any(char.IsControl) ||
            path.Split('/')[1..].Any(p => p is "" or "." or "..")) { throw Invalid(); }
        // The strict encoder throws on unpaired surrogates, and that error is mapped to the same
        // invalid-metadata exception.
        try { if (StrictUtf8.GetByteCount(path) > 60000) { throw Invalid(); } }
        catch (EncoderFallbackException) { throw Invalid(); }
        return path;
    }
    /// <summary>
    /// No byte-order mark, and invalid input throws instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
}
