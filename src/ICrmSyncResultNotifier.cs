using System.Threading;
using System.Threading.Tasks;
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Services.Messaging.Integration;

namespace CYVITIX.Integration.Adapters;

/// <summary>
/// Optional adapter capability: notification of a CRM sync result.
/// </summary>
public interface ICrmSyncResultNotifier
{
    /// <summary>
    /// Delivers the CRM sync result for the given integration context.
    /// </summary>
    Task<AdapterResult> NotifyCrmSyncResultAsync(
        IntegrationContext ctx,
        CrmSyncResultPayload payload,
        CancellationToken cancellationToken);
}
