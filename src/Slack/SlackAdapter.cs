/*
 * Slack chat-webhook adapter: delivery comes from ChatWebhookAdapterBase, and this class adds only
 * the code, the provider display name and Slack-specific message rendering.
 */
using Microsoft.Extensions.Logging;

namespace CYVITIX.Integration.Adapters.Slack;

public sealed class SlackAdapter(
    IHttpClientFactory httpClientFactory,
    ILogger<SlackAdapter> logger)
    : ChatWebhookAdapterBase(httpClientFactory, logger)
{
    public override string Code => "slack";

    protected override string ProviderName => "Slack";

    internal override object Render(ChatMessage message) => SlackMessageRenderer.Render(message);
}
