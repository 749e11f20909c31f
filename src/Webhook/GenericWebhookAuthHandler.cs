/*
 * Sets up generic webhook connections without an external sign-in. Completion turns the requested
 * target URL and optional signing secret into a TokenBundle, and refresh echoes back the values
 * already stored on the connection.
 */
using System.Security.Cryptography;
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Integration.Core.Entities;
using CYVITIX.Integration.Core.Enums;
using CYVITIX.Integration.Core.Models.Auth;

namespace CYVITIX.Integration.Adapters.Webhook;

public sealed class GenericWebhookAuthHandler : IAuthHandler
{
    public string Code => "generic-webhook";

    public AuthenticationType Type => AuthenticationType.OAuth;

    public Task<AuthStartResult> StartAsync(AuthStartRequest request, CancellationToken cancellationToken)
        => throw new InvalidOperationException("Generic webhook uses API connect, not OAuth start");

    public Task<TokenBundle> CompleteAsync(AuthCompleteRequest request, CancellationToken cancellationToken)
    {
        // A blank target URL fails the connect step with an exception instead of returning a
        // bundle.
        if (string.IsNullOrWhiteSpace(request.WebhookTargetUrl))
        {
            throw new InvalidOperationException("WebhookTargetUrl is required");
        }

        // When no secret is supplied, 32 random bytes become a 64-character lowercase hex secret.
        // The caller must persist it, because refresh only copies what is stored.
        var secret = string.IsNullOrWhiteSpace(request.WebhookSigningSecret)
            ? Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()
            : request.WebhookSigningSecret;

        return Task.FromResult(new TokenBundle
        {
            InstanceUrl = request.WebhookTargetUrl,
            WebhookSigningSecret = secret,
            ExternalAccountId = request.WebhookTargetUrl,
        });
    }

    /// <summary>
    /// Makes no network call. The values are copied from the connection, so a blank stored secret
    /// stays blank.
    /// </summary>
    public Task<TokenBundle> RefreshAsync(TenantIntegration connection, CancellationToken cancellationToken)
        => Task.FromResult(new TokenBundle
        {
            InstanceUrl = connection.InstanceUrl,
            WebhookSigningSecret = connection.WebhookSigningSecret,
            ExternalAccountId = connection.ExternalAccountId,
        });
}
