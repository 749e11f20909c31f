/*
 * Turns every event an incoming-webhook chat connection handles into one HTTP POST. Each public
 * method builds a ChatMessage with ChatEventFormatter and hands it to PostAsync. PostAsync asks
 * the subclass to Render it into provider JSON and sends that through ChatWebhookPoster to
 * ctx.Connection.InstanceUrl. Subclasses supply only ProviderName, Render and the Code required by
 * IntegrationAdapterBase. Company, opportunity and delete-activity calls fall through to the base
 * class and report not supported.
 */
using Microsoft.Extensions.Logging;
using CYVITIX.Integration.Core.Contracts;
using IntegrationContext = CYVITIX.Integration.Core.Contracts.IntegrationContext;

namespace CYVITIX.Integration.Adapters;

/// <summary>
/// Shared shell for the incoming-webhook adapters (Slack, Google Chat, Teams): each
/// exposes one POST-able URL, so credentials and lifecycle are identical.
/// Providers differ only in name and payload shape, which subclasses supply.
/// Keep shared behavior here instead of copying it per chat.
/// </summary>
public abstract class ChatWebhookAdapterBase : IntegrationAdapterBase, ICrmSyncResultNotifier
{
    /// <summary>
    /// Creates the named "integration-webhook" client on each post; the adapter holds no HttpClient
    /// of its own.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Receives the delivery and failure entries that ChatWebhookPoster writes.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>Human-readable provider name used in errors and logs ("Slack").</summary>
    protected abstract string ProviderName { get; }

    /// <summary>
    /// Provider-native payload for a message — Block Kit, Cards v2, or an
    /// Adaptive Card envelope.
    /// </summary>
    internal abstract object Render(ChatMessage message);

    protected ChatWebhookAdapterBase(IHttpClientFactory httpClientFactory, ILogger logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Every method ends in PostAsync, so all of them fail the same ways. An empty URL, a
    /// non-success status or a thrown exception each yield AdapterResult.Fail rather than an
    /// exception. For a non-success status, 400, 401/403, 404/410 and 429 are also mapped to an
    /// error class.
    /// </summary>
    public override Task<AdapterResult> SendMessageAsync(
        IntegrationContext ctx,
        CYVITIX.Services.Messaging.Integration.MessagePayload payload,
        CancellationToken cancellationToken) =>
        PostAsync(ctx, ChatEventFormatter.Alert(payload), cancellationToken);

    /// <summary>
    /// Call, contact and CRM-sync formatting also receive ctx.EventType; the other formatters get
    /// only the payload.
    /// </summary>
    public override Task<AdapterResult> SyncCallAsync(
        IntegrationContext ctx,
        CYVITIX.Services.Messaging.Integration.CallPayload payload,
        CancellationToken cancellationToken) =>
        PostAsync(ctx, ChatEventFormatter.Call(ctx.EventType, payload), cancellationToken);

    public override Task<AdapterResult> SyncRecordingAsync(
        IntegrationContext ctx,
        CYVITIX.Services.Messaging.Integration.RecordingPayload payload,
        CancellationToken cancellationToken) =>
        PostAsync(ctx, ChatEventFormatter.Recording(payload), cancellationToken);

    public override Task<AdapterResult> SyncTranscriptAsync(
        IntegrationContext ctx,
        CYVITIX.Services.Messaging.Integration.TranscriptPayload payload,
        CancellationToken cancellationToken) =>
        PostAsync(ctx, ChatEventFormatter.Transcript(payload), cancellationToken);

    public override Task<AdapterResult> SyncAiSummaryAsync(
        IntegrationContext ctx,
        CYVITIX.Services.Messaging.Integration.AiSummaryPayload payload,
        CancellationToken cancellationToken) =>
        PostAsync(ctx, ChatEventFormatter.AiSummary(payload), cancellationToken);

    public override Task<AdapterResult> SyncBookmarkAsync(
        IntegrationContext ctx,
        CYVITIX.Services.Messaging.Integration.BookmarkPayload payload,
        CancellationToken cancellationToken) =>
        PostAsync(ctx, ChatEventFormatter.Bookmark(payload), cancellationToken);

    public override Task<AdapterResult> SyncContactAsync(
        IntegrationContext ctx,
        CYVITIX.Services.Messaging.Integration.ContactPayload payload,
        CancellationToken cancellationToken) =>
        PostAsync(ctx, ChatEventFormatter.Contact(ctx.EventType, payload), cancellationToken);

    /// <summary>
    /// Not an override: this implements ICrmSyncResultNotifier, so callers reach it through that
    /// interface or the concrete type, not through IntegrationAdapterBase.
    /// </summary>
    public Task<AdapterResult> NotifyCrmSyncResultAsync(
        IntegrationContext ctx,
        CYVITIX.Services.Messaging.Integration.CrmSyncResultPayload payload,
        CancellationToken cancellationToken) =>
        PostAsync(ctx, ChatEventFormatter.CrmSync(ctx.EventType, payload), cancellationToken);

    /// <summary>
    /// Replaces the base credential check with a live post of a test message built from the
    /// connection's display name. A success means the webhook URL accepted a request.
    /// </summary>
    public override Task<AdapterResult> TestConnectionAsync(
        IntegrationContext ctx,
        CancellationToken cancellationToken) =>
        PostAsync(ctx, ChatEventFormatter.Test(ctx.Connection.DisplayName), cancellationToken);

    /// <summary>
    /// Render runs before the URL is checked, so a message is rendered even when the result will be
    /// the "webhook URL is not configured" failure. Success returns Ok with a fresh GUID as the id,
    /// not anything read from the response.
    /// </summary>
    private Task<AdapterResult> PostAsync(IntegrationContext ctx, ChatMessage message, CancellationToken cancellationToken) =>
        ChatWebhookPoster.PostJsonAsync(
            _httpClientFactory, _logger, ctx.Connection.InstanceUrl, Render(message),
            ctx.TenantCode, ProviderName, cancellationToken);
}
