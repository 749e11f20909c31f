/*
 * Test scaffolding for the adapter and auth tests. RecordingHandler stands in for every remote
 * HTTP endpoint, and TestHost wires it into a real service provider. Build points both named HTTP
 * clients at the same handler instance, so searches, writes and token calls all land in one
 * ordered Requests list. Adapter and AuthHandler select a registration by code and throw unless
 * exactly one matches.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using CYVITIX.Integration.Adapters.DependencyInjection;
using CYVITIX.Integration.Core.Configuration;
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Integration.Core.Entities;

namespace IntegrationAdapters.Tests;

/// <summary>
/// Answers for the remote service and keeps every request with its body.
/// </summary>
internal sealed class RecordingHandler(Func<HttpRequestMessage, string, HttpResponseMessage>? respond = null) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    /// <summary>
    /// The body of the most recent request; it throws if nothing has been sent yet.
    /// </summary>
    public string LastBody => Requests[^1].Body;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read to a string while the request is sent, so tests can inspect it later. A
        // request with no content records an empty string.
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request, body));
        // A missing responder, or one that returns null, falls back to an empty 200.
        return respond?.Invoke(request, body) ?? new HttpResponseMessage(HttpStatusCode.OK);
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string json)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

/// <summary>
/// Joins the library the way a host does: logging, the named HTTP clients, the IntegrationOAuth
/// settings and AddIntegrationAdapters.
/// </summary>
internal static class TestHost
{
    public static ServiceProvider Build(HttpMessageHandler handler, Dictionary<string, string?>? settings = null)
    {
        // Null settings give an empty configuration, so the IntegrationOAuth options bind with
        // nothing configured.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings ?? []).Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddHttpClient("integration-webhook").ConfigurePrimaryHttpMessageHandler(() => handler);
        services.AddHttpClient("integration-oauth").ConfigurePrimaryHttpMessageHandler(() => handler);
        services.Configure<IntegrationOAuthOptions>(configuration.GetSection(IntegrationOAuthOptions.SectionName));
        services.AddIntegrationAdapters();
        return services.BuildServiceProvider();
    }

    public static IIntegrationAdapter Adapter(this ServiceProvider services, string code)
        => services.GetServices<IIntegrationAdapter>().Single(a => a.Code == code);

    public static IAuthHandler AuthHandler(this ServiceProvider services, string code)
        => services.GetServices<IAuthHandler>().Single(h => h.Code == code);

    /// <summary>
    /// A context with a display name and, by default, no token, for adapters that need only an
    /// instance URL.
    /// </summary>
    public static IntegrationContext Context(string? instanceUrl, string? accessToken = null) => new()
    {
        Connection = new TenantIntegration { InstanceUrl = instanceUrl, AccessToken = accessToken, DisplayName = "Ops channel" },
        TenantCode = "acme",
    };
}
