/*
 * Connects Salesforce orgs with the client credentials grant against the org's My Domain token
 * endpoint and keeps their access tokens current. CompleteAsync trims the app credentials,
 * validates the user-entered URL through ValidateMyDomain and posts the grant. RefreshAsync
 * repeats that grant from credentials stored on the connection. For connections that hold only a
 * refresh token, it falls back to the refresh_token grant with app-wide configured credentials.
 * Both grants go through PostTokenRequestAsync, which turns transport failures and error responses
 * into IntegrationConnectException with readable messages, and expiry comes from expires_in or
 * defaults to one hour.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;
using CYVITIX.Integration.Core.Configuration;
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Integration.Core.Entities;
using CYVITIX.Integration.Core.Enums;
using CYVITIX.Integration.Core.Models.Auth;

namespace CYVITIX.Integration.Adapters.Salesforce;

public sealed class SalesforceAuthHandler : IAuthHandler
{
    private const string TokenPath = "/services/oauth2/token";

    // Host suffixes that identify a salesforce.com instance endpoint (login.salesforce.com and
    // test.salesforce.com are the shared login hosts, which are not single-org Client Credentials
    // endpoints and are rejected when validating a My Domain URL).
    private static readonly string[] AllowedSalesforceHostSuffixes =
    {
        ".salesforce.com",
        ".force.com",
        ".salesforce.mil",
        ".cloudforce.com"
    };

    /// <summary>
    /// Both hosts end in .salesforce.com and so survive NormaliseSalesforceBaseUrl;
    /// ValidateMyDomain refuses them in a separate, case-insensitive check. RefreshAsync only
    /// normalises, so this list is not consulted there.
    /// </summary>
    private static readonly string[] SharedLoginHosts = { "login.salesforce.com", "test.salesforce.com" };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptions<IntegrationOAuthOptions> _options;
    private readonly ILogger<SalesforceAuthHandler> _logger;

    public SalesforceAuthHandler(IHttpClientFactory httpClientFactory,
        IOptions<IntegrationOAuthOptions> options,
        ILogger<SalesforceAuthHandler> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _logger = logger;
    }

    public string Code => "salesforce";
    public AuthenticationType Type => AuthenticationType.OAuth2AuthorizationCode;

    // Salesforce connects with a client-credentials app (External Client App), not the in-app
    // browser Authorization Code flow; CompleteAsync below exchanges the Client ID/Secret directly.
    public Task<AuthStartResult> StartAsync(AuthStartRequest request, CancellationToken cancellationToken)
        => throw new InvalidOperationException("Salesforce connects with your External Client App's Client ID and Secret, not browser sign-in");

    public async Task<TokenBundle> CompleteAsync(AuthCompleteRequest request, CancellationToken cancellationToken)
    {
        // Both values are trimmed before the blank check and returned trimmed, so whitespace
        // pasted around them never reaches the token request.
        var clientId = request.ClientId?.Trim();
        var clientSecret = request.ClientSecret?.Trim();
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
        {
            throw new IntegrationConnectException("Client ID and Client Secret are required");
        }

        var myDomain = ValidateMyDomain(request.InstanceUrl);

        // The trimmed credentials are returned with the token below; RefreshAsync takes its
        // client-credentials path only when a connection carries both of them.
        var token = await RequestClientCredentialsTokenAsync(myDomain, clientId, clientSecret, request.TenantCode, cancellationToken)
            .ConfigureAwait(false);

        // Reuse the validated My Domain URL as the instance URL (the access token response
        // carries an equivalent instance_url, which becomes the stored URL when present).
        return new TokenBundle
        {
            AccessToken = token.AccessToken,
            RefreshToken = null,
            ExpiresAt = token.ExpiresAt,
            InstanceUrl = token.InstanceUrl ?? myDomain,
            ExternalAccountId = token.ExternalAccountId,
            ProviderMetadataJson = token.ProviderMetadataJson,
            ClientId = clientId,
            ClientSecret = clientSecret
        };
    }

    public async Task<TokenBundle> RefreshAsync(TenantIntegration connection, CancellationToken cancellationToken)
    {
        // New connections: client credentials cannot issue a refresh token, so the stored app
        // credentials are used to mint a fresh access token at the connection's instance URL.
        if (!string.IsNullOrWhiteSpace(connection.ClientId) && !string.IsNullOrWhiteSpace(connection.ClientSecret))
        {
            var baseUrl = NormaliseSalesforceBaseUrl(connection.InstanceUrl)
                ?? throw new InvalidOperationException("Salesforce connection has no valid My Domain URL; reconnect it");

            var token = await RequestClientCredentialsTokenAsync(
                    baseUrl, connection.ClientId, connection.ClientSecret, connection.TenantCode, cancellationToken)
                .ConfigureAwait(false);

            // RefreshToken is left unset, and the account id keeps its stored value when the
            // response has no id field.
            return new TokenBundle
            {
                AccessToken = token.AccessToken,
                ExpiresAt = token.ExpiresAt,
                InstanceUrl = token.InstanceUrl ?? connection.InstanceUrl,
                ExternalAccountId = token.ExternalAccountId ?? connection.ExternalAccountId,
                ProviderMetadataJson = token.ProviderMetadataJson
            };
        }

        // Reached whenever either stored credential is blank, which covers connections holding
        // only a refresh token.
        return await RefreshLegacyConnectionAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    // Connections created with the old Salesforce sign-in flow hold a refresh token instead of
    // app credentials. Keep minting through the refresh grant until those connections are reconnected.
    private async Task<TokenBundle> RefreshLegacyConnectionAsync(TenantIntegration connection, CancellationToken cancellationToken)
    {
        // The refresh grant authenticates with these configured provider credentials for the
        // salesforce code, not with per-connection ones.
        var options = _options.Value.GetProvider(Code);
        if (string.IsNullOrWhiteSpace(connection.RefreshToken))
        {
            throw new InvalidOperationException("Salesforce connection has no credentials; reconnect it with your External Client App");
        }

        if (string.IsNullOrWhiteSpace(options.ClientId) || string.IsNullOrWhiteSpace(options.ClientSecret))
        {
            throw new InvalidOperationException(
                "This Salesforce connection uses the old sign-in method and IntegrationOAuth:Providers:salesforce is not configured; reconnect it with your External Client App");
        }

        var baseUrl = NormaliseSalesforceBaseUrl(connection.InstanceUrl);
        var tokenUrl = baseUrl is null ? options.TokenUrl : baseUrl + TokenPath;

        var form = new Dictionary<string, string?>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = connection.RefreshToken,
            ["client_id"] = options.ClientId,
            ["client_secret"] = options.ClientSecret
        };

        var root = await PostTokenRequestAsync(tokenUrl, form, connection.TenantCode, "refresh", cancellationToken)
            .ConfigureAwait(false);

        // Each field falls back to the connection's stored value when the response omits it, so a
        // response without refresh_token keeps the existing one. The whole raw response is kept as
        // metadata here.
        return new TokenBundle
        {
            AccessToken = root.GetProperty("access_token").GetString(),
            RefreshToken = root.TryGetProperty("refresh_token", out var refreshToken) ? refreshToken.GetString() : connection.RefreshToken,
            InstanceUrl = root.TryGetProperty("instance_url", out var instanceUrl) ? instanceUrl.GetString() : connection.InstanceUrl,
            ExpiresAt = ParseSalesforceExpiry(root),
            ExternalAccountId = root.TryGetProperty("id", out var id) ? id.GetString() : connection.ExternalAccountId,
            ProviderMetadataJson = root.GetRawText()
        };
    }

    /// <summary>
    /// Requests an access token from the org's My Domain token endpoint using the
    /// client credentials grant (External Client App "run as" user flow).
    /// </summary>
    private async Task<TokenBundle> RequestClientCredentialsTokenAsync(
        string myDomainBaseUrl, string clientId, string clientSecret, string? tenantCode, CancellationToken cancellationToken)
    {
        var form = new Dictionary<string, string?>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = clientId,
            ["client_secret"] = clientSecret
        };

        var root = await PostTokenRequestAsync(myDomainBaseUrl + TokenPath, form, tenantCode, "client credentials", cancellationToken)
            .ConfigureAwait(false);

        // Only instance_url, id, scope and token_type are kept, plus a fixed grant marker, so
        // metadata from this grant is a reduced object; absent fields serialise as null.
        var providerMetadata = new Dictionary<string, string?>
        {
            ["instance_url"] = root.TryGetProperty("instance_url", out var instance) ? instance.GetString() : null,
            ["id"] = root.TryGetProperty("id", out var id) ? id.GetString() : null,
            ["scope"] = root.TryGetProperty("scope", out var scope) ? scope.GetString() : null,
            ["token_type"] = root.TryGetProperty("token_type", out var tokenType) ? tokenType.GetString() : null,
            ["grant"] = "client_credentials"
        };

        // GetProperty throws KeyNotFoundException if a success response lacks access_token.
        // instance_url is normalised like user input, and when that yields null the My Domain base
        // that was posted to is kept.
        return new TokenBundle
        {
            AccessToken = root.GetProperty("access_token").GetString(),
            InstanceUrl = NormaliseSalesforceBaseUrl(providerMetadata["instance_url"]) ?? myDomainBaseUrl,
            ExternalAccountId = providerMetadata["id"],
            ExpiresAt = ParseSalesforceExpiry(root),
            ProviderMetadataJson = JsonSerializer.Serialize(providerMetadata)
        };
    }

    private async Task<JsonElement> PostTokenRequestAsync(
        string tokenUrl, Dictionary<string, string?> form, string? tenantCode, string grantName, CancellationToken cancellationToken)
    {
        // The form dictionary is sent URL-encoded through the named integration-oauth client.
        var httpClient = _httpClientFactory.CreateClient("integration-oauth");
        using var content = new FormUrlEncodedContent(form);
        HttpResponseMessage response;
        try
        {
            response = await httpClient.PostAsync(tokenUrl, content, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException, such as DNS, TLS or connection errors, is mapped to a
            // connect error; cancellation and timeout exceptions propagate unchanged.
            _logger.LogWarning(ex, "Salesforce {Grant} token request to {TokenUrl} failed for tenant {Tenant}", grantName, tokenUrl, tenantCode);
            throw new IntegrationConnectException("Could not reach Salesforce at this My Domain URL. Check the URL and try again.", ex);
        }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The log records the raw OAuth error, description and status code, while the
                // thrown message is the friendly mapping with the raw text appended.
                var (error, description) = ReadSalesforceError(body);
                _logger.LogError(
                    "Salesforce {Grant} token request failed for tenant {Tenant} at {TokenUrl}: {StatusCode} {Error} {Description}",
                    grantName, tenantCode, tokenUrl, (int)response.StatusCode, error, description);
                throw new IntegrationConnectException(FriendlyTokenError(error, description));
            }

            using var document = JsonDocument.Parse(body);
            // Clone detaches the root from the document, which is disposed when this method
            // returns; returning RootElement directly would throw ObjectDisposedException once
            // read.
            return document.RootElement.Clone();
        }
    }

    /// <summary>
    /// Maps Salesforce token-endpoint OAuth errors to plain-English connect messages.
    /// The raw Salesforce error and description are appended for support.
    /// </summary>
    private static string FriendlyTokenError(string? error, string? description)
    {
        // raw joins the non-blank parts with ": ". For example, error invalid_client with no
        // description gives invalid_client, appended as (Salesforce: invalid_client). With neither
        // part present, the friendly text stands alone.
        var raw = string.Join(": ", new[] { error, description }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // Arms are tried in order, with case-insensitive substring matching on the description. An
        // invalid_grant description mentioning client credentials or not supported wins over one
        // mentioning user. For example, "user hasn't approved this consumer" reaches the Run As
        // message.
        var friendly = error switch
        {
            "invalid_client_id" or "invalid_client"
                => "Salesforce did not accept the Client ID or Secret. Copy them again from the External Client App (Settings > OAuth Settings > Consumer Key and Secret).",
            "invalid_grant" when description?.ToLowerInvariant().Contains("client credentials") == true
                    || description?.ToLowerInvariant().Contains("not supported") == true
                => "Client Credentials Flow is not enabled for this app. In the External Client App, enable Client Credentials Flow and set a Run As user.",
            "unsupported_grant_type"
                => "Client Credentials Flow is not enabled for this app. In the External Client App, enable Client Credentials Flow and set a Run As user.",
            "invalid_grant" when description?.ToLowerInvariant().Contains("user") == true
                => "The app's Run As user is missing or inactive. Set an active Run As user in the External Client App policies.",
            "invalid_request" when description?.ToLowerInvariant().Contains("domain") == true
                => "Use the org's My Domain URL, for example https://yourcompany.my.salesforce.com.",
            _ => "Salesforce rejected the connection."
        };

        return string.IsNullOrEmpty(raw) ? friendly : $"{friendly} (Salesforce: {raw})";
    }

    /// <summary>
    /// Validates and normalises the user-entered My Domain URL. Rejects empty, non-HTTPS,
    /// userinfo-bearing, or non-default-port URLs, hosts outside the allowed
    /// salesforce.com suffixes, and the shared login hosts.
    /// </summary>
    internal static string ValidateMyDomain(string? url)
    {
        var trimmed = url?.Trim();
        if (!string.IsNullOrEmpty(trimmed) && !trimmed.Contains("://", StringComparison.Ordinal))
        {
            trimmed = "https://" + trimmed;
        }

        var normalised = NormaliseSalesforceBaseUrl(trimmed);
        if (normalised is null)
        {
            throw new IntegrationConnectException("Enter the org's My Domain URL, for example https://yourcompany.my.salesforce.com (Salesforce Setup > My Domain)");
        }

        var host = new Uri(normalised).Host;
        if (SharedLoginHosts.Contains(host, StringComparer.OrdinalIgnoreCase))
        {
            throw new IntegrationConnectException(
                $"{host} cannot be used with Client Credentials. Enter the org's My Domain URL, for example https://yourcompany.my.salesforce.com");
        }

        return normalised;
    }

    internal static string? NormaliseSalesforceBaseUrl(string? url)
    {
        // Returns null instead of throwing so each caller chooses between an error message and a
        // fallback endpoint.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }

        if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) || !uri.IsDefaultPort)
        {
            return null;
        }

        var host = uri.IdnHost.ToLowerInvariant();
        foreach (var suffix in AllowedSalesforceHostSuffixes)
        {
            if (host.EndsWith(suffix, StringComparison.Ordinal))
            {
                return $"https://{host}";
            }
        }

        return null;
    }

    private static (string? Error, string? Description) ReadSalesforceError(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            return (
                root.TryGetProperty("error", out var error) ? error.GetString() : null,
                root.TryGetProperty("error_description", out var description) ? description.GetString() : null);
        }
        catch (JsonException)
        {
            // Bodies that are not JSON, including an empty body or an HTML page, yield (null,
            // null), which FriendlyTokenError maps to the generic rejection message.
            return (null, null);
        }
    }

    /// <summary>
    /// Uses expires_in from the token response when present; otherwise falls back to the
    /// standard one-hour lifetime.
    /// </summary>
    private static DateTimeOffset ParseSalesforceExpiry(JsonElement root)
    {
        // When expires_in is present as an integer such as 7200, expiry is now plus two hours;
        // when it is absent, one hour from now is used.
        if (root.TryGetProperty("expires_in", out var expiresIn) && expiresIn.TryGetInt32(out var seconds))
        {
            return DateTimeOffset.UtcNow.AddSeconds(seconds);
        }

        return DateTimeOffset.UtcNow.AddHours(1);
    }
}
