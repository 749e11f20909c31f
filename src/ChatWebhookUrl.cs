using CYVITIX.Integration.Core.Entities;
using CYVITIX.Integration.Core.Models.Auth;

namespace CYVITIX.Integration.Adapters;

/// <summary>
/// Shared validation for incoming-webhook style chat integrations.
/// </summary>
/// <remarks>
/// Slack, Google Chat, and Microsoft Teams all expose one secret URL that anyone
/// can post to. The URL must be an absolute https:// URL and, where the provider
/// supplies a host check, point at that provider.
///
/// Keep this behavior in one place so new chat providers reject the same set of
/// bad inputs without copying the same guard again.
/// </remarks>
internal static class ChatWebhookUrl
{
    /// <summary>
    /// Validates a webhook URL submitted from OAuth setup.
    /// </summary>
    /// <param name="provider">User-facing provider name for error messages, e.g. "Slack".</param>
    /// <param name="isAllowedHost">Optional host check, e.g. <c>hooks.slack.com</c>.</param>
    /// <param name="hostHint">Expected host text shown in the error, e.g. "*.slack.com".</param>
    public static TokenBundle Complete(
        AuthCompleteRequest request,
        string provider,
        Func<Uri, bool>? isAllowedHost = null,
        string? hostHint = null)
    {
        // WebhookTargetUrl takes priority, with InstanceUrl as the fallback; trimmed before
        // validation.
        var raw = (request.WebhookTargetUrl ?? request.InstanceUrl)?.Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new InvalidOperationException($"{provider} webhook URL is required");
        }

        // Relative URLs and http are rejected; only https passes.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException($"{provider} webhook URL must be an absolute https:// URL");
        }

        // Without a host check, any https host is accepted.
        if (isAllowedHost is not null && !isAllowedHost(uri))
        {
            var hint = hostHint is null ? string.Empty : $" (expected {hostHint})";
            throw new InvalidOperationException($"This does not look like a {provider} incoming webhook URL{hint}");
        }

        // The trimmed raw string is stored unchanged, and the host serves as the account id.
        return new TokenBundle
        {
            InstanceUrl = raw,
            ExternalAccountId = uri.Host,
        };
    }

    /// <summary>Credentials are static for webhooks; refresh simply echoes stored values.</summary>
    public static TokenBundle Refresh(TenantIntegration connection) => new()
    {
        InstanceUrl = connection.InstanceUrl,
        ExternalAccountId = connection.ExternalAccountId,
    };
}
