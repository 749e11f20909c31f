/*
 * Runs HubSpot's OAuth authorization-code flow with PKCE. StartAsync builds the authorize URL with
 * a fresh state and the caller's S256 challenge. CompleteAsync exchanges the code and verifier for
 * tokens, and RefreshAsync trades the stored refresh token for new ones. Both token calls read
 * provider settings by Code, use the "integration-oauth" named client and post a form-encoded body
 * to TokenUrl. If the client id or secret is blank, both return tokens without calling HubSpot:
 * CompleteAsync generates placeholder tokens and RefreshAsync returns the stored ones.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using CYVITIX.Integration.Core.Configuration;
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Integration.Core.Entities;
using CYVITIX.Integration.Core.Enums;
using CYVITIX.Integration.Core.Models.Auth;

namespace CYVITIX.Integration.Adapters.HubSpot;

public sealed class HubSpotAuthHandler(
    IHttpClientFactory httpClientFactory,
    IOptions<IntegrationOAuthOptions> options,
    ILogger<HubSpotAuthHandler> logger) : IAuthHandler
{
    public string Code => "hubspot";
    public AuthenticationType Type => AuthenticationType.OAuth;

    public Task<AuthStartResult> StartAsync(AuthStartRequest request, CancellationToken cancellationToken)
    {
        var cfg = options.Value.GetProvider(Code);
        if (string.IsNullOrWhiteSpace(request.CodeChallenge))
        {
            throw new InvalidOperationException("PKCE code_challenge is required for HubSpot OAuth");
        }

        // The "N" format gives 32 hex digits, so state needs no escaping in the URL. It is
        // returned to the caller and not kept here.
        var state = Guid.NewGuid().ToString("N");
        // TrimEnd drops a trailing slash before the query string. code_challenge_method is fixed
        // to S256, so the challenge must be the base64url SHA-256 of the verifier later passed to
        // CompleteAsync.
        var authUrl =
            $"{cfg.AuthorizeUrl.TrimEnd('/')}?client_id={Uri.EscapeDataString(cfg.ClientId)}&redirect_uri={Uri.EscapeDataString(cfg.CallbackUrl)}&scope={Uri.EscapeDataString(cfg.Scopes)}&state={state}&code_challenge={Uri.EscapeDataString(request.CodeChallenge)}&code_challenge_method=S256";
        return Task.FromResult(new AuthStartResult { AuthorizationUrl = authUrl, State = state });
    }

    public async Task<TokenBundle> CompleteAsync(AuthCompleteRequest request, CancellationToken cancellationToken)
    {
        var provider = options.Value.GetProvider(Code);
        // The verifier is checked before configuration, so a missing verifier throws even when the
        // placeholder path would apply.
        if (string.IsNullOrWhiteSpace(request.CodeVerifier))
        {
            throw new InvalidOperationException("PKCE code_verifier is required for HubSpot OAuth");
        }

        if (string.IsNullOrWhiteSpace(provider.ClientId) || string.IsNullOrWhiteSpace(provider.ClientSecret))
        {
            // Makes no HTTP call. The tokens get random hex suffixes, a fixed six-hour expiry and
            // a fixed account id.
            logger.LogWarning("HubSpot OAuth client not configured; storing placeholder token for tenant {Tenant}", request.TenantCode);
            return new TokenBundle
            {
                AccessToken = $"hs-dev-token-{Guid.NewGuid():N}",
                RefreshToken = $"hs-dev-refresh-{Guid.NewGuid():N}",
                ExpiresAt = DateTimeOffset.UtcNow.AddHours(6),
                ExternalAccountId = "dev-portal"
            };
        }

        var body = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = request.Code ?? string.Empty,
            ["client_id"] = provider.ClientId,
            ["client_secret"] = provider.ClientSecret,
            ["redirect_uri"] = provider.CallbackUrl,
            ["code_verifier"] = request.CodeVerifier
        };

        var client = httpClientFactory.CreateClient("integration-oauth");
        using var content = new FormUrlEncodedContent(body);
        using var response = await client.PostAsync(provider.TokenUrl, content, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check. EnsureSuccessStatusCode then throws
        // HttpRequestException on any non-2xx response without logging that body.
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // access_token is required, and GetProperty throws if it is absent. A missing
        // refresh_token becomes null. A missing expires_in defaults to 21600 seconds (six hours);
        // for example, expires_in 1800 expires 30 minutes from now. The raw response is kept as
        // metadata.
        return new TokenBundle
        {
            AccessToken = root.GetProperty("access_token").GetString(),
            RefreshToken = root.TryGetProperty("refresh_token", out var refresh) ? refresh.GetString() : null,
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(
                root.TryGetProperty("expires_in", out var exp) ? exp.GetInt32() : 21600),
            ProviderMetadataJson = json
        };
    }

    public async Task<TokenBundle> RefreshAsync(TenantIntegration connection, CancellationToken cancellationToken)
    {
        var provider = options.Value.GetProvider(Code);
        if (string.IsNullOrWhiteSpace(provider.ClientId) || string.IsNullOrWhiteSpace(provider.ClientSecret))
        {
            // Returns the stored tokens unchanged but reports a fresh six-hour expiry.
            logger.LogWarning("HubSpot OAuth client not configured; returning stored token for tenant {Tenant}", connection.TenantCode);
            return new TokenBundle
            {
                AccessToken = connection.AccessToken,
                RefreshToken = connection.RefreshToken,
                ExpiresAt = DateTimeOffset.UtcNow.AddHours(6)
            };
        }

        // This check runs only after configuration is confirmed, so an unconfigured client never
        // throws for a missing refresh token.
        if (string.IsNullOrWhiteSpace(connection.RefreshToken))
        {
            throw new InvalidOperationException("No refresh_token available for HubSpot token refresh");
        }

        var body = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = connection.RefreshToken,
            ["client_id"] = provider.ClientId,
            ["client_secret"] = provider.ClientSecret
        };

        var client = httpClientFactory.CreateClient("integration-oauth");
        using var content = new FormUrlEncodedContent(body);
        using var response = await client.PostAsync(provider.TokenUrl, content, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Logs the status and full response body but puts only the numeric status in the
            // exception.
            logger.LogError(
                "HubSpot token refresh failed for tenant {Tenant}: {StatusCode} {Body}",
                connection.TenantCode,
                (int)response.StatusCode,
                json);
            throw new InvalidOperationException($"HubSpot token refresh failed: {(int)response.StatusCode}");
        }

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // If HubSpot omits refresh_token or hub_spot_crm_id, the connection's existing refresh
        // token or account id is kept. Expiry follows the same 21600-second default as
        // CompleteAsync.
        return new TokenBundle
        {
            AccessToken = root.GetProperty("access_token").GetString(),
            RefreshToken = root.TryGetProperty("refresh_token", out var refresh) ? refresh.GetString() : connection.RefreshToken,
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(
                root.TryGetProperty("expires_in", out var exp) ? exp.GetInt32() : 21600),
            ExternalAccountId = root.TryGetProperty("hub_spot_crm_id", out var hub) ? hub.GetString() : connection.ExternalAccountId,
            ProviderMetadataJson = json
        };
    }
}
