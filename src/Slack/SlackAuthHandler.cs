/*
 * Handles connection setup for Slack, where the credential is an incoming webhook URL rather than
 * a token from a redirect flow. Completion and refresh both delegate to ChatWebhookUrl, and
 * completion passes the host check below.
 */
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Integration.Core.Entities;
using CYVITIX.Integration.Core.Enums;
using CYVITIX.Integration.Core.Models.Auth;

namespace CYVITIX.Integration.Adapters.Slack;

public sealed class SlackAuthHandler : IAuthHandler
{
    public string Code => "slack";

    public AuthenticationType Type => AuthenticationType.OAuth;

    public Task<AuthStartResult> StartAsync(AuthStartRequest request, CancellationToken cancellationToken)
        => throw new InvalidOperationException("Slack uses an incoming webhook URL, not OAuth start");

    public Task<TokenBundle> CompleteAsync(AuthCompleteRequest request, CancellationToken cancellationToken)
        => Task.FromResult(ChatWebhookUrl.Complete(request, "Slack", IsSlackWebhookHost, "https://hooks.slack.com/services/…"));

    public Task<TokenBundle> RefreshAsync(TenantIntegration connection, CancellationToken cancellationToken)
        => Task.FromResult(ChatWebhookUrl.Refresh(connection));

    /// <summary>
    /// Accepts only these two exact hosts, compared case-insensitively, so any other host or
    /// subdomain returns false.
    /// </summary>
    internal static bool IsSlackWebhookHost(Uri uri)
        => uri.Host.Equals("hooks.slack.com", StringComparison.OrdinalIgnoreCase)
           || uri.Host.Equals("hooks.slack-gov.com", StringComparison.OrdinalIgnoreCase);
}
