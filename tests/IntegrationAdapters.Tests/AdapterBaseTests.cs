/*
 * Tests two behaviours that the HubSpot and Salesforce adapters share with other adapters. A
 * connection test only checks that a credential is stored. An operation an adapter does not
 * override answers NotSupported. Both tests assert that the recording handler saw no request, so
 * neither path sends anything over HTTP.
 */
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Integration.Core.Entities;
using CYVITIX.Services.Messaging.Integration;

namespace IntegrationAdapters.Tests;

public class AdapterBaseTests
{
    [Theory]
    [InlineData("hubspot")]
    [InlineData("salesforce")]
    public async Task A_connection_test_checks_that_a_credential_is_stored(string code)
    {
        var handler = new RecordingHandler();
        using var services = TestHost.Build(handler);
        var adapter = services.Adapter(code);
        // Each call wraps a fresh connection, so only the credential set in that call decides the
        // outcome.
        IntegrationContext With(TenantIntegration connection) => new() { Connection = connection };

        Assert.Equal(AdapterOutcome.Success, (await adapter.TestConnectionAsync(With(new() { AccessToken = "tok" }), default)).Outcome);
        Assert.Equal(AdapterOutcome.Success, (await adapter.TestConnectionAsync(With(new() { ApiKey = "key" }), default)).Outcome);
        // A whitespace-only token counts as absent, so a blank value does not pass as a
        // credential.
        var none = await adapter.TestConnectionAsync(With(new() { AccessToken = " " }), default);
        Assert.Equal((AdapterOutcome.Failed, "No credentials configured"), (none.Outcome, none.Message));
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task Operations_an_adapter_does_not_override_are_not_supported()
    {
        var handler = new RecordingHandler();
        using var services = TestHost.Build(handler);
        // One context serves every adapter below; its URL and token go unused, because unsupported
        // operations return without sending a request.
        var ctx = TestHost.Context("https://hooks.slack.com/services/x", "tok");

        var results = new[]
        {
            await services.Adapter("salesforce").SyncCallAsync(ctx, new CallPayload(), default),
            await services.Adapter("salesforce").SendMessageAsync(ctx, new MessagePayload(), default),
            await services.Adapter("hubspot").DeleteActivityAsync(ctx, new DeleteActivityPayload(), default),
            await services.Adapter("slack").SyncCompanyAsync(ctx, new CompanyPayload(), default),
            await services.Adapter("generic-webhook").SyncOpportunityAsync(ctx, new OpportunityPayload(), default),
        };

        Assert.All(results, r => Assert.Equal(AdapterOutcome.NotSupported, r.Outcome));
        // The message names the interface method that was called, in the form "<method> is not
        // supported".
        Assert.Equal("SyncCallAsync is not supported", results[0].Message);
        Assert.Empty(handler.Requests);
    }
}
