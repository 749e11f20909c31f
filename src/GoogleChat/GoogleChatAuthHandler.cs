/*
 * Handles Google Chat connections authenticated by an incoming webhook URL. An OAuth start always
 * throws, completion stores the given URL, and refresh returns the stored values without any
 * network call.
 */
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Integration.Core.Entities;
using CYVITIX.Integration.Core.Enums;
using CYVITIX.Integration.Core.Models.Auth;

namespace CYVITIX.Integration.Adapters.GoogleChat;

public sealed class GoogleChatAuthHandler : IAuthHandler
{
    public string Code => "google-chat";
    public AuthenticationType Type => AuthenticationType.WebhookSecret;

    public Task<AuthStartResult> StartAsync(AuthStartRequest request, CancellationToken cancellationToken)
        => throw new InvalidOperationException("Google Chat uses an incoming webhook URL, not OAuth start");

    public Task<TokenBundle> CompleteAsync(AuthCompleteRequest request, CancellationToken cancellationToken)
    {
        // WebhookTargetUrl takes precedence over InstanceUrl. Only a null, empty or whitespace
        // result is rejected.
        var url = request.WebhookTargetUrl ?? request.InstanceUrl;
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException("Google Chat webhook URL is required");

        // The URL also serves as the external account id, so each distinct webhook counts as its
        // own account.
        return Task.FromResult(new TokenBundle
        {
            InstanceUrl = url,
            ExternalAccountId = url
        });
    }

    public Task<TokenBundle> RefreshAsync(TenantIntegration connection, CancellationToken cancellationToken)
        => Task.FromResult(new TokenBundle
        {
            InstanceUrl = connection.InstanceUrl,
            ExternalAccountId = connection.ExternalAccountId
        });
}
