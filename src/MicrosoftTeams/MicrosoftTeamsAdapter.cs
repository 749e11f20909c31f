using Microsoft.Extensions.Logging;

namespace CYVITIX.Integration.Adapters.MicrosoftTeams;

/// <summary>
/// Forwards notifications to a Microsoft Teams channel through a Power
/// Automate Workflow webhook URL.
/// </summary>
public sealed class MicrosoftTeamsAdapter : ChatWebhookAdapterBase
{
    public const string IntegrationCode = "microsoft-teams";

    public MicrosoftTeamsAdapter(IHttpClientFactory httpClientFactory, ILogger<MicrosoftTeamsAdapter> logger)
        : base(httpClientFactory, logger)
    {
    }

    public override string Code => IntegrationCode;

    protected override string ProviderName => "Microsoft Teams";

    /// <summary>
    /// Teams-specific payload shaping lives in TeamsMessageRenderer; delivery itself is handled by
    /// the base class.
    /// </summary>
    internal override object Render(ChatMessage message) => TeamsMessageRenderer.Render(message);
}
