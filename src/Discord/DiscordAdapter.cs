/*
 * Plugs Discord into the shared chat-webhook adapter base by supplying its integration code,
 * display name and message renderer. DiscordAuthHandler reuses the same code constant.
 */
using Microsoft.Extensions.Logging;

namespace CYVITIX.Integration.Adapters.Discord;

public sealed class DiscordAdapter(IHttpClientFactory httpClientFactory, ILogger<DiscordAdapter> logger)
    : ChatWebhookAdapterBase(httpClientFactory, logger)
{
    public const string IntegrationCode = "discord";

    public override string Code => IntegrationCode;
    protected override string ProviderName => "Discord";
    internal override object Render(ChatMessage message) => DiscordMessageRenderer.Render(message);
}
