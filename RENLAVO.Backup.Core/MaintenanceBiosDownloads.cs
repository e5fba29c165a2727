using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RENLAVO.Backup.Core;

/// <summary>One verified ASUS BIOS archive from the board's official support page.</summary>
public sealed record MaintenanceBiosPackage
{
    public string Board { get; init; } = "";
    public string Version { get; init; } = "";
    public string SourceUri { get; init; } = "";
    public string DownloadUri { get; init; } = "";
    public string Sha256 { get; init; } = "";
}

/// <summary>Immutable verified BIOS package and cache-owned workflow record.</summary>
public sealed record MaintenanceBiosDownload
{
    /// <summary>Gets the provenance-verified package.</summary>
    public MaintenanceBiosPackage Package { get; init; } = new();

    /// <summary>Gets the confirmed workflow status.</summary>
    public MaintenanceBiosDownloadStatus Status { get; init; }

    /// <summary>Gets whether the current package was explicitly confirmed.</summary>
    public bool UserConfirmed { get; init; }

    /// <summary>Gets the archive size in bytes.</summary>
    public long Bytes { get; init; }

    /// <summary>Gets the UTC timestamp of the last download attempt.</summary>
    public DateTimeOffset? AttemptedUtc { get; init; }

    /// <summary>Gets the UTC timestamp of the last verified publication.</summary>
    public DateTimeOffset? CompletedUtc { get; init; }

    /// <summary>Gets the UTC time after which one automatic download retry may occur.</summary>
    public DateTimeOffset? RetryAfterUtc { get; init; }

    /// <summary>Gets a concise state or validation message.</summary>
    public string Detail { get; init; } = "";
}

/// <summary>
/// Verifies the exact ASUS BIOS package found on the board's official support
/// page, including its advertised SHA-256, and publishes it atomically into the
/// profile-owned vendor-download cache.
/// </summary>
public sealed class MaintenanceBiosDownloads : IDisposable
{
    /// <summary>Maximum accepted archive size in bytes.</summary>
    public const long MaximumBytes = 64L * 1024 * 1024;

    /// <summary>Exact board identity required for this first ASUS package.</summary>
    public const string Board = "ProArt Z690-CREATOR WIFI";

    private readonly HttpClient http;
    private readonly bool rateLimit;

    /// <summary>Creates a verified BIOS download service.</summary>
    /// <param name="handler">
    /// Optional redirect-disabled handler compatible with the application's
    /// validated vendor client.
    /// </param>
    /// <param name="rateLimit">Whether package bytes are paced for the caller.</param>
    public MaintenanceBiosDownloads(HttpMessageHandler? handler = null, bool rateLimit = true)
    {
        // The default handler turns off redirects, cookies and default credentials. A caller's
        // handler is used as given, and the HttpClient disposes it along with itself.
        var effective = handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false
        };
        // The timeout is infinite because DownloadAsync applies its own three-minute deadline over
        // headers, body and pacing together.
        http = new HttpClient(effective) { Timeout = Timeout.InfiniteTimeSpan };
        this.rateLimit = rateLimit;
    }

    /// <summary>Validates the complete fixed identity of a discovered ASUS package.</summary>
    public static void Validate(MaintenanceBiosPackage? package)
    {
        // Every field must equal a fixed value, and the download URI must embed the same
        // four-digit version. Sha256 must be lowercase hex; ParseAsus lowercases it before calling
        // here.
        if (package is null || package.Board != Board ||
            !Regex.IsMatch(package.Version ?? "", @"\A[0-9]{4}\z", RegexOptions.CultureInvariant) ||
            package.SourceUri != "https://www.asus.com/supportonly/proart%20z690-creator%20wifi/helpdesk_bios/" ||
            !Regex.IsMatch(package.Sha256 ?? "", @"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant) ||
            package.DownloadUri != "https://dlcdnets.asus.com/pub/ASUS/mb/BIOS/ProArt-Z690-CREATOR-WIFI-ASUS-" + package.Version + ".zip")
        {
            throw new InvalidDataException("The BIOS package identity or official download source could not be verified.");
        }
    }

    /// <summary>
    /// Returns whether verified hardware still presents the exact supported
    /// ASUS board and an older four-digit BIOS than the verified package.
    /// </summary>
    public static bool MatchesHardware(MaintenanceDiagnosticReport? hardware, MaintenanceBiosPackage package)
    {
        // Only ASCII letters and digits are kept, upper-cased, so spacing, punctuation and case in
        // manufacturer or model strings do not matter.
        static string Normalize(string value) => new(value.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        return hardware is { CollectionCompleted: true } &&
               Normalize(hardware.Bios.Manufacturer) is "ASUS" or "ASUSTEKCOMPUTERINC" &&
               Normalize(hardware.Bios.BoardModel) == Normalize(package.Board) &&
               int.TryParse(hardware.Bios.Version, out var installed) &&
               hardware.Bios.Version.Length == 4 && int.TryParse(package.Version, out var candidate) && candidate > installed;
    }

    /// <summary>
    /// Parses a verified focused ASUS payload. Guessable archive paths are
    /// deliberately not accepted: the Global path, release date, version,
    /// release flag, and SHA-256 must all come from the same BIOS structure.
    /// Every state is null unless exactly one non-beta package is found.
    /// </summary>
    public static MaintenanceBiosPackage? ParseAsus(string html, string installed, DateTimeOffset observedUtc)
    {
        // The size cap bounds the regex and JSON work on the page. If the page does not report a
        // version newer than the installed one, no package is returned.
        if (html.Length > 1048576 || !WindowsMaintenanceSuggestions.TryAsusVersion(html, installed, out var expectedVersion, out var newerAvailable) ||
            !newerAvailable)
        {
            return null;
        }

        var matches = Regex.Matches(html,
            @"<script\b[^>]*\bid=[""']__NUXT_DATA__[""'][^>]*>(?<json>.*?)</script\s*>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(200));
        // Exactly one data script is required; none or several leaves the page ambiguous.
        if (matches.Count != 1) return null;

        try
        {
            // The payload is a flat array whose objects refer to other entries by index, which
            // Resolve follows. MaxDepth bounds any nesting.
            using var document = JsonDocument.Parse(matches[0].Groups["json"].Value,
                new JsonDocumentOptions { MaxDepth = 24 });
            var values = document.RootElement;
            JsonElement Resolve(JsonElement value)
            {
                // A non-integer or out-of-range index gives default, whose ValueKind is Undefined,
                // so Text returns an empty string.
                return value.ValueKind == JsonValueKind.Number &&
                       value.TryGetInt32(out var index) && index >= 0 && index < values.GetArrayLength()
                    ? values[index]
                    : default;
            }
            string Text(JsonElement item, string name) =>
                item.TryGetProperty(name, out var value) && Resolve(value) is { ValueKind: JsonValueKind.String } text
                    ? text.GetString()!
                    : "";
            if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() > 16384) return null;

            var candidates = new List<MaintenanceBiosPackage>();
            foreach (var item in values.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object || Text(item, "Version") != expectedVersion ||
                    !item.TryGetProperty("DownloadUrl", out var downloadsRef))
                {
                    continue;
                }
                // Duplicate property names reject the whole page rather than letting one copy of a
                // field decide.
                if (item.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != item.EnumerateObject().Count())
                {
                    return null;
                }
                string date = Text(item, "ReleaseDate");
                // A matching-version entry that is not a release, is titled beta or preview, or
                // has an unreadable or future date rejects the page instead of being skipped.
                if (Text(item, "IsRelease") != "1" ||
                    Regex.IsMatch(Text(item, "Title") + " " + Text(item, "Description"), @"\b(beta|preview)\b",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)) ||
                    !DateOnly.TryParseExact(date, "yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var released) ||
                    released > DateOnly.FromDateTime(observedUtc.UtcDateTime))
                {
                    return null;
                }

                var downloads = Resolve(downloadsRef);
                if (downloads.ValueKind != JsonValueKind.Object ||
                    downloads.EnumerateObject().Count(p => p.Name == "Global") != 1) return null;
                string global = Text(downloads, "Global");
                var package = new MaintenanceBiosPackage
                {
                    Board = Board,
                    Version = expectedVersion,
                    SourceUri = "https://www.asus.com/supportonly/proart%20z690-creator%20wifi/helpdesk_bios/",
                    DownloadUri = "https://dlcdnets.asus.com" + global,
                    Sha256 = Text(item, "sha256").ToLowerInvariant()
                };
                // Validate throws InvalidDataException on any mismatch; the catch below turns that
                // into null.
                Validate(package);
                candidates.Add(package);
            }

            // Record equality collapses repeats of the same package into one. Two different
            // packages give null.
            var distinct = candidates.Distinct().ToArray();
            return distinct.Length == 1 ? distinct[0] : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or InvalidOperationException or RegexMatchTimeoutException)
        {
            return null;
        }
    }

    /// <summary>Returns the expected BIOS cache directory.</summary>
    public static string DirectoryFor(string profile, MaintenanceBiosPackage package)
    {
        Validate(package);
        // The SHA-256 names the directory, so different archives never share a cache folder.
        string directory = Path.Combine(Path.GetFullPath(profile), "maintenance", "vendor-downloads", "bios", package.Sha256);
        PathSafety.NoReparseAncestors(directory);
        return directory;
    }

    /// <summary>Returns the exact expected archive path.</summary>
    public static string FileFor(string profile, MaintenanceBiosPackage package)
    {
        return Path.Combine(DirectoryFor(profile, package), "ProArt-Z690-CREATOR-WIFI-ASUS-" +
                                                           package.Version + ".zip");
    }

    internal static async Task<bool> Matches(string path, string expected, CancellationToken token)
    {
        PathSafety.NoReparseAncestors(path);
        if (!File.Exists(path)) return false;
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // An empty or oversized file never matches and is never hashed. The comparison ignores
        // case because ToHexString returns upper case.
        return input.Length is > 0 and <= MaximumBytes &&
               Convert.ToHexString(await SHA256.HashDataAsync(input, token)).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Downloads the advertised vendor archive into the profile-owned cache,
    /// rejecting redirects and requiring an exact byte-for-byte match to its
    /// SHA-256, then atomically publishes it after the existing-file check.
    /// </summary>
    public async Task<MaintenanceBiosDownload> DownloadAsync(string profile, MaintenanceBiosPackage package,
        CancellationToken token)
    {
        Validate(package);
        token.ThrowIfCancellationRequested();
        string directory = DirectoryFor(profile, package);
        string destination = FileFor(profile, package);
        // A cached file that already matches is reused without any network request.
        if (await Matches(destination, package.Sha256, token))
        {
            return Completed(new FileInfo(destination).Length, package);
        }

        // A non-matching file at the destination is moved aside, never deleted. If a quarantined
        // copy already exists, or the file is oversized, the method throws and leaves both files
        // in place.
        if (File.Exists(destination))
        {
            // Never delete uncertain repair data. Preserve it as forensic
            // evidence while freeing the exact published BIOS name.
            string quarantine = destination + ".unverified";
            PathSafety.NoReparseAncestors(quarantine);
            if (File.Exists(quarantine) ||
                new FileInfo(destination).Length > MaximumBytes)
            {
                throw new IOException("Changed BIOS cache files require review. Existing files were preserved.");
            }
            File.Move(destination, quarantine, overwrite: false);
        }
        Directory.CreateDirectory(directory);
        PathSafety.NoReparseAncestors(directory);
        // A random partial name in the same directory keeps the final move on one volume and
        // avoids collisions; CreateNew below refuses an existing file.
        string partial = Path.Combine(directory, ".download-" + Guid.NewGuid().ToString("N") + ".partial");

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The caller's token can still cancel earlier than the three-minute deadline.
        deadline.CancelAfter(TimeSpan.FromMinutes(3));
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, package.DownloadUri);
            request.Headers.UserAgent.ParseAdd("RENLAVO-Backup-Maintenance/1.8");
            using var response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // Any difference between the final request URI and the validated one is refused. This
            // also covers a caller handler that follows redirects.
            if (response.RequestMessage?.RequestUri is { } finalUri &&
                finalUri.AbsoluteUri != package.DownloadUri)
            {
                throw new IOException("The BIOS response origin changed and was not accepted.");
            }
            int status = (int)response.StatusCode;
            if (status is >= 300 and < 400)
                throw new IOException("The official BIOS archive redirected and was not accepted.");
            response.EnsureSuccessStatusCode();
            // A declared length of zero or above the cap fails before anything is written. A
            // missing length is allowed and bounded by the running count.
            if (response.Content.Headers.ContentLength is > MaximumBytes or <= 0)
                throw new IOException("The BIOS archive exceeded its safe download size.");

            long count = 0;
            byte[] buffer = new byte[64 * 1024];
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write,
                             FileShare.None, 64 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous))
            await using (var input = await response.Content.ReadAsStreamAsync(deadline.Token))
            {
                int read;
                while ((read = await input.ReadAsync(buffer, deadline.Token)) > 0)
                {
                    count += read;
                    // The running count enforces the cap even when Content-Length is missing or
                    // wrong.
                    if (count > MaximumBytes)
                        throw new IOException("The BIOS archive exceeded its safe download size.");
                    digest.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
                    if (rateLimit && !MaintenanceTestMode.Unthrottled)
                    {
                        // Pacing holds about 1 MiB per second: after 5 MiB, at least 5 s must have
                        // passed, otherwise the loop waits the difference.
                        var due = TimeSpan.FromSeconds(count / (1024 * 1024.0)) - stopwatch.Elapsed;
                        if (due > TimeSpan.Zero)
                            await Task.Delay(due, deadline.Token);
                    }
                }
                // The count must equal any declared length, and the digest must equal the
                // published hash. FixedTimeEquals also returns false for arrays of different
                // length.
                if (count == 0 || (response.Content.Headers.ContentLength is { } expected &&
                                   count != expected) ||
                    !CryptographicOperations.FixedTimeEquals(digest.GetHashAndReset(),
                        Convert.FromHexString(package.Sha256)))
                {
                    throw new IOException("The BIOS archive did not match the vendor's published SHA-256.");
                }
                await output.FlushAsync(deadline.Token);
                // WriteThrough plus flushToDisk makes the bytes durable before the rename
                // publishes them.
                output.Flush(flushToDisk: true);
            }
            // A deadline that fired after the last read still stops publication.
            deadline.Token.ThrowIfCancellationRequested();
            PathSafety.NoReparseAncestors(destination);
            // With overwrite false, the move throws if another download published first; the
            // finally block then deletes this partial.
            File.Move(partial, destination, overwrite: false);
            return Completed(count, package);
        }
        finally
        {
            // The partial is removed on every failure. After a successful move it no longer
            // exists, so nothing published is deleted.
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    /// <summary>Returns whether the exact verified package is already cached.</summary>
    public static Task<bool> VerifyCachedAsync(string profile, MaintenanceBiosPackage package,
        CancellationToken token = default)
        => Matches(FileFor(profile, package), package.Sha256, token);

    /// <inheritdoc />
    public void Dispose() => http.Dispose();

    private static MaintenanceBiosDownload Completed(long bytes, MaintenanceBiosPackage package) => new()
    {
        Package = package,
        Status = MaintenanceBiosDownloadStatus.Ready,
        Bytes = bytes,
        CompletedUtc = DateTimeOffset.UtcNow,
        Detail = "BIOS archive verified. Ready to prepare the USB drive."
    };
}
