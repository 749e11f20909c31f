namespace CYVITIX.Integration.Core.Configuration;

/// <summary>
/// The OAuth clients of the providers, bound by the host from the "IntegrationOAuth" settings
/// section, e.g. IntegrationOAuth:Providers:hubspot:ClientId.
/// </summary>
public sealed class IntegrationOAuthOptions
{
    public const string SectionName = "IntegrationOAuth";

    /// <summary>Settings per provider code; codes ignore case.</summary>
    public Dictionary<string, IntegrationOAuthProviderOptions> Providers { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The provider's settings, or blank settings when it has none.</summary>
    public IntegrationOAuthProviderOptions GetProvider(string code)
        => Providers.TryGetValue(code, out var provider) ? provider : new IntegrationOAuthProviderOptions();
}

/// <summary>One provider's OAuth client.</summary>
public sealed class IntegrationOAuthProviderOptions
{
    public string ClientId { get; set; } = string.Empty;

    public string ClientSecret { get; set; } = string.Empty;

    public string AuthorizeUrl { get; set; } = string.Empty;

    public string TokenUrl { get; set; } = string.Empty;

    public string CallbackUrl { get; set; } = string.Empty;

    /// <summary>Space-separated scopes asked for at sign-in.</summary>
    public string Scopes { get; set; } = string.Empty;
}
