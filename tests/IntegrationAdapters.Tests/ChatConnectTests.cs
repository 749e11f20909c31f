/*
 * Checks how the chat auth handlers connect a webhook URL. Slack, Teams and Discord accept only a
 * trimmed https URL on their provider's host and store that host as the account id. Google Chat
 * keeps the full URL, query included, as both fields. For each handler tested, StartAsync throws
 * and RefreshAsync returns the stored URL and account id unchanged.
 */
using CYVITIX.Integration.Core.Entities;
using CYVITIX.Integration.Core.Models.Auth;

namespace IntegrationAdapters.Tests;

public class ChatConnectTests
{
    [Theory]
    [InlineData("slack", "https://hooks.slack.com/services/T1/B1/x", "https://hooks.example.com/services/T1/B1/x")]
    [InlineData("microsoft-teams", "https://prod-01.westus.logic.azure.com/workflows/1", "https://teams.example.com/workflows/1")]
    [InlineData("discord", "https://discord.com/api/webhooks/1/x", "https://discord.com/channels/1")]
    public async Task A_chat_channel_connects_with_its_providers_https_url_only(string code, string url, string wrongHost)
    {
        using var services = TestHost.Build(new RecordingHandler());
        var handler = services.AuthHandler(code);

        // Surrounding spaces are trimmed before validation, so the stored URL equals the bare one.
        var bundle = await handler.CompleteAsync(new AuthCompleteRequest { WebhookTargetUrl = $"  {url} " }, default);
        Assert.Equal((url, new Uri(url).Host), (bundle.InstanceUrl, bundle.ExternalAccountId));
        // InstanceUrl is accepted as the URL when WebhookTargetUrl is not set.
        Assert.Equal(url, (await handler.CompleteAsync(new AuthCompleteRequest { InstanceUrl = url }, default)).InstanceUrl);

        // Each refused value throws: another host with the same path, the same URL over http (the
        // slice swaps the scheme), a blank, and a relative path.
        foreach (var refused in new[] { wrongHost, "http" + url["https".Length..], " ", "hooks/relative" })
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => handler.CompleteAsync(new AuthCompleteRequest { WebhookTargetUrl = refused }, default));
        }

        await Assert.ThrowsAsync<InvalidOperationException>(() => handler.StartAsync(new AuthStartRequest(), default));
        var refreshed = await handler.RefreshAsync(new TenantIntegration { InstanceUrl = url, ExternalAccountId = "acct" }, default);
        Assert.Equal((url, "acct"), (refreshed.InstanceUrl, refreshed.ExternalAccountId));
    }

    [Fact]
    public async Task Google_chat_connects_with_the_url_it_is_given()
    {
        using var services = TestHost.Build(new RecordingHandler());
        var handler = services.AuthHandler("google-chat");
        const string url = "https://chat.googleapis.com/v1/spaces/AAA/messages?key=k&token=t";

        var bundle = await handler.CompleteAsync(new AuthCompleteRequest { InstanceUrl = url }, default);
        Assert.Equal((url, url), (bundle.InstanceUrl, bundle.ExternalAccountId));

        // A blank URL is refused here as well, even though any host is accepted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => handler.CompleteAsync(new AuthCompleteRequest { WebhookTargetUrl = " " }, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => handler.StartAsync(new AuthStartRequest(), default));
        var refreshed = await handler.RefreshAsync(new TenantIntegration { InstanceUrl = url, ExternalAccountId = url }, default);
        Assert.Equal((url, url), (refreshed.InstanceUrl, refreshed.ExternalAccountId));
    }
}
