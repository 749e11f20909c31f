/*
 * Gives every integration adapter a default for each IIntegrationAdapter operation, so a subclass
 * overrides only the ones its provider supports. Each sync, send and delete default returns a
 * completed AdapterResult.NotSupported naming the method, without reading the context or payload.
 * TestConnectionAsync passes when the connection holds either an access token or an API key.
 */
using CYVITIX.Integration.Core.Contracts;

namespace CYVITIX.Integration.Adapters;

/// <summary>
/// Subclasses must still supply Code; every other member has a working default.
/// </summary>
public abstract class IntegrationAdapterBase : IIntegrationAdapter
{
    /// <summary>
    /// Adapter identifier; abstract, so each concrete adapter must define its own.
    /// </summary>
    public abstract string Code { get; }

    /// <summary>
    /// nameof keeps the reported operation name in step with the method name if the method is
    /// renamed.
    /// </summary>
    public virtual Task<AdapterResult> SyncCallAsync(IntegrationContext ctx, CYVITIX.Services.Messaging.Integration.CallPayload payload, CancellationToken cancellationToken)
        => Task.FromResult(AdapterResult.NotSupported(nameof(SyncCallAsync)));

    public virtual Task<AdapterResult> SyncContactAsync(IntegrationContext ctx, CYVITIX.Services.Messaging.Integration.ContactPayload payload, CancellationToken cancellationToken)
        => Task.FromResult(AdapterResult.NotSupported(nameof(SyncContactAsync)));

    public virtual Task<AdapterResult> SyncCompanyAsync(IntegrationContext ctx, CYVITIX.Services.Messaging.Integration.CompanyPayload payload, CancellationToken cancellationToken)
        => Task.FromResult(AdapterResult.NotSupported(nameof(SyncCompanyAsync)));

    public virtual Task<AdapterResult> SyncOpportunityAsync(IntegrationContext ctx, CYVITIX.Services.Messaging.Integration.OpportunityPayload payload, CancellationToken cancellationToken)
        => Task.FromResult(AdapterResult.NotSupported(nameof(SyncOpportunityAsync)));

    public virtual Task<AdapterResult> SyncRecordingAsync(IntegrationContext ctx, CYVITIX.Services.Messaging.Integration.RecordingPayload payload, CancellationToken cancellationToken)
        => Task.FromResult(AdapterResult.NotSupported(nameof(SyncRecordingAsync)));

    public virtual Task<AdapterResult> SyncTranscriptAsync(IntegrationContext ctx, CYVITIX.Services.Messaging.Integration.TranscriptPayload payload, CancellationToken cancellationToken)
        => Task.FromResult(AdapterResult.NotSupported(nameof(SyncTranscriptAsync)));

    public virtual Task<AdapterResult> SyncAiSummaryAsync(IntegrationContext ctx, CYVITIX.Services.Messaging.Integration.AiSummaryPayload payload, CancellationToken cancellationToken)
        => Task.FromResult(AdapterResult.NotSupported(nameof(SyncAiSummaryAsync)));

    public virtual Task<AdapterResult> SyncBookmarkAsync(IntegrationContext ctx, CYVITIX.Services.Messaging.Integration.BookmarkPayload payload, CancellationToken cancellationToken)
        => Task.FromResult(AdapterResult.NotSupported(nameof(SyncBookmarkAsync)));

    public virtual Task<AdapterResult> SendMessageAsync(IntegrationContext ctx, CYVITIX.Services.Messaging.Integration.MessagePayload payload, CancellationToken cancellationToken)
        => Task.FromResult(AdapterResult.NotSupported(nameof(SendMessageAsync)));

    /// <summary>
    /// Deletes the stored activity from the remote system. Default reports not
    /// supported — adapters override only when the provider has a real delete API.
    /// </summary>
    public virtual Task<AdapterResult> DeleteActivityAsync(IntegrationContext ctx, CYVITIX.Services.Messaging.Integration.DeleteActivityPayload payload, CancellationToken cancellationToken)
        => Task.FromResult(AdapterResult.NotSupported(nameof(DeleteActivityAsync)));

    /// <summary>
    /// Only checks that a credential string is present; no request is made, so an expired or wrong
    /// token still passes. Whitespace-only values count as missing.
    /// </summary>
    public virtual Task<AdapterResult> TestConnectionAsync(IntegrationContext ctx, CancellationToken cancellationToken)
    {
        // A token-backed connection needs a token; API-key connections
        // keep their credential in ApiKey instead.
        var hasCredentials = !string.IsNullOrWhiteSpace(ctx.Connection.AccessToken)
                             || !string.IsNullOrWhiteSpace(ctx.Connection.ApiKey);
        // Wrapped in a completed task because nothing here is awaited.
        return Task.FromResult(hasCredentials
            ? AdapterResult.Ok()
            : AdapterResult.Fail("No credentials configured"));
    }
}
