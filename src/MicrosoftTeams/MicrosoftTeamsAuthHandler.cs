/*
 * Validates Microsoft Teams channel webhook URLs for connecting. There is no OAuth start step.
 * Completion hands the request to ChatWebhookUrl.Complete together with a host check, and refresh
 * defers to ChatWebhookUrl.Refresh on the stored connection.
 */
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Integration.Core.Entities;
using CYVITIX.Integration.Core.Enums;
using CYVITIX.Integration.Core.Models.Auth;

namespace CYVITIX.Integration.Adapters.MicrosoftTeams;

public sealed class MicrosoftTeamsAuthHandler : IAuthHandler
{
    private static readonly string[] AllowedHostSuffixes = { ".logic.azure.com", ".environment.api.powerplatform.com", ".powerautomate.com", ".webhook.office.com", ".office.com" };

    public string Code => "microsoft-teams";
    public AuthenticationType Type => AuthenticationType.WebhookUrl;

    public Task<AuthStartResult> StartAsync(AuthStartRequest request, CancellationToken cancellationToken)
        => throw new InvalidOperationException("Microsoft Teams uses a channel webhook URL, not OAuth start");

    public Task<TokenBundle> CompleteAsync(AuthCompleteRequest request, CancellationToken cancellationToken)
        => Task.FromResult(ChatWebhookUrl.Complete(request, "Microsoft Teams", IsTeamsWebhookHost, "a Teams Workflows or webhook.office.com URL"));

    public Task<TokenBundle> RefreshAsync(TenantIntegration connection, CancellationToken cancellationToken)
        => Task.FromResult(ChatWebhookUrl.Refresh(connection));

    /// <summary>
    /// Matches by case-insensitive suffix including the leading dot, so
    /// prod-12.westus.logic.azure.com passes while logic.azure.com itself or notlogic.azure.com
    /// fails. Only the host is checked here, not scheme, port or path.
    /// </summary>
    internal static bool IsTeamsWebhookHost(Uri uri) =>
        AllowedHostSuffixes.Any(suffix => uri.Host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
}
