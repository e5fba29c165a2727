/*
 * Defines a fixed list of three cloud providers and checks or fetches one by its exact,
 * case-sensitive id.
 */
namespace RENLAVO.Backup.Core;

public sealed record CloudProvider(string Id, string Name, string LogoKey);

public static class CloudProviders
{
    public static IReadOnlyList<CloudProvider> All { get; } =
    [
        new("dropbox", "Dropbox", "DropboxLogo"),
        new("onedrive", "OneDrive", "OneDriveLogo"),
        new("drive", "Google Drive", "GoogleDriveLogo")
    ];

    public static bool IsSupported(string? id) => All.Any(p => p.Id == id);

    /// <summary>
    /// An unknown id, such as "Dropbox" instead of "dropbox", raises ArgumentException.
    /// </summary>
    public static CloudProvider Get(string id) =>
        All.SingleOrDefault(p => p.Id == id)
        ?? throw new ArgumentException("Choose Dropbox, OneDrive or Google Drive.");
}
