using CYVITIX.Services.Messaging.Integration;

namespace CYVITIX.Integration.Core.Contracts;

/// <summary>
/// Carries the calling product's events to one outside service. The host picks the adapter
/// whose <see cref="Code"/> matches the connection and calls the operation for the event.
/// </summary>
public interface IIntegrationAdapter
{
    /// <summary>The provider code this adapter serves ("slack", "hubspot", …).</summary>
    string Code { get; }

    Task<AdapterResult> SyncCallAsync(IntegrationContext ctx, CallPayload payload, CancellationToken cancellationToken);

    Task<AdapterResult> SyncContactAsync(IntegrationContext ctx, ContactPayload payload, CancellationToken cancellationToken);

    Task<AdapterResult> SyncCompanyAsync(IntegrationContext ctx, CompanyPayload payload, CancellationToken cancellationToken);

    Task<AdapterResult> SyncOpportunityAsync(IntegrationContext ctx, OpportunityPayload payload, CancellationToken cancellationToken);

    Task<AdapterResult> SyncRecordingAsync(IntegrationContext ctx, RecordingPayload payload, CancellationToken cancellationToken);

    Task<AdapterResult> SyncTranscriptAsync(IntegrationContext ctx, TranscriptPayload payload, CancellationToken cancellationToken);

    Task<AdapterResult> SyncAiSummaryAsync(IntegrationContext ctx, AiSummaryPayload payload, CancellationToken cancellationToken);

    Task<AdapterResult> SyncBookmarkAsync(IntegrationContext ctx, BookmarkPayload payload, CancellationToken cancellationToken);

    Task<AdapterResult> SendMessageAsync(IntegrationContext ctx, MessagePayload payload, CancellationToken cancellationToken);

    Task<AdapterResult> DeleteActivityAsync(IntegrationContext ctx, DeleteActivityPayload payload, CancellationToken cancellationToken);

    Task<AdapterResult> TestConnectionAsync(IntegrationContext ctx, CancellationToken cancellationToken);
}
