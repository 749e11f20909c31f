/*
 * Tests the generic webhook adapter and its auth handler. Each operation tested posts one JSON
 * envelope to the connection URL: the event name, tenant code, connection id and a data object.
 * The envelope is signed in the X-CYVITIX-Signature header with the connection's secret. For a
 * supported version, a tenant template replaces the data by filling the tokens in its strings.
 * Failed deliveries map status codes to error classes, and connecting keeps the URL and creates a
 * 64-character hex secret when none is supplied.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using CYVITIX.Integration.Adapters;
using CYVITIX.Integration.Adapters.Webhook;
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Integration.Core.Entities;
using CYVITIX.Integration.Core.Enums;
using CYVITIX.Integration.Core.Models.Auth;
using CYVITIX.Services.Messaging.Integration;

namespace IntegrationAdapters.Tests;

public class GenericWebhookTests
{
    private const string Url = "https://hooks.example.test/in";
    private const string Secret = "s3cret";

    /// <summary>
    /// OccurredAt is fixed so template output can be compared exactly; EventVersion defaults to 0,
    /// and each call makes a new connection id.
    /// </summary>
    private static IntegrationContext Context(BusinessEventType? eventType = null, int version = 0, string? template = null) => new()
    {
        Connection = new TenantIntegration { Id = Guid.NewGuid(), InstanceUrl = Url, WebhookSigningSecret = Secret },
        TenantCode = "acme",
        EventType = eventType,
        EventVersion = version,
        EventId = "evt-1",
        OccurredAt = new DateTimeOffset(2026, 3, 5, 14, 7, 0, TimeSpan.Zero),
        PayloadTemplateJson = template,
    };

    [Fact]
    public async Task Each_event_is_posted_as_a_signed_envelope()
    {
        var handler = new RecordingHandler();
        using var services = TestHost.Build(handler);
        var adapter = services.Adapter("generic-webhook");
        var ctx = Context();
        var notifier = (ICrmSyncResultNotifier)adapter;

        // Each send is paired with the event name its envelope must carry when the context gives
        // no event type.
        var sends = new (string Event, Func<Task<AdapterResult>> Send)[]
        {
            ("CallEvent", () => adapter.SyncCallAsync(ctx, new CallPayload { CallId = "c-9", DurationSeconds = 42 }, default)),
            ("ContactUpdated", () => adapter.SyncContactAsync(ctx, new ContactPayload { ContactId = "42" }, default)),
            ("RecordingReady", () => adapter.SyncRecordingAsync(ctx, new RecordingPayload { CallId = "c-9" }, default)),
            ("TranscriptReady", () => adapter.SyncTranscriptAsync(ctx, new TranscriptPayload { CallId = "c-9" }, default)),
            ("AiSummaryReady", () => adapter.SyncAiSummaryAsync(ctx, new AiSummaryPayload { CallId = "c-9" }, default)),
            ("BookmarkTriggered", () => adapter.SyncBookmarkAsync(ctx, new BookmarkPayload { CallId = "c-9" }, default)),
            ("CrmSyncCompleted", () => notifier.NotifyCrmSyncResultAsync(ctx, new CrmSyncResultPayload { CallId = "c-9" }, default)),
        };

        foreach (var (eventName, send) in sends)
        {
            var result = await send();
            Assert.Equal(AdapterOutcome.Success, result.Outcome);
            Assert.Equal("WebhookEvent", result.ObjectType);

            // The last recorded request is the one just sent; it deconstructs into the request and
            // its raw body.
            var (request, body) = handler.Requests[^1];
            Assert.Equal(Url, request.RequestUri!.ToString());
            using var envelope = JsonDocument.Parse(body);
            Assert.Equal(eventName, envelope.RootElement.GetProperty("event").GetString());
            Assert.Equal("acme", envelope.RootElement.GetProperty("tenantCode").GetString());
            Assert.Equal(ctx.Connection.Id, envelope.RootElement.GetProperty("connectionId").GetGuid());
            Assert.Equal(JsonValueKind.Object, envelope.RootElement.GetProperty("data").ValueKind);

            // The signature covers the exact body and the secret, so a different secret or a
            // single trailing space both fail validation.
            var signature = request.Headers.GetValues("X-CYVITIX-Signature").Single();
            Assert.True(GenericWebhookAdapter.ValidateSignature(body, Secret, signature));
            Assert.False(GenericWebhookAdapter.ValidateSignature(body, "other", signature));
            Assert.False(GenericWebhookAdapter.ValidateSignature(body + " ", Secret, signature));
        }

        // The event type given by the host names the event.
        await adapter.SyncCallAsync(Context(BusinessEventType.CallMissed), new CallPayload(), default);
        // The same call sync that was named CallEvent above is now named CallMissed.
        Assert.Equal("CallMissed", JsonDocument.Parse(handler.LastBody).RootElement.GetProperty("event").GetString());
    }

    [Fact]
    public async Task A_tenant_template_fills_its_tokens_at_every_depth()
    {
        var handler = new RecordingHandler();
        using var services = TestHost.Build(handler);
        // Tokens match regardless of case ({DIRECTION}), and an unknown token like {nope} becomes
        // empty. Non-string values such as 5 pass through, and a filled value stays a string, so
        // 42 seconds becomes "42".
        const string template = """
            {"call": "{callId}", "n": 5,
             "meta": {"who": "{tenantCode}/{eventId}", "tags": ["{eventType} v{version}", "{DIRECTION}", "x{nope}x", {"secs": "{durationSeconds}"}]},
             "at": "{occurredAt}"}
            """;

        await services.Adapter("generic-webhook").SyncCallAsync(
            Context(BusinessEventType.CallEnded, template: template),
            new CallPayload { CallId = "c-9", Direction = "Inbound", DurationSeconds = 42 },
            default);

        var data = JsonNode.Parse(handler.LastBody)!["data"];
        // With EventVersion left at 0, {version} renders as 1, and {occurredAt} uses the
        // round-trip format with seven fractional digits and the offset.
        var expected = JsonNode.Parse(
            """{"call":"c-9","n":5,"meta":{"who":"acme/evt-1","tags":["CallEnded v1","Inbound","xx",{"secs":"42"}]},"at":"2026-03-05T14:07:00.0000000+00:00"}""");
        // DeepEquals compares structure, so property order and whitespace don't matter; on failure
        // the message prints the actual data.
        Assert.True(JsonNode.DeepEquals(expected, data), data!.ToJsonString());
    }

    /// <summary>
    /// Version 1 without a template and version 2 with one both send the camel-cased payload
    /// unchanged; the absent call property shows the template was not applied.
    /// </summary>
    [Theory]
    [InlineData(1, null)]
    [InlineData(2, """{"call": "{callId}"}""")]
    public async Task Without_a_template_or_at_an_unknown_version_the_payload_is_sent_as_it_is(int version, string? template)
    {
        var handler = new RecordingHandler();
        using var services = TestHost.Build(handler);

        await services.Adapter("generic-webhook").SyncContactAsync(
            Context(BusinessEventType.ContactUpdated, version, template), new ContactPayload { ContactId = "42", FirstName = "Ada" }, default);

        var data = JsonDocument.Parse(handler.LastBody).RootElement.GetProperty("data");
        Assert.Equal("42", data.GetProperty("contactId").GetString());
        Assert.Equal("Ada", data.GetProperty("firstName").GetString());
        Assert.False(data.TryGetProperty("call", out _));
    }

    [Fact]
    public async Task Delivery_failures_are_reported()
    {
        // The handler reads status on every request: OK means throw, and any other value answers
        // with that status and the body nope.
        var status = HttpStatusCode.Unauthorized;
        var handler = new RecordingHandler((_, _) => status == HttpStatusCode.OK
            ? throw new HttpRequestException("connection refused")
            : RecordingHandler.Json(status, "nope"));
        using var services = TestHost.Build(handler);
        var adapter = services.Adapter("generic-webhook");

        var unauthorized = await adapter.SyncCallAsync(Context(), new CallPayload(), default);
        Assert.Equal(AdapterOutcome.Failed, unauthorized.Outcome);
        // A 401 is classed AuthRequired here, while the Slack adapter classes it AuthFailed.
        Assert.Equal(CrmErrorClass.AuthRequired, unauthorized.ErrorClass);
        Assert.Contains("401 nope", unauthorized.Message);

        status = HttpStatusCode.InternalServerError;
        var serverError = await adapter.SyncCallAsync(Context(), new CallPayload(), default);
        Assert.Equal(AdapterOutcome.Failed, serverError.Outcome);
        // A 500 carries no error class.
        Assert.Null(serverError.ErrorClass);

        status = HttpStatusCode.OK;
        var thrown = await adapter.SyncCallAsync(Context(), new CallPayload(), default);
        // The exception message becomes the result message unchanged.
        Assert.Equal("connection refused", thrown.Message);

        var noUrl = TestHost.Context(null);
        Assert.Equal(AdapterOutcome.Failed, (await adapter.SyncCallAsync(noUrl, new CallPayload(), default)).Outcome);
        Assert.Equal(AdapterOutcome.Failed, (await adapter.TestConnectionAsync(noUrl, default)).Outcome);
        Assert.Equal(AdapterOutcome.Success, (await adapter.TestConnectionAsync(Context(), default)).Outcome);
        // Three requests: the 401, the 500 and the thrown one. The sync and test without a URL
        // send nothing, and the test with a URL succeeds while an OK status would throw, so it
        // sends nothing either.
        Assert.Equal(3, handler.Requests.Count);
    }

    [Fact]
    public async Task Connecting_keeps_the_url_and_makes_a_signing_secret_when_none_is_given()
    {
        using var services = TestHost.Build(new RecordingHandler());
        var handler = services.AuthHandler("generic-webhook");

        var made = await handler.CompleteAsync(new AuthCompleteRequest { WebhookTargetUrl = Url }, default);
        Assert.Equal(Url, made.InstanceUrl);
        Assert.Matches("^[0-9a-f]{64}$", made.WebhookSigningSecret);

        // A supplied secret is kept as given.
        var given = await handler.CompleteAsync(new AuthCompleteRequest { WebhookTargetUrl = Url, WebhookSigningSecret = Secret }, default);
        Assert.Equal(Secret, given.WebhookSigningSecret);

        // A request with no URL is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => handler.CompleteAsync(new AuthCompleteRequest(), default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => handler.StartAsync(new AuthStartRequest(), default));

        // Refreshing returns the stored URL and secret untouched.
        var refreshed = await handler.RefreshAsync(new TenantIntegration { InstanceUrl = Url, WebhookSigningSecret = Secret }, default);
        Assert.Equal((Url, Secret), (refreshed.InstanceUrl, refreshed.WebhookSigningSecret));
    }
}
