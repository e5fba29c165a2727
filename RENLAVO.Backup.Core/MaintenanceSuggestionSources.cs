/*
 * Decides whether a source string may be shown as a remediation link. IsTrustedSource parses it
 * and demands HTTPS on port 443, a DNS host, and no credentials or fragment. It then admits the
 * link if the host is on a fixed list, the string is one exact installer URL, a per-host exact
 * application path or winget manifest path matches, or the package recipe check accepts it.
 */
using RENLAVO.Backup.PackageMaintenance;

namespace RENLAVO.Backup.Core;

/// <summary>
/// Provider-independent source boundary for app-visible remediation.
/// </summary>
public static class MaintenanceSuggestionSources
{
    /// <summary>
    /// Settings-app URI for Windows Update; its scheme is not https, so IsTrustedSource would
    /// reject it.
    /// </summary>
    public const string WindowsUpdateSettings = "ms-settings:windowsupdate";

    /// <summary>
    /// Hosts on which any path is accepted; matched case-insensitively against IdnHost, so
    /// internationalized names match in punycode form.
    /// </summary>
    private static readonly HashSet<string> Hosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "learn.microsoft.com", "support.microsoft.com", "www.microsoft.com",
        "www.asus.com", "dlcdnets.asus.com", "dlcdnet.asus.com",
        "www.kingston.com", "media.kingston.com",
        "www.samsung.com", "semiconductor.samsung.com",
        "support-en.sandisk.com", "support-en.wd.com",
        "www.westerndigital.com", "www.sandisk.com",
        "www.nvidia.com", "gfwsl.geforce.com"
    };

    /// <summary>
    /// Accepts only winget manifest paths made of short, safe path segments.
    /// </summary>
    private static bool TrustedPackageManifest(Uri uri) =>
        uri.Query.Length == 0 &&
        uri.AbsolutePath.StartsWith(
            "/microsoft/winget-pkgs/tree/master/manifests/",
            StringComparison.Ordinal) &&
        uri.AbsolutePath["/microsoft/winget-pkgs/tree/master/manifests/".Length..]
            is { Length: > 2 and <= 1200 } relative &&
        relative.Split('/').All(part =>
            part.Length is > 0 and <= 128 && part is not ("." or "..") &&
            part.All(c => char.IsAsciiLetterOrDigit(c) ||
                c is '+' or '-' or '.' or '_'));

    /// <summary>
    /// Hosts not listed yield false. github.com also accepts winget manifest paths with no query,
    /// e.g. /microsoft/winget-pkgs/tree/master/manifests/g/Git, whose relative part "g/Git" passes
    /// the segment checks.
    /// </summary>
    private static bool TrustedApplicationSource(Uri uri) => uri.IdnHost.ToLowerInvariant() switch
    {
        "api.github.com" =>
            uri.PathAndQuery is
                "/repos/PowerShell/PowerShell/releases/latest" or
                "/repos/git-for-windows/git/releases/latest",
        "github.com" =>
            uri.PathAndQuery is
                "/PowerShell/PowerShell/releases/latest" or
                "/git-for-windows/git/releases/latest" ||
            TrustedPackageManifest(uri),
        "update.code.visualstudio.com" =>
            uri.PathAndQuery == "/api/update/win32-x64-user/stable/latest",
        "code.visualstudio.com" => uri.PathAndQuery == "/updates",
        "product-details.mozilla.org" =>
            uri.PathAndQuery == "/1.0/firefox_versions.json",
        "www.mozilla.org" => uri.PathAndQuery == "/firefox/releases/",
        _ => false
    };

    public static bool IsTrustedSource(string? source) =>
        source is { Length: <= 2048 } &&
        Uri.TryCreate(source, UriKind.Absolute, out Uri? uri) &&
        uri.Scheme == Uri.UriSchemeHttps &&
        uri.Port == 443 && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0 &&
        !uri.IsLoopback && uri.HostNameType == UriHostNameType.Dns &&
        (Hosts.Contains(uri.IdnHost) ||
         source == "https://downloads.sandisk.com/wdDashboard/DashboardSetup.exe" ||
         TrustedApplicationSource(uri) ||
         PackageUpdateRecipes.IsResolutionSource(source)) &&
        !source.Any(char.IsControl);
}
