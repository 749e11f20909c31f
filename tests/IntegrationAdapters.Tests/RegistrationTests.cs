/*
 * Checks that AddIntegrationAdapters registers adapters and auth handlers for the same seven codes
 * in the same order, comparing the resolved code sequences, which also catches duplicates and
 * extras.
 */
using Microsoft.Extensions.DependencyInjection;
using CYVITIX.Integration.Core.Contracts;

namespace IntegrationAdapters.Tests;

public class RegistrationTests
{
    [Fact]
    public void AddIntegrationAdapters_resolves_every_adapter_and_auth_handler_by_code()
    {
        using var services = TestHost.Build(new RecordingHandler());
        string[] codes = ["salesforce", "hubspot", "generic-webhook", "slack", "google-chat", "microsoft-teams", "discord"];

        Assert.Equal(codes, services.GetServices<IIntegrationAdapter>().Select(a => a.Code));
        Assert.Equal(codes, services.GetServices<IAuthHandler>().Select(h => h.Code));
    }
}
