namespace CYVITIX.Integration.Core.Entities;

/// <summary>
/// One tenant's stored connection to a provider, with the credentials its auth handler returned.
/// </summary>
public sealed class TenantIntegration
{
    public Guid Id { get; set; }

    public string? TenantCode { get; set; }

    public string? DisplayName { get; set; }

    public string? AccessToken { get; set; }

    public string? RefreshToken { get; set; }

    public string? ApiKey { get; set; }

    /// <summary>The provider's base URL, or the webhook URL for webhook connections.</summary>
    public string? InstanceUrl { get; set; }

    public string? ExternalAccountId { get; set; }

    public string? WebhookSigningSecret { get; set; }

    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }

    /// <summary>Country calling code applied by the Default phone normalization, e.g. "+1".</summary>
    public string? DefaultCountryCode { get; set; }
}
