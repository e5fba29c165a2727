/*
 * Async suggestion discovery contract with a vendor adapter revision defaulting to zero.
 */
namespace RENLAVO.Backup.Core;

public interface IMaintenanceSuggestionProvider
{
    int VendorAdapterRevision => 0;

    Task<MaintenanceSuggestionReport> DiscoverAsync(
        MaintenanceSuggestionRequest request,
        CancellationToken token);
}
