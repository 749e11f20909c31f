/*
 * Handles Discord connections that authenticate with a channel webhook URL rather than OAuth.
 * Starting a flow always throws. Completing hands the request to the shared ChatWebhookUrl helper
 * along with a Discord URL check and an example URL. Refreshing passes the stored connection to
 * the same helper.
 */
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Integration.Core.Entities;
using CYVITIX.Integration.Core.Enums;
using CYVITIX.Integration.Core.Models.Auth;

namespace CYVITIX.Integration.Adapters.Discord;

public sealed class DiscordAuthHandler : IAuthHandler
{
    public string Code => DiscordAdapter.IntegrationCode;
    public AuthenticationType Type => AuthenticationType.WebhookSecret;

    public Task<AuthStartResult> StartAsync(AuthStartRequest request, CancellationToken cancellationToken)
        => throw new InvalidOperationException("Discord uses a channel webhook URL, not OAuth start");

    public Task<TokenBundle> CompleteAsync(AuthCompleteRequest request, CancellationToken cancellationToken)
        => Task.FromResult(ChatWebhookUrl.Complete(
            request, "Discord", IsDiscordWebhookUrl, "https://discord.com/api/webhooks/…"));

    public Task<TokenBundle> RefreshAsync(TenantIntegration connection, CancellationToken cancellationToken)
        => Task.FromResult(ChatWebhookUrl.Refresh(connection));

    internal static bool IsDiscordWebhookUrl(Uri uri)
    {
        var host = uri.Host.ToLowerInvariant();
        // The host is compared in lower case. discord.com, discordapp.com and any subdomain such
        // as canary.discord.com pass, while otherdiscord.com fails because the suffix match needs
        // the leading dot. The path must also contain /api/ and /webhooks/, ignoring case.
        return (host == "discord.com" || host == "discordapp.com" || host.EndsWith(".discord.com", StringComparison.Ordinal) || host.EndsWith(".discordapp.com", StringComparison.Ordinal)) &&
               uri.AbsolutePath.Contains("/api/", StringComparison.OrdinalIgnoreCase) &&
               uri.AbsolutePath.Contains("/webhooks/", StringComparison.OrdinalIgnoreCase);
    }
}
