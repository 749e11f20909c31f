/*
 * Plugs Google Chat into the shared chat-webhook adapter base by supplying its integration code,
 * display name and message renderer.
 */
using Microsoft.Extensions.Logging;

namespace CYVITIX.Integration.Adapters.GoogleChat;

public sealed class GoogleChatAdapter(IHttpClientFactory httpClientFactory, ILogger<GoogleChatAdapter> logger)
    : ChatWebhookAdapterBase(httpClientFactory, logger)
{
    public override string Code => "google-chat";
    protected override string ProviderName => "Google Chat";
    internal override object Render(ChatMessage message) => GoogleChatMessageRenderer.Render(message);
}
