/*
 * Exercises the HubSpot and Salesforce auth handlers' sign-in, token exchange and refresh against
 * a recording token endpoint. Each test builds a provider with TestHost, passing IntegrationOAuth
 * settings where needed, then calls StartAsync, CompleteAsync or RefreshAsync. It checks the
 * returned token bundle, the thrown exception, and the form body the handler captured. HubSpot
 * uses app-level client settings with a PKCE code flow. Salesforce takes client credentials per
 * connection and uses app settings only for a stored refresh token. Several tests also check that
 * invalid input is refused before any request reaches the endpoint.
 */
using System.Net;
using System.Text.Json;
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Integration.Core.Entities;
using CYVITIX.Integration.Core.Models.Auth;

namespace IntegrationAdapters.Tests;

public class OAuthTests
{
    /// <summary>
    /// Serves both as the configured token URL and as the exact URL the exchange must post to.
    /// </summary>
    private const string TokenUrl = "https://auth.example.test/oauth/v1/token";
    /// <summary>
    /// A valid My Domain origin: https, one org host under my.salesforce.com, with no port and no
    /// user info.
    /// </summary>
    private const string MyDomain = "https://acme.my.salesforce.com";

    /// <summary>
    /// HubSpot app settings. The space-separated Scopes value must appear in the authorize URL
    /// joined with %20.
    /// </summary>
    private static readonly Dictionary<string, string?> HubSpotSettings = new()
    {
        ["IntegrationOAuth:Providers:HubSpot:ClientId"] = "cid",
        ["IntegrationOAuth:Providers:HubSpot:ClientSecret"] = "csecret",
        ["IntegrationOAuth:Providers:HubSpot:AuthorizeUrl"] = "https://auth.example.test/oauth/authorize/",
        ["IntegrationOAuth:Providers:HubSpot:TokenUrl"] = TokenUrl,
        ["IntegrationOAuth:Providers:HubSpot:CallbackUrl"] = "https://host.example.test/cb",
        ["IntegrationOAuth:Providers:HubSpot:Scopes"] = "crm.objects.contacts.read crm.objects.contacts.write",
    };

    /// <summary>
    /// Answers every request with the same status and JSON.
    /// </summary>
    private static RecordingHandler TokenEndpoint(HttpStatusCode status, string json) => new((_, _) => RecordingHandler.Json(status, json));

    /// <summary>
    /// Turns a url-encoded form body into a dictionary, turning '+' into a space before unescaping.
    /// A repeated key makes ToDictionary throw, so a duplicated field fails the test.
    /// </summary>
    private static Dictionary<string, string> Form(string body)
        => body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));

    [Fact]
    public async Task HubSpot_sign_in_sends_the_pkce_challenge_and_exchanges_the_code()
    {
        var handler = TokenEndpoint(HttpStatusCode.OK, """{"access_token":"at","refresh_token":"rt","expires_in":1800}""");
        using var services = TestHost.Build(handler, HubSpotSettings);
        var auth = services.AuthHandler("hubspot");

        // "chal+/=" checks that the challenge is percent-encoded as chal%2B%2F%3D. The state is
        // made by the handler and read back from start.
        var start = await auth.StartAsync(new AuthStartRequest { CodeChallenge = "chal+/=" }, default);
        // The configured authorize URL loses its trailing slash before the query, and the method
        // is S256.
        Assert.Equal(
            $"https://auth.example.test/oauth/authorize?client_id=cid&redirect_uri=https%3A%2F%2Fhost.example.test%2Fcb&scope=crm.objects.contacts.read%20crm.objects.contacts.write&state={start.State}&code_challenge=chal%2B%2F%3D&code_challenge_method=S256",
            start.AuthorizationUrl);
        // A start without a code challenge is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.StartAsync(new AuthStartRequest(), default));

        var bundle = await auth.CompleteAsync(new AuthCompleteRequest { Code = "code-1", CodeVerifier = "verifier" }, default);
        Assert.Equal(("at", "rt"), (bundle.AccessToken, bundle.RefreshToken));
        // expires_in 1800 becomes an absolute time, and the range leaves room for time spent in
        // the call.
        Assert.InRange(bundle.ExpiresAt!.Value, DateTimeOffset.UtcNow.AddSeconds(1700), DateTimeOffset.UtcNow.AddSeconds(1800));
        var (request, body) = handler.Requests.Single();
        Assert.Equal(TokenUrl, request.RequestUri!.ToString());
        // The exchange posts exactly these six form fields, including the secret and the verifier.
        Assert.Equal(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = "code-1", ["client_id"] = "cid", ["client_secret"] = "csecret",
            ["redirect_uri"] = "https://host.example.test/cb", ["code_verifier"] = "verifier",
        }, Form(body));

        // Completing without the code verifier throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.CompleteAsync(new AuthCompleteRequest { Code = "code-1" }, default));
    }

    [Fact]
    public async Task HubSpot_without_a_configured_client_keeps_placeholder_or_stored_tokens()
    {
        var handler = new RecordingHandler();
        using var services = TestHost.Build(handler);
        var auth = services.AuthHandler("hubspot");

        // With no client configured, the handler returns a placeholder token starting with
        // "hs-dev-token-" instead of exchanging the code.
        var placeholder = await auth.CompleteAsync(new AuthCompleteRequest { Code = "c", CodeVerifier = "v" }, default);
        Assert.StartsWith("hs-dev-token-", placeholder.AccessToken);
        // Refresh in this mode returns the stored pair unchanged.
        var stored = await auth.RefreshAsync(new TenantIntegration { AccessToken = "at", RefreshToken = "rt" }, default);
        Assert.Equal(("at", "rt"), (stored.AccessToken, stored.RefreshToken));
        // Neither call reaches the endpoint.
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task HubSpot_refresh_swaps_the_refresh_token_and_reports_a_refused_one()
    {
        // The responder lambda captures this variable, so changing it later makes the same handler
        // answer 400.
        var status = HttpStatusCode.OK;
        var handler = new RecordingHandler((_, _) => RecordingHandler.Json(status, """{"access_token":"at2","hub_spot_crm_id":"portal-9"}"""));
        using var services = TestHost.Build(handler, HubSpotSettings);
        var auth = services.AuthHandler("hubspot");
        var connection = new TenantIntegration { RefreshToken = "rt", ExternalAccountId = "portal-1" };

        var refreshed = await auth.RefreshAsync(connection, default);
        // The response has no refresh_token, so "rt" is kept. hub_spot_crm_id replaces the stored
        // account id portal-1 with portal-9.
        Assert.Equal(("at2", "rt", "portal-9"), (refreshed.AccessToken, refreshed.RefreshToken, refreshed.ExternalAccountId));
        Assert.Equal("refresh_token", Form(handler.LastBody)["grant_type"]);
        Assert.Equal("rt", Form(handler.LastBody)["refresh_token"]);

        // A 400 makes refresh throw, with the status in the message.
        status = HttpStatusCode.BadRequest;
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => auth.RefreshAsync(connection, default));
        Assert.Equal("HubSpot token refresh failed: 400", refused.Message);
        // A connection without a refresh token throws as well.
        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.RefreshAsync(new TenantIntegration(), default));
    }

    [Fact]
    public async Task Salesforce_connects_with_client_credentials_at_a_my_domain_url()
    {
        var handler = TokenEndpoint(HttpStatusCode.OK,
            """{"access_token":"at","instance_url":"https://ACME.my.salesforce.com","id":"https://login.salesforce.com/id/00D/005","token_type":"Bearer"}""");
        using var services = TestHost.Build(handler);

        // The instance URL has no scheme and the client id has spaces; the handler adds https and
        // trims the id.
        var bundle = await services.AuthHandler("salesforce").CompleteAsync(
            new AuthCompleteRequest { ClientId = " cid ", ClientSecret = "sec", InstanceUrl = "acme.my.salesforce.com" }, default);

        // The token request goes to the My Domain origin, not to a login host.
        Assert.Equal(MyDomain + "/services/oauth2/token", handler.Requests.Single().Request.RequestUri!.ToString());
        Assert.Equal(new Dictionary<string, string> { ["grant_type"] = "client_credentials", ["client_id"] = "cid", ["client_secret"] = "sec" }, Form(handler.LastBody));
        Assert.Equal(("at", null, MyDomain), (bundle.AccessToken, bundle.RefreshToken, bundle.InstanceUrl));
        // The trimmed id and the secret come back in the bundle, so later refreshes can reuse
        // them.
        Assert.Equal(("cid", "sec"), (bundle.ClientId, bundle.ClientSecret));
        // The identity URL from "id" becomes the external account id.
        Assert.Equal("https://login.salesforce.com/id/00D/005", bundle.ExternalAccountId);
        Assert.Equal("client_credentials", JsonDocument.Parse(bundle.ProviderMetadataJson!).RootElement.GetProperty("grant").GetString());
    }

    [Fact]
    public async Task Salesforce_refuses_urls_that_are_not_one_orgs_my_domain_before_any_request()
    {
        var handler = new RecordingHandler();
        using var services = TestHost.Build(handler);
        var auth = services.AuthHandler("salesforce");

        // Refused in turn: plain http, the login host, a bare non-My-Domain Salesforce host, a
        // foreign host, user info, an explicit port, and an empty value.
        foreach (var url in new[] { "http://acme.my.salesforce.com", "https://login.salesforce.com", "test.salesforce.com", "https://acme.example.com",
                     "https://user:pw@acme.my.salesforce.com", "https://acme.my.salesforce.com:8443", "" })
        {
            await Assert.ThrowsAsync<IntegrationConnectException>(() =>
                auth.CompleteAsync(new AuthCompleteRequest { ClientId = "cid", ClientSecret = "sec", InstanceUrl = url }, default));
        }

        // A correct My Domain URL is still refused when the client secret is missing.
        await Assert.ThrowsAsync<IntegrationConnectException>(() => auth.CompleteAsync(new AuthCompleteRequest { ClientId = "cid", InstanceUrl = MyDomain }, default));
        // Every refusal happens before anything is sent.
        Assert.Empty(handler.Requests);
    }

    /// <summary>
    /// The error code chooses the friendly prefix, and for invalid_grant so does the description
    /// text. A JSON body adds the raw error and description in parentheses. A body that is not JSON
    /// gives only the generic sentence.
    /// </summary>
    [Theory]
    [InlineData("""{"error":"invalid_client","error_description":"invalid client credentials"}""", "Salesforce did not accept the Client ID or Secret.", "(Salesforce: invalid_client: invalid client credentials)")]
    [InlineData("""{"error":"invalid_grant","error_description":"request not supported on this domain"}""", "Client Credentials Flow is not enabled for this app.", "(Salesforce: invalid_grant: request not supported on this domain)")]
    [InlineData("""{"error":"unsupported_grant_type"}""", "Client Credentials Flow is not enabled for this app.", "(Salesforce: unsupported_grant_type)")]
    [InlineData("""{"error":"invalid_grant","error_description":"no run-as user"}""", "The app's Run As user is missing or inactive.", "(Salesforce: invalid_grant: no run-as user)")]
    [InlineData("""{"error":"invalid_request","error_description":"use your domain"}""", "Use the org's My Domain URL", "(Salesforce: invalid_request: use your domain)")]
    [InlineData("<html>oops</html>", "Salesforce rejected the connection.", "Salesforce rejected the connection.")]
    public async Task Salesforce_token_errors_become_friendly_messages(string body, string starts, string ends)
    {
        using var services = TestHost.Build(TokenEndpoint(HttpStatusCode.BadRequest, body));

        var error = await Assert.ThrowsAsync<IntegrationConnectException>(() => services.AuthHandler("salesforce").CompleteAsync(
            new AuthCompleteRequest { ClientId = "cid", ClientSecret = "sec", InstanceUrl = MyDomain }, default));

        Assert.StartsWith(starts, error.Message);
        Assert.EndsWith(ends, error.Message);
    }

    [Fact]
    public async Task Salesforce_reports_an_unreachable_my_domain()
    {
        // The responder throws, standing for a host name that cannot be resolved.
        using var services = TestHost.Build(new RecordingHandler((_, _) => throw new HttpRequestException("name not resolved")));

        var error = await Assert.ThrowsAsync<IntegrationConnectException>(() => services.AuthHandler("salesforce").CompleteAsync(
            new AuthCompleteRequest { ClientId = "cid", ClientSecret = "sec", InstanceUrl = MyDomain }, default));

        Assert.StartsWith("Could not reach Salesforce", error.Message);
        // The transport exception is kept as InnerException.
        Assert.IsType<HttpRequestException>(error.InnerException);
    }

    [Fact]
    public async Task Salesforce_refresh_uses_stored_client_credentials_or_a_legacy_refresh_token()
    {
        var handler = TokenEndpoint(HttpStatusCode.OK, """{"access_token":"at2","instance_url":"https://acme.my.salesforce.com","expires_in":600}""");
        // Keys sit under "salesforce", spelled as here. These app-level credentials are used only
        // by the refresh-token path.
        var settings = new Dictionary<string, string?>
        {
            ["IntegrationOAuth:Providers:salesforce:ClientId"] = "app-id",
            ["IntegrationOAuth:Providers:salesforce:ClientSecret"] = "app-secret",
        };
        using var services = TestHost.Build(handler, settings);
        var auth = services.AuthHandler("salesforce");

        // A connection with its own client credentials refreshes with client_credentials using
        // those, not the app settings. It keeps ExternalAccountId "acct" and has no refresh token.
        var current = await auth.RefreshAsync(new TenantIntegration { ClientId = "cid", ClientSecret = "sec", InstanceUrl = MyDomain, ExternalAccountId = "acct" }, default);
        Assert.Equal(("at2", null, "acct"), (current.AccessToken, current.RefreshToken, current.ExternalAccountId));
        Assert.Equal(new Dictionary<string, string> { ["grant_type"] = "client_credentials", ["client_id"] = "cid", ["client_secret"] = "sec" }, Form(handler.LastBody));
        // A stored instance URL outside My Domain makes refresh throw InvalidOperationException,
        // not the connect exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            auth.RefreshAsync(new TenantIntegration { ClientId = "cid", ClientSecret = "sec", InstanceUrl = "https://acme.example.com" }, default));

        // With no client credentials but a stored refresh token, refresh uses the refresh_token
        // grant with the app-level id and secret. It keeps "rt", and expires_in 600 sets
        // ExpiresAt.
        var legacy = await auth.RefreshAsync(new TenantIntegration { RefreshToken = "rt", InstanceUrl = MyDomain }, default);
        Assert.Equal(("at2", "rt"), (legacy.AccessToken, legacy.RefreshToken));
        Assert.InRange(legacy.ExpiresAt!.Value, DateTimeOffset.UtcNow.AddSeconds(500), DateTimeOffset.UtcNow.AddSeconds(600));
        Assert.Equal(MyDomain + "/services/oauth2/token", handler.Requests[^1].Request.RequestUri!.ToString());
        Assert.Equal(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = "rt", ["client_id"] = "app-id", ["client_secret"] = "app-secret" }, Form(handler.LastBody));

        // With neither client credentials nor a refresh token, refresh throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.RefreshAsync(new TenantIntegration { InstanceUrl = MyDomain }, default));
        // Same handler but no settings, so the refresh-token path throws and names the missing
        // section.
        using var unconfigured = TestHost.Build(handler);
        var message = (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            unconfigured.AuthHandler("salesforce").RefreshAsync(new TenantIntegration { RefreshToken = "rt" }, default))).Message;
        Assert.Contains("IntegrationOAuth:Providers:salesforce is not configured", message);
        // Only the two successful refreshes reached the endpoint; each refused call sent nothing.
        Assert.Equal(2, handler.Requests.Count);
    }
}
