/*
 * Keeps a case-insensitive map from normalized folder paths to include or exclude flags, and
 * converts it to and from an ordered list of glob patterns. Set edits the map so a folder's rule
 * replaces its descendants' rules and is stored only when it differs from the inherited state.
 * Load rebuilds the map from source roots plus stored patterns, and accepts a leading run of
 * literal patterns only when regenerating them reproduces the same strings. RemapTreePatterns
 * moves rules to new root paths, and BackupPathFilter evaluates the same patterns against single
 * paths in process.
 */
using System.Text;

namespace RENLAVO.Backup.Core;

/// <summary>Structured tree-scope rules compiled to restic filter arguments.</summary>
public sealed class FolderSelection
{
    /// <summary>
    /// Keys are normalized full paths; true means included, false excluded.
    /// </summary>
    readonly Dictionary<string, bool> rules = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Thrown by RemapTreePatterns when one path translates to several new locations and no review
    /// list was passed.
    /// </summary>
    internal const string AmbiguousRuleMessage = "Two source volumes previously shared a folder path. Review the affected selections in job settings before backing up.";

    public IReadOnlyList<string> IncludedPaths => Paths(true);
    public IReadOnlyList<string> ExcludedPaths => Paths(false);
    /// <summary>
    /// An included key counts as a root only when no other key contains it; with C:\A included,
    /// C:\A\B excluded and C:\A\B\C included, the only root is C:\A.
    /// </summary>
    public IReadOnlyList<string> Roots => IncludedPaths.Where(p =>
        !rules.Keys.Any(a => !a.Equals(p, StringComparison.OrdinalIgnoreCase) && PathSafety.Contains(a, p))).ToArray();

    /// <summary>
    /// Sorting makes the output independent of dictionary enumeration order.
    /// </summary>
    string[] Paths(bool include) => rules.Where(r => r.Value == include)
        .Select(r => r.Key).Order(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Trimming the trailing separator lets "C:\A\" and "C:\A" share one key.
    /// </summary>
    static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// The longest covering key is the nearest rule at or above the path, and no covering rule
    /// means not included; with C:\A included and C:\A\B excluded, State(C:\A) gives (true, true)
    /// and State(C:\A\B\x) gives (false, false).
    /// </summary>
    public (bool Included, bool Mixed) State(string path)
    {
        path = Normalize(path);
        var covering = rules.Where(r => PathSafety.Contains(r.Key, path))
            .OrderByDescending(r => r.Key.Length);
        var effective = covering.FirstOrDefault();
        bool included = effective.Key is not null && effective.Value;

        bool mixed = rules.Any(r => PathSafety.Contains(path, r.Key) && r.Value != included);
        return (included, mixed);
    }

    /// <summary>
    /// Returns true only when the sorted rule set differs from the snapshot; with C:\A already
    /// included, Set(C:\A\B, true) adds nothing and returns false.
    /// </summary>
    public bool Set(string path, bool included)
    {
        path = Normalize(path);
        var previous = rules.OrderBy(r => r.Key, StringComparer.OrdinalIgnoreCase).ToArray();
        // Clearing the subtree first makes the new rule govern everything below it.
        foreach (var descendant in rules.Keys.Where(p => PathSafety.Contains(path, p)).ToArray())
            rules.Remove(descendant);
        bool before = State(path).Included;
        // Adding only a differing value keeps the map minimal, so no rule ever repeats what its
        // ancestor already gives.
        if (included != before) rules.Add(path, included);
        return !previous.SequenceEqual(rules.OrderBy(r => r.Key, StringComparer.OrdinalIgnoreCase));
    }

    public string[] Load(IEnumerable<string> sources, IReadOnlyList<string> patterns)
    {
        // Sources are added before parsing, so tree patterns are accepted only when they lie under
        // a source root.
        rules.Clear();
        foreach (var root in sources) Set(root, true);
        int prefix = LoadTreePrefix(patterns);
        var others = patterns.Skip(prefix).ToList();
        // Any negation in the remaining patterns disables the conversion below, and plain paths
        // then stay as ordinary patterns.
        if (!others.Any(p => p.StartsWith('!')))
        {
            // Iterates a copy because matching entries are removed from others.
            foreach (var legacy in others.ToArray())
                if (IsLegacyTreePath(legacy))
                {
                    Set(legacy, false);
                    others.Remove(legacy);
                }
        }
        // Only the patterns not absorbed into the map are returned.
        return others.ToArray();
    }

    /// <summary>
    /// Counts only a glob-free, fully qualified path under a current root.
    /// </summary>
    bool IsLegacyTreePath(string pattern) =>
        pattern.IndexOfAny(['*', '?', '[']) < 0 && Path.IsPathFullyQualified(pattern) &&
        Roots.Any(root => PathSafety.Contains(root, pattern));

    int LoadTreePrefix(IReadOnlyList<string> patterns)
    {
        // Parsing into a copy leaves this instance unchanged when the prefix is rejected.
        var parsed = new FolderSelection();
        foreach (var rule in rules) parsed.rules.Add(rule.Key, rule.Value);
        int count = 0;
        foreach (var pattern in patterns)
        {
            if (!TryReadLiteralPattern(pattern, out var path, out var included, out var contents) ||
                included && contents) break;
            if (!Roots.Any(root => PathSafety.Contains(root, path))) break;
            parsed.Set(path, included);
            count++;
        }

        // The prefix is kept only if the parsed rules regenerate exactly those patterns in the
        // same order; otherwise count becomes 0 and every pattern is treated as an ordinary one.
        if (parsed.BackupExclusions().SequenceEqual(patterns.Take(count)))
        {
            rules.Clear();
            foreach (var rule in parsed.rules) rules.Add(rule.Key, rule.Value);
        }
        else count = 0;
        return count;
    }

    public string[] BackupExclusions()
    {
        var children = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in rules.Keys)
        {
            var parent = Path.GetDirectoryName(path);
            while (parent is not null && !rules.ContainsKey(parent))
                parent = Path.GetDirectoryName(parent);
            // Keys without an ancestor key are roots and start the walk instead.
            if (parent is null) continue;
            if (!children.TryGetValue(parent, out var list)) children[parent] = list = [];
            list.Add(path);
        }

        var result = new List<string>();

        IEnumerable<string> Children(string path) => children.TryGetValue(path, out var c)
            ? c.Order(StringComparer.OrdinalIgnoreCase) : [];

        void Included(string path)
        {
            foreach (var child in Children(path)) Excluded(child);
        }

        void Excluded(string path)
        {
            var keep = Children(path).ToArray();
            result.Add(LiteralPattern(path) + (keep.Length != 0 ? "/*" : ""));
            // Shared across siblings, so a common intermediate folder is reopened only once.
            var opened = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in keep)
            {
                var ancestors = new Stack<string>();
                // The stack is filled bottom-up and read top-down, so outer folders are reopened
                // before inner ones.
                for (var ancestor = Path.GetDirectoryName(item); ancestor is not null &&
                    !ancestor.Equals(path, StringComparison.OrdinalIgnoreCase);
                    ancestor = Path.GetDirectoryName(ancestor))
                    ancestors.Push(ancestor);
                foreach (var ancestor in ancestors)
                    if (opened.Add(ancestor))
                    {
                        result.Add("!" + LiteralPattern(ancestor));
                        result.Add(LiteralPattern(ancestor) + "/*");
                    }
                result.Add("!" + LiteralPattern(item));
                Included(item);
            }
        }

        foreach (var root in Roots) Included(root);
        return result.ToArray();
    }

    public static string LiteralPattern(string path)
    {
        var sb = new StringBuilder("**/");
        foreach (var ch in Normalize(path).Replace('\\', '/'))
        {
            char lower = char.ToLowerInvariant(ch);
            char upper = char.ToUpperInvariant(ch);
            if (lower != upper) sb.Append('[').Append(lower).Append(upper).Append(']');
            else sb.Append(ch is '*' ? "[*]" : ch is '?' ? "[?]" : ch is '[' ? "[[]" : ch.ToString());
        }
        return sb.ToString();
    }

    public static bool TryReadLiteralPattern(string pattern, out string path, out bool included, out bool contents)
    {
        included = pattern.StartsWith('!');
        contents = pattern.EndsWith("/*", StringComparison.Ordinal);
        var body = pattern[(included ? 1 : 0)..(contents ? ^2 : ^0)];
        var sb = new StringBuilder();
        for (var i = body.StartsWith("**/", StringComparison.Ordinal) ? 3 : 0; i < body.Length; i++)
        {
            if (body[i] == '[' && i + 2 < body.Length && body[i + 2] == ']')
            {
                sb.Append(body[i + 1]);
                i += 2;
            }
            else if (body[i] == '[' && i + 3 < body.Length && body[i + 3] == ']' &&
                     char.ToUpperInvariant(body[i + 1]) == body[i + 2])
            {
                sb.Append(body[i + 1]);
                i += 3;
            }
            else
                sb.Append(body[i]);
        }
        path = sb.ToString().Replace('/', Path.DirectorySeparatorChar);
        // ArgumentException from path normalization of invalid characters counts as a non-literal
        // pattern.
        try { return Path.IsPathFullyQualified(path) && LiteralPattern(path) == body; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Rebases a path from one root onto another, so C:\Old\x with from C:\Old and to D:\New gives
    /// D:\New\x.
    /// </summary>
    static string Translate(string from, string to, string path) =>
        string.Equals(from, to, StringComparison.OrdinalIgnoreCase)
            ? path : Normalize(Path.Combine(to, Path.GetRelativePath(from, path)));

    /// <summary>
    /// With (C:\A → D:\A) and (C:\A\B → E:\B), translating C:\A\B through the first pair gives
    /// D:\A\B rather than E:\B, which counts as a conflict.
    /// </summary>
    internal static bool HasConflictingRoots((string Old, string New)[] roots) =>
        roots.Any(root => roots.Any(parent => PathSafety.Contains(parent.Old, root.Old) &&
            !string.Equals(Normalize(Translate(parent.Old, parent.New, root.Old)),
                           Normalize(root.New), StringComparison.OrdinalIgnoreCase)));

    internal static List<string> RemapTreePatterns(List<string> patterns,
        (string Old, string New)[] roots, List<string>? review = null)
    {
        // Returns the same list instance when nothing moves.
        if (patterns.Count == 0 || roots.All(pair =>
            string.Equals(pair.Old, pair.New, StringComparison.OrdinalIgnoreCase)))
            return patterns;

        var before = new FolderSelection();
        var after = new FolderSelection();
        foreach (var root in roots)
        {
            before.Set(root.Old, true);
            after.Set(root.New, true);
        }
        var baseRoots = before.Roots.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A path under no old root is kept as is and one distinct translation is used; several
        // translations are either recorded for review, which drops the rule, or thrown.
        string? Map(string path, bool include)
        {
            var olds = roots.Where(r => PathSafety.Contains(r.Old, path))
                .Select(r => Translate(r.Old, r.New, path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (olds.Length <= 1) return olds.FirstOrDefault() ?? path;
            if (review is null)
                throw new IOException(AmbiguousRuleMessage);
            review.Add((include ? "!" : "") + path + " → " + string.Join(" / ", olds));
            return null;
        }

        int prefix = before.LoadTreePrefix(patterns);
        var explicitRules = before.rules
            .Where(r => !baseRoots.Contains(r.Key))
            .OrderBy(r => r.Key.Length);
        foreach (var rule in explicitRules)
        {
            string? path = Map(rule.Key, rule.Value);
            if (path is not null) after.Set(path, rule.Value);
        }

        var result = after.BackupExclusions().ToList();
        bool legacy = !patterns.Skip(prefix).Any(p => p.StartsWith('!'));
        foreach (var pattern in patterns.Skip(prefix))
        {
            if (legacy && before.IsLegacyTreePath(pattern))
            {
                before.Set(pattern, false);
                string? rewritten = Map(pattern, false);
                if (rewritten is not null)
                    result.Add(rewritten == pattern ? pattern
                        : pattern.Contains('/') && !pattern.Contains('\\') ? rewritten.Replace('\\', '/')
                        : rewritten);
            }
            else result.Add(pattern);
        }
        return result;
    }

    /// <summary>
    /// Indexes literal patterns by path and pattern position, and ignores any other pattern; the
    /// returned predicate lets the highest-positioned rule on the path or its ancestors win, and a
    /// path defaults to included.
    /// </summary>
    public static Func<string, bool> BackupPathFilter(IReadOnlyList<string> patterns)
    {
        var rules = new Dictionary<string, List<(int Order, bool Included, bool Contents)>>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < patterns.Count; i++)
        {
            var pattern = patterns[i];
            bool literal = TryReadLiteralPattern(pattern, out var path, out var included, out var contents);
            // A plain absolute path without glob characters counts as an exclusion of that folder.
            if (!literal && !included && !contents && pattern.IndexOfAny(['*', '?', '[']) < 0 &&
                Path.IsPathFullyQualified(pattern))
            {
                path = Normalize(pattern);
                literal = true;
            }
            if (!literal) continue;
            path = Normalize(path);
            if (!rules.TryGetValue(path, out var list)) rules[path] = list = [];
            list.Add((i, included, contents));
        }
        bool temporary = TemporaryFileFilter.IsEnabled(patterns);

        return path =>
        {
            path = Normalize(path);
            int order = -1;
            bool result = true;
            bool exactContents = true;
            for (string? current = path; current is not null; current = Path.GetDirectoryName(current))
            {
                if (rules.TryGetValue(current, out var matches))
                    foreach (var rule in matches)
                        if (rule.Order > order && (!rule.Contents || !exactContents))
                        {
                            order = rule.Order;
                            result = rule.Included;
                        }
                exactContents = false;
            }

            string name = Path.GetFileName(path);
            return result && (!temporary || (
                !name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) &&
                !name.EndsWith(".temp", StringComparison.OrdinalIgnoreCase) &&
                !name.StartsWith("~$", StringComparison.Ordinal)));
        };
    }
}
