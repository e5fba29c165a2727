/*
 * Looks up the servicing state of the installed Windows client release from a public
 * release-information page. ReadAsync picks the Windows 10 or Windows 11 page by build number,
 * fetches its HTML through the content reader and passes it to Parse with one clock reading. Parse
 * checks the page heading, keeps valid General Availability Channel rows and reports the single
 * row that matches the installed version and build. A lookup that is skipped, unread or unmatched
 * still returns a report, with Completed false and a Scope saying what remains unknown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RENLAVO.Backup.Core;

/// <summary>
/// The defaults describe a lookup that was neither requested nor completed, with every text field
/// empty.
/// </summary>
public sealed record MaintenanceWindowsReleaseReport
{
  public bool Requested { get; init; }
  public bool Completed { get; init; }
  public DateTimeOffset ObservedUtc { get; init; } = DateTimeOffset.UtcNow;
  public DateTimeOffset? LatestAttemptUtc { get; init; }
  public bool LatestAttemptCompleted { get; init; }
  public string SourceUri { get; init; } = "";
  public string BranchVersion { get; init; } = "";
  public string LatestBranchBuild { get; init; } = "";
  public string LatestFeatureVersion { get; init; } = "";
  public string LatestFeatureBuild { get; init; } = "";
  public string SupportEndDate { get; init; } = "";
  public bool StandardSupportEnded { get; init; }
  public string Scope { get; init; } = "";
}

public sealed class MaintenanceWindowsReleaseReader : IMaintenanceWindowsReleaseReader
{
  public const string Windows11Source = "https://learn.microsoft.com/en-us/windows/release-health/windows11-release-information";
  public const string Windows10Source = "https://learn.microsoft.com/en-us/windows/release-health/release-information";
  /// <summary>
  /// Limit of 1,048,576 characters, given to the shared content reader and checked again in Parse.
  /// </summary>
  private const int MaximumCharacters = 1048576;
  /// <summary>
  /// Created once and reused by every instance that is built without its own content reader.
  /// </summary>
  private static readonly MaintenanceVendorContent SharedContent = new(null, MaximumCharacters);
  private readonly IMaintenanceVendorContent content;
  private readonly Func<DateTimeOffset> clock;

  public MaintenanceWindowsReleaseReader(IMaintenanceVendorContent? content = null, Func<DateTimeOffset>? clock = null)
  {
    this.content = content ?? SharedContent;
    this.clock = clock ?? (() => DateTimeOffset.UtcNow);
  }

  public async Task<MaintenanceWindowsReleaseReport> ReadAsync(MaintenanceDiagnosticOperatingSystem os, CancellationToken token)
  {
    token.ThrowIfCancellationRequested();
    // Read once so that the report timestamps and Parse's not-after-today row filter use the same
    // instant.
    DateTimeOffset now = clock();
    // Only product type 1 with a known build of at least 10240 is looked up; anything else returns
    // an unrequested report without reading a source.
    if (os.ProductType != 1 || os.BuildNumber is not { } build || build < 10240)
    {
      return new MaintenanceWindowsReleaseReport { ObservedUtc = now, Scope = "No supported Windows client release was identified. Current release status remains unknown." };
    }
    // For example, build 22631 selects the Windows 11 page and 19045 the Windows 10 page; Parse
    // repeats this choice and rejects a mismatch.
    string source = build >= 22000 ? Windows11Source : Windows10Source;
    try
    {
      string html = await content.ReadAsync(source, token);
      token.ThrowIfCancellationRequested();
      return Parse(html, os, now, source);
    }
    catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
    catch (Exception exception) when (exception is IOException or System.Net.Http.HttpRequestException or TimeoutException or OperationCanceledException or System.Text.DecoderFallbackException)
    {
      // Reached for the listed read errors and for a cancellation not raised by the caller's
      // token; the filter above rethrows the caller's own cancellation.
      return new MaintenanceWindowsReleaseReport { Requested = true, ObservedUtc = now, LatestAttemptUtc = now, SourceUri = source, Scope = "The bounded official Microsoft release source could not be read. Windows build currency remains unknown." };
    }
  }

  /// <summary>
  /// Takes HTML that has already been fetched and repeats ReadAsync's checks, also requiring a
  /// known revision, so direct calls with mismatched input get the unavailable report.
  /// </summary>
  public static MaintenanceWindowsReleaseReport Parse(string html, MaintenanceDiagnosticOperatingSystem os, DateTimeOffset now, string source)
  {
    MaintenanceWindowsReleaseReport Unavailable() => new()
    {
      Requested = true,
      ObservedUtc = now,
      LatestAttemptUtc = now,
      SourceUri = source,
      Scope = "The official release table could not be matched to this exact Windows branch and edition. Current release status was not guessed."
    };
    if (html.Length > MaximumCharacters
      || os.BuildNumber is not { } current
      || os.Revision is not { } revision
      || os.ProductType != 1
      || source != (current >= 22000 ? Windows11Source : Windows10Source)) return Unavailable();
    string title = current >= 22000 ? "Windows 11 release information" : "Windows 10 release information";
    Match heading = Regex.Match(html, "<h1\\b[^>]*>(?<text>.*?)</h1>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    // The h1 text, after Plain, must equal the expected title exactly, or nothing from the page is
    // used.
    if (!heading.Success || Plain(heading.Groups["text"].Value) != title) return Unavailable();
    List<(string Version, string Build, string Date, bool EndOfUpdate)> rows = [];
    // Enterprise-style editions read their support cell from column 4 and the other listed
    // editions from column 3; any unlisted edition is rejected.
    bool enterprise = os.Edition is "Enterprise" or "Education" or "EnterpriseEval" or "IoTEnterprise" or "EnterpriseMultiSession";
    bool professional = os.Edition is "Professional" or "ProfessionalEducation" or "ProfessionalWorkstation" or "Core" or "CoreSingleLanguage" or "CoreCountrySpecific";
    if (!enterprise && !professional) return Unavailable();
    foreach (Match rowMatch in Regex.Matches(html, "<tr\\b[^>]*>(?<row>.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(150)))
    {
      string[] cells = Regex.Matches(rowMatch.Groups["row"].Value, "<td\\b[^>]*>(?<cell>.*?)</td>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))
        .Select(c => Plain(c.Groups["cell"].Value)).ToArray();
      // A row counts only with exactly eight cells, a version like 23H2, the General Availability
      // Channel, ISO dates in zero-based cells 2 and 6 no later than today's UTC date, and a valid
      // build in cell 7.
      if (cells.Length != 8
        || !Regex.IsMatch(cells[0], "\\A[0-9]{2}H[12]\\z", RegexOptions.CultureInvariant)
        || cells[1] != "General Availability Channel"
        || !Iso(cells[2], out DateTime available)
        || available > now.UtcDateTime.Date
        || !Iso(cells[6], out DateTime supportEnd)
        || supportEnd > now.UtcDateTime.Date
        || !TryBuild(cells[7], out _)) continue;
      string support = cells[enterprise ? 4 : 3];
      bool endOfUpdate = support == "End of updates";
      // The support cell must say End of updates or hold an ISO date; otherwise the row is
      // skipped.
      if (!endOfUpdate && !Iso(support, out _)) continue;
      rows.Add((cells[0], cells[7], endOfUpdate ? "" : support, endOfUpdate));
      if (rows.Count >= 32) break;
    }
    (string Version, string Build, string Date, bool EndOfUpdate)[] matches = rows
      .Where(r => r.Version == os.DisplayVersion && TryBuild(r.Build, out Version? row) && row.Major == current)
      .ToArray();
    if (matches.Length != 1) return Unavailable();
    (string, string, string, bool) branch = matches[0];
    // Highest H2 version in ordinal order, such as 24H2 over 23H2, which may be the installed
    // branch itself; with no H2 row the default tuple has null strings, hence the fallbacks below.
    var newerFeature = rows.Where(r => r.Version.EndsWith("H2", StringComparison.Ordinal)).OrderByDescending(r => r.Version, StringComparer.Ordinal).FirstOrDefault();
    return new MaintenanceWindowsReleaseReport
    {
      Requested = true,
      Completed = true,
      ObservedUtc = now,
      LatestAttemptUtc = now,
      LatestAttemptCompleted = true,
      SourceUri = source,
      BranchVersion = branch.Item1,
      LatestBranchBuild = branch.Item2,
      LatestFeatureVersion = newerFeature.Version ?? "",
      LatestFeatureBuild = newerFeature.Build ?? "",
      SupportEndDate = branch.Item3,
      StandardSupportEnded = branch.Item4,
      Scope = "Microsoft public client servicing table matched to the installed feature branch, build and edition. Feature-release listings do not establish hardware eligibility, rollout availability, safeguard status or ESU enrolment. Windows Update determines applicability. No update scan or installation was requested."
    };
  }

  /// <summary>
  /// Accepts only yyyy-MM-dd in the invariant culture, so 2024-10-08 passes and 2024-10-8 fails.
  /// </summary>
  private static bool Iso(string value, out DateTime date)
    => DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);
  /// <summary>
  /// Also requires a five-digit major, a dot and one to seven digits, so 22631.4169 passes while
  /// 10.0.22631 and 22631 fail.
  /// </summary>
  internal static bool TryBuild(string value, out Version result)
    => Version.TryParse(value, out result!) && Regex.IsMatch(value, "\\A[0-9]{5}\\.[0-9]{1,7}\\z", RegexOptions.CultureInvariant);
  /// <summary>
  /// Replaces each tag with a space, decodes entities, collapses whitespace and trims, so a cell
  /// holding 23H2 wrapped in markup and line breaks becomes just 23H2.
  /// </summary>
  private static string Plain(string value) => Regex.Replace(System.Net.WebUtility.HtmlDecode(Regex.Replace(value, "<[^>]{0,8192}>", " ", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))), "\\s+", " ", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).Trim();
}
