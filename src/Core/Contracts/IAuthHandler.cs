using CYVITIX.Integration.Core.Entities;
using CYVITIX.Integration.Core.Enums;
using CYVITIX.Integration.Core.Models.Auth;

namespace CYVITIX.Integration.Core.Contracts;

/// <summary>
/// Connects a tenant to one provider: starts and completes its sign-in or URL setup, and
/// refreshes the stored credentials.
/// </summary>
public interface IAuthHandler
{
    /// <summary>The provider code, the same as its adapter's.</summary>
    string Code { get; }

    AuthenticationType Type { get; }

    Task<AuthStartResult> StartAsync(AuthStartRequest request, CancellationToken cancellationToken);

    Task<TokenBundle> CompleteAsync(AuthCompleteRequest request, CancellationToken cancellationToken);

    Task<TokenBundle> RefreshAsync(TenantIntegration connection, CancellationToken cancellationToken);
}
