/*
 * Posts integration events as JSON to a tenant-configured URL. Each Sync method and the CRM-sync
 * notifier picks an event name and calls DeliverAsync. DeliverAsync wraps the output of
 * RenderPayload in an envelope with the event, tenant, connection and time, and serializes it
 * once. When the connection has a signing secret, it signs that exact string with HMAC-SHA256.
 * RenderPayload reshapes the payload through the catalog template renderer when the event type and
 * version are known, and otherwise passes it through as camelCase JSON. ComputeSignature and
 * ValidateSignature share one lowercase hex format, so a receiver can check the signature header.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Integration.Core.Enums;
using CYVITIX.Integration.Core.Webhook;
using CYVITIX.Services.Messaging.Integration;

namespace CYVITIX.Integration.Adapters.Webhook;

public sealed class GenericWebhookAdapter(
    IHttpClientFactory httpClientFactory,
    ILogger<GenericWebhookAdapter> logger)
    : IntegrationAdapterBase, ICrmSyncResultNotifier
{
    public override string Code => "generic-webhook";

    public override Task<AdapterResult> SyncCallAsync(IntegrationContext ctx, CallPayload payload, CancellationToken cancellationToken)
        => DeliverAsync(ctx, EventName(ctx, nameof(BusinessEventType.CallEvent)), payload, cancellationToken);

    public override Task<AdapterResult> SyncContactAsync(IntegrationContext ctx, ContactPayload payload, CancellationToken cancellationToken)
        => DeliverAsync(ctx, EventName(ctx, nameof(BusinessEventType.ContactUpdated)), payload, cancellationToken);

    public override Task<AdapterResult> SyncRecordingAsync(IntegrationContext ctx, RecordingPayload payload, CancellationToken cancellationToken)
        => DeliverAsync(ctx, EventName(ctx, nameof(BusinessEventType.RecordingReady)), payload, cancellationToken);

    public override Task<AdapterResult> SyncTranscriptAsync(IntegrationContext ctx, TranscriptPayload payload, CancellationToken cancellationToken)
        => DeliverAsync(ctx, EventName(ctx, nameof(BusinessEventType.TranscriptReady)), payload, cancellationToken);

    public override Task<AdapterResult> SyncAiSummaryAsync(IntegrationContext ctx, AiSummaryPayload payload, CancellationToken cancellationToken)
        => DeliverAsync(ctx, EventName(ctx, nameof(BusinessEventType.AiSummaryReady)), payload, cancellationToken);

    public override Task<AdapterResult> SyncBookmarkAsync(IntegrationContext ctx, BookmarkPayload payload, CancellationToken cancellationToken)
        => DeliverAsync(ctx, EventName(ctx, nameof(BusinessEventType.BookmarkTriggered)), payload, cancellationToken);

    public Task<AdapterResult> NotifyCrmSyncResultAsync(IntegrationContext ctx, CrmSyncResultPayload payload, CancellationToken cancellationToken)
        => DeliverAsync(ctx, EventName(ctx, nameof(BusinessEventType.CrmSyncCompleted)), payload, cancellationToken);

    /// <summary>
    /// The context's event type wins over the method's default, so a contact sync whose context
    /// carries RecordingReady is sent with the event name "RecordingReady".
    /// </summary>
    private static string EventName(IntegrationContext ctx, string fallback) => ctx.EventType?.ToString() ?? fallback;

    /// <summary>
    /// Checks only that a target URL is configured. No request is sent, so an unreachable endpoint
    /// still reports success here.
    /// </summary>
    public override Task<AdapterResult> TestConnectionAsync(IntegrationContext ctx, CancellationToken cancellationToken)
    {
        return Task.FromResult(string.IsNullOrWhiteSpace(ctx.Connection.InstanceUrl)
            ? AdapterResult.Fail("Webhook target URL missing")
            : AdapterResult.Ok());
    }

    private async Task<AdapterResult> DeliverAsync(
        IntegrationContext ctx,
        string eventName,
        object payload,
        CancellationToken cancellationToken)
    {
        var targetUrl = ctx.Connection.InstanceUrl;
        if (string.IsNullOrWhiteSpace(targetUrl))
        {
            return AdapterResult.Fail("Webhook target URL is not configured");
        }

        var parsedBody = RenderPayload(ctx, payload);
        // This string is both the request body and the signature input, so it must not be
        // re-serialized or altered after this point, or the signature will not match. A default
        // OccurredAt is replaced with the current UTC time.
        var json = JsonSerializer.Serialize(new
        {
            @event = eventName,
            tenantCode = ctx.TenantCode,
            connectionId = ctx.Connection.Id,
            data = parsedBody,
            occurredAt = ctx.OccurredAt == default ? DateTimeOffset.UtcNow : ctx.OccurredAt,
        }, SerializerOptions);

        var client = httpClientFactory.CreateClient("integration-webhook");
        using var request = new HttpRequestMessage(HttpMethod.Post, targetUrl)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };

        // Without a stored secret, the request goes out with no signature header at all.
        if (!string.IsNullOrWhiteSpace(ctx.Connection.WebhookSigningSecret))
        {
            var signature = ComputeSignature(json, ctx.Connection.WebhookSigningSecret!);
            request.Headers.TryAddWithoutValidation("X-CYVITIX-Signature", signature);
        }

        try
        {
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A non-2xx response becomes a failure carrying the numeric status and the response
            // body. Only 401 is tagged AuthRequired; every other status leaves the error class
            // null.
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                return AdapterResult.Fail(
                    $"Webhook delivery failed: {(int)response.StatusCode} {body}",
                    response.StatusCode == HttpStatusCode.Unauthorized ? CrmErrorClass.AuthRequired : null);
            }

            logger.LogInformation(
                "Webhook delivered {Event} to {Url} for tenant {Tenant}",
                eventName, targetUrl, ctx.TenantCode);

            // The returned id is a fresh 32-character hex GUID generated locally, not anything
            // returned by the receiver.
            return AdapterResult.Ok("WebhookEvent", Guid.NewGuid().ToString("N"));
        }
        catch (Exception ex)
        {
            // Any exception from sending, cancellation included, is logged and returned as a
            // failed result rather than rethrown.
            logger.LogWarning(ex, "Webhook delivery error for tenant {Tenant}", ctx.TenantCode);
            return AdapterResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// A missing event type defaults to CallEvent and a non-positive version to 1, so EventVersion
    /// 0 looks up version 1. The payload is serialized with the shared camelCase options before
    /// either branch.
    /// </summary>
    internal static JsonObject RenderPayload(IntegrationContext ctx, object payload)
    {
        var eventType = ctx.EventType ?? BusinessEventType.CallEvent;
        var version = ctx.EventVersion <= 0 ? 1 : ctx.EventVersion;
        var sourceJson = JsonSerializer.Serialize(payload, SerializerOptions);
        if (!WebhookEventPayloadCatalog.TryGet(eventType, version, out var catalogEntry))
        {
            // For an unknown type and version, the payload is passed through as is. A payload that
            // does not serialize to a JSON object, such as null or an array, yields an empty
            // object.
            return JsonNode.Parse(sourceJson) as JsonObject ?? new JsonObject();
        }

        // A known entry goes through the template renderer together with the tenant's
        // PayloadTemplateJson. A missing EventId is replaced with a new GUID on each call.
        return WebhookPayloadTemplateRenderer.Render(
            eventType,
            version,
            ctx.TenantCode,
            ctx.EventId ?? Guid.NewGuid().ToString("N"),
            ctx.OccurredAt == default ? DateTimeOffset.UtcNow : ctx.OccurredAt,
            sourceJson,
            ctx.PayloadTemplateJson);
    }

    /// <summary>
    /// Returns the lowercase hex of HMAC-SHA256 over the UTF-8 body, keyed by the UTF-8 secret. The
    /// result is always 64 characters, because the hash is 32 bytes.
    /// </summary>
    public static string ComputeSignature(string body, string secret)
    {
        var key = Encoding.UTF8.GetBytes(secret);
        var message = Encoding.UTF8.GetBytes(body);
        using var hmac = new HMACSHA256(key);
        var hash = hmac.ComputeHash(message);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static bool ValidateSignature(string body, string secret, string providedSignature)
    {
        if (string.IsNullOrWhiteSpace(providedSignature))
        {
            return false;
        }

        // Lowercasing the provided value lets uppercase hex match. FixedTimeEquals takes the same
        // time whatever the content and returns false on a length mismatch, and blank input is
        // rejected before any hashing.
        var expected = ComputeSignature(body, secret);
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expected),
            Encoding.UTF8.GetBytes(providedSignature.ToLowerInvariant()));
    }

    /// <summary>
    /// Shared by the envelope and the payload serialization, so property names are camelCase in
    /// both.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
