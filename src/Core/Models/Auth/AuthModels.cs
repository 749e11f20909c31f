namespace CYVITIX.Integration.Core.Models.Auth;

/// <summary>What the host sends to start a browser sign-in.</summary>
public sealed class AuthStartRequest
{
    /// <summary>The PKCE S256 code challenge.</summary>
    public string? CodeChallenge { get; init; }
}

/// <summary>Where to send the user to sign in, and the state that comes back.</summary>
public sealed class AuthStartResult
{
    public string AuthorizationUrl { get; init; } = string.Empty;

    public string State { get; init; } = string.Empty;
}

/// <summary>What the user entered, or the provider sent back, to complete a connection.</summary>
public sealed class AuthCompleteRequest
{
    public string? TenantCode { get; init; }

    /// <summary>The authorization code from the sign-in redirect.</summary>
    public string? Code { get; init; }

    public string? CodeVerifier { get; init; }

    public string? InstanceUrl { get; init; }

    public string? WebhookTargetUrl { get; init; }

    public string? WebhookSigningSecret { get; init; }

    public string? ClientId { get; init; }

    public string? ClientSecret { get; init; }
}

/// <summary>The credentials a connection stores after it completes or refreshes.</summary>
public sealed class TokenBundle
{
    public string? AccessToken { get; init; }

    public string? RefreshToken { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    public string? InstanceUrl { get; init; }

    public string? ExternalAccountId { get; init; }

    public string? ProviderMetadataJson { get; init; }

    public string? WebhookSigningSecret { get; init; }

    public string? ClientId { get; init; }

    public string? ClientSecret { get; init; }
}
