/*
 * Finds sync-provider marker entries that lie inside the selected backup sources. Capture gathers
 * candidate Dropbox roots from "path" values in info.json under local and roaming app data, and
 * OneDrive roots from environment variables and per-account registry values. Find then checks each
 * root for its marker, a .dropbox.cache directory or a hidden system file named by
 * OneDriveControlFile, and returns the full marker paths sorted case-insensitively. The listed
 * exceptions are swallowed at each step, so an absent or unreadable provider just yields fewer
 * paths.
 */
using System.Text;
using System.Text.Json;

namespace RENLAVO.Backup.Core;

/// <summary>Provider messages that reveal otherwise unselected local paths.</summary>
internal static class CloudSyncMetadata
{
    internal const string OneDriveControlFile = ".849C9593-D756-4E56-8D6E-42412F2A707B";

    internal static IReadOnlyList<string> Capture(IReadOnlyList<string> sources)
    {
        // With no sources nothing can be included, so the file and registry reads are skipped.
        if (sources.Count == 0)
            return Array.Empty<string>();
        var dropbox = new List<string>();
        var oneDrive = new List<string>();
        foreach (var folder in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData })
        {
            try
            {
                var infoPath = Path.Combine(Environment.GetFolderPath(folder), "Dropbox", "info.json");
                PathSafety.NoReparseAncestors(infoPath);
                // ReadWrite and Delete sharing let the file open while another process holds it
                // open for writing or deletion.
                using var info = new FileStream(
                    infoPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // Files over 64 KiB are skipped unparsed.
                if (info.Length > 64 * 1024)
                    continue;
                // Nesting deeper than 8 raises JsonException, which the catch below absorbs.
                using var document = JsonDocument.Parse(info, new JsonDocumentOptions { MaxDepth = 8 });
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    continue;
                // Only the first 16 top-level properties are read; {"personal":{"path":"D:\\Box"}}
                // adds D:\Box, while non-object values or empty paths add nothing.
                foreach (var property in document.RootElement.EnumerateObject().Take(16))
                {
                    if (property.Value.ValueKind != JsonValueKind.Object)
                        continue;
                    if (property.Value.TryGetProperty("path", out var path)
                        && path.ValueKind == JsonValueKind.String
                        && path.GetString() is { Length: > 0 } value)
                        dropbox.Add(value);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
            {
                // Provider metadata is an optional exclusion signal, not authority.
            }
        }
        // The same folder can appear under several variables; Find removes the duplicates.
        foreach (var name in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (value is { Length: > 0 })
                oneDrive.Add(value);
        }
        try
        {
            // A missing key gives null and an empty loop, so accounts! is reached only when the
            // key exists.
            using var accounts = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts");
            foreach (var account in accounts?.GetSubKeyNames().Take(16) ?? Array.Empty<string>())
            {
                using var key = accounts!.OpenSubKey(account);
                if (key?.GetValue("UserFolder") is string { Length: > 0 } folder)
                    oneDrive.Add(folder);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
        return Find(sources, dropbox, oneDrive);
    }

    internal static IReadOnlyList<string> Find(
        IReadOnlyList<string> sources,
        IEnumerable<string> dropboxRoots,
        IEnumerable<string> oneDriveRoots)
    {
        // The case-insensitive set keeps one entry when the same marker is reached through
        // differently cased roots.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var selected = sources.Select(Path.GetFullPath).ToArray();
        // A path counts only if PathSafety.Contains holds for some source with the path second and
        // for no source with the path first.
        bool Included(string path) =>
            selected.Any(source => PathSafety.Contains(source, path))
                && !selected.Any(source => PathSafety.Contains(path, source));
        void Inspect(string root, bool dropbox)
        {
            try
            {
                // Relative roots and roots starting with \\ are ignored.
                if (!Path.IsPathFullyQualified(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
                    return;
                var file = Path.Combine(Path.GetFullPath(root), dropbox ? ".dropbox.cache" : OneDriveControlFile);
                if (!Included(file))
                    return;
                // A missing marker raises an IOException here and the root is skipped.
                var attributes = File.GetAttributes(file);
                if (attributes.HasFlag(FileAttributes.ReparsePoint))
                    return;
                // Dropbox needs a directory; OneDrive needs Hidden and System without Directory
                // and at most 16 KiB, so Hidden|System|Archive passes.
                var expected = dropbox
                    ? attributes.HasFlag(FileAttributes.Directory)
                    : (attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Directory)) == (FileAttributes.Hidden | FileAttributes.System)
                      && new FileInfo(file).Length <= 16 * 1024;
                if (expected)
                    result.Add(file);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
            {
            }
        }
        // Each provider's roots are de-duplicated case-insensitively, then capped at 32.
        foreach (var root in dropboxRoots.Distinct(StringComparer.OrdinalIgnoreCase).Take(32))
            Inspect(root, true);
        foreach (var root in oneDriveRoots.Distinct(StringComparer.OrdinalIgnoreCase).Take(32))
            Inspect(root, false);
        // Sorting gives the same order whatever order the roots arrived in.
        return result.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
