// Stand-in for the maker's patched restic. It answers what Debian's restic 0.14 lacks — cat dd-tree-stream,
// rewrite --dd-include-paths-file, dd_check_status lines, and restore's snap:subfolder, --overwrite, --sparse and
// --include-file — by running the real restic found on PATH; every other command goes to it unchanged.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var real = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
    .Select(folder => Path.Combine(folder, "restic")).FirstOrDefault(path => File.Exists(path) &&
        Path.GetFullPath(path) != Environment.ProcessPath) ?? throw new FileNotFoundException("restic is not installed.");
string[] valued = ["-r", "--repo", "--cache-dir", "-o", "--option", "--limit-upload", "--limit-download", "-p", "--password-file",
    "--password-command", "--repository-file", "--compression", "--pack-size", "--key-hint", "--cacert", "--tls-client-cert"];
var start = 0;
while (start < args.Length && args[start].StartsWith('-')) start += valued.Contains(args[start]) ? 2 : 1;
string[] global = args[..Math.Min(start, args.Length)], command = args[Math.Min(start, args.Length)..];
var output = Console.OpenStandardOutput();
return command switch
{
    ["cat", "dd-tree-stream", var roots] => TreeStream(roots.Split(',')),
    ["check", ..] => Check(),
    ["rewrite", "--dd-include-paths-file", var file, var snapshot] => Rewrite(File.ReadAllLines(file), snapshot),
    ["restore", ..] when command.Any(a => a is "--sparse" or "--overwrite" or "--include-file" || a.Contains(':')) => Restore(),
    _ => Run(args).Code
};

(int Code, byte[] Output) Run(IEnumerable<string> arguments, bool capture = false, string? folder = null, Action<string>? line = null)
{
    var info = new ProcessStartInfo(real) { UseShellExecute = false, RedirectStandardOutput = capture || line is not null, RedirectStandardError = capture };
    foreach (var argument in arguments) info.ArgumentList.Add(argument);
    if (folder is not null) info.WorkingDirectory = folder;
    if (line is not null) info.Environment["RESTIC_PROGRESS_FPS"] = "2";
    if (folder is not null) info.Environment["TZ"] = "UTC";
    using var process = Process.Start(info)!;
    // A captured helper run speaks only through its result: its warnings (parallel cache use) are shown only when it fails.
    var error = capture ? process.StandardError.ReadToEndAsync() : null;
    var bytes = new MemoryStream();
    if (line is not null) while (process.StandardOutput.ReadLine() is { } text) line(text);
    else if (capture) process.StandardOutput.BaseStream.CopyTo(bytes);
    process.WaitForExit();
    if (error is not null && process.ExitCode != 0) Console.Error.Write(error.Result);
    return (process.ExitCode, bytes.ToArray());
}

void Emit(object message)
{
    output.Write(JsonSerializer.SerializeToUtf8Bytes(message));
    output.WriteByte((byte)'\n');
}

// Every tree under the roots, each once, as hash-checked base64 chunks of its exact stored bytes.
int TreeStream(string[] roots)
{
    var seen = new HashSet<string>(roots, StringComparer.Ordinal);
    for (var level = seen.ToList(); level.Count > 0;)
    {
        var blobs = level.AsParallel().AsOrdered().WithDegreeOfParallelism(4).Select(id => (id, Run([.. global, "cat", "blob", id], true))).ToList();
        level = [];
        foreach (var (id, (code, data)) in blobs)
        {
            if (code != 0) return code;
            for (var offset = 0; offset < data.Length; offset += 1 << 20)
                Emit(new { message_type = "dd_tree_chunk", id, offset, total = data.Length,
                    data = Convert.ToBase64String(data, offset, Math.Min(1 << 20, data.Length - offset)) });
            using var tree = JsonDocument.Parse(data);
            if (tree.RootElement.GetProperty("nodes") is { ValueKind: JsonValueKind.Array } nodes)
                foreach (var node in nodes.EnumerateArray())
                    if (node.TryGetProperty("subtree", out var subtree) && seen.Add(subtree.GetString()!)) level.Add(subtree.GetString()!);
        }
    }
    Emit(new { message_type = "dd_tree_summary", trees = seen.Count, roots });
    return 0;
}

// restic's own progress counters ("1 / 3 snapshots", "2 / 9 packs") become dd_check_status lines.
int Check() => Run(args, line: text =>
{
    Console.Out.WriteLine(text);
    Console.Out.Flush();
    foreach (Match m in Regex.Matches(text, @"(\d+) / (\d+) (snapshots|packs)"))
        Emit(new { message_type = "dd_check_status", phase = m.Groups[3].Value, done = ulong.Parse(m.Groups[1].Value), total = ulong.Parse(m.Groups[2].Value) });
}).Code;

string Literal(string path) => string.Concat(path.Select(c => c switch { '*' => "[*]", '?' => "[?]", '[' => "[[]", _ => c.ToString() }));

// Restores into a fresh folder inside the target, then moves the subfolder's content into place.
int Restore()
{
    string target = "", overwrite = "always";
    var snapshot = "";
    List<string> includes = [], rest = [];
    for (var i = 1; i < command.Length; i++)
        switch (command[i])
        {
            case "--target" or "-t": target = command[++i]; break;
            // Only "never" keeps files that already exist; restic's if-changed and if-newer modes
            // fall through here to replacing every file, as "always" does.
            case "--overwrite": overwrite = command[++i]; break;
            // The flag is dropped, so restored files are written out in full rather than with
            // holes, as restic's own --sparse would leave them.
            case "--sparse": break;
            case "--include" or "-i": includes.Add(command[++i]); break;
            case "--include-file": includes.AddRange(File.ReadAllLines(command[++i]).Where(l => l.Length > 0).Select(l => l.Replace("$$", "$"))); break;
            case var a when !a.StartsWith('-') && snapshot.Length == 0: snapshot = a; break;
            case var a: rest.Add(a); break;
        }
    var split = snapshot.IndexOf(':');
    var folder = split < 0 ? "" : snapshot[(split + 1)..].Trim('/');
    var prefix = folder.Length == 0 ? "" : "/" + Literal(folder);
    if (prefix.Length > 0 && includes.Count == 0) includes.Add("");
    var staging = Path.Combine(target, ".dd-restore-" + Guid.NewGuid().ToString("N"));
    try
    {
        var code = Run([.. global, "restore", split < 0 ? snapshot : snapshot[..split], "--target", staging, .. rest,
            .. includes.SelectMany(p => new[] { "--include", prefix + p })]).Code;
        if (code == 0 && Directory.Exists(Path.Combine(staging, folder))) Merge(Path.Combine(staging, folder), target, overwrite != "never");
        return code;
    }
    finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
}

void Merge(string from, string to, bool replace)
{
    Directory.CreateDirectory(to);
    foreach (var entry in new DirectoryInfo(from).EnumerateFileSystemInfos())
    {
        var destination = Path.Combine(to, entry.Name);
        if (entry is DirectoryInfo && Directory.Exists(destination)) Merge(entry.FullName, destination, replace);
        else if (entry is DirectoryInfo) Directory.Move(entry.FullName, destination);
        else if (replace || !Path.Exists(destination)) File.Move(entry.FullName, destination, true);
    }
}

// A new snapshot of only the listed paths, with the original's time, host and tags plus "rewrite": the kept paths
// are restored to a work folder and backed up from there, so their stored paths and contents stay the same.
int Rewrite(string[] keep, string snapshot)
{
    var (code, listing) = Run([.. global, "snapshots", "--json", snapshot], true);
    if (code != 0) return code;
    using var document = JsonDocument.Parse(listing);
    var original = document.RootElement[0];
    var work = Path.Combine(Path.GetTempPath(), "dd-rewrite-" + Guid.NewGuid().ToString("N"));
    try
    {
        code = Run([.. global, "restore", snapshot, "--target", work, .. keep.SelectMany(p => new[] { "--include", Literal(p) })]).Code;
        if (code != 0) return code;
        var files = Directory.EnumerateFiles(work, "*", SearchOption.AllDirectories).Count();
        Emit(new { message_type = "dd_rewrite_status", files_done = files, total_files = Math.Max(files, 1) });
        var stamp = original.GetProperty("time").GetString()!;
        var time = DateTimeOffset.Parse(Regex.Replace(stamp, @"\.\d+", ""), CultureInfo.InvariantCulture).UtcDateTime
            .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + Regex.Match(stamp, @"\.\d+").Value;
        string[] tags = [.. original.TryGetProperty("tags", out var t) ? t.EnumerateArray().Select(x => x.GetString()!) : [], "rewrite"];
        return Run([.. global, "backup", "--time", time, "--host", original.GetProperty("hostname").GetString()!,
            .. tags.SelectMany(x => new[] { "--tag", x }), .. Directory.EnumerateFileSystemEntries(work).Select(Path.GetFileName)!], folder: work).Code;
    }
    finally { if (Directory.Exists(work)) Directory.Delete(work, true); }
}
