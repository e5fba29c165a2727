namespace RENLAVO.Backup.Core;

internal static class CloudConnectionCatalog
{
    /// <summary>A connection without saved credentials cannot be enabled; each provider is hidden at most once.</summary>
    internal static void Normalize(AppState state)
    {
        state.Settings.HiddenCloudProviders = [.. state.Settings.HiddenCloudProviders.Distinct()];
        foreach (var connection in state.CloudConnections.Where(c => c.ProtectedConfigPassword.Length == 0))
        {
            connection.Enabled = false;
            connection.Status = "Not connected";
        }
    }
}
