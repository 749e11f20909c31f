/*
 * Plain data carriers for the events adapters receive: calls, contacts, companies, opportunities,
 * recordings, transcripts, AI summaries, bookmarks, system alerts and CRM sync results. Every
 * property is settable and nullable, so a sender may fill only the fields it has, and readers must
 * cope with nulls. IntegrationPreferenceResolver.ShouldSyncCall reads a call's Direction and
 * DurationSeconds, and the webhook template renderer exposes each property as a {token} by its
 * JSON name.
 */
namespace CYVITIX.Services.Messaging.Integration;

/// <summary>A call and its outcome.</summary>
public sealed class CallPayload
{
    /// <summary>
    /// In a webhook template this field is reached as {callId} in any casing, because the renderer
    /// matches payload JSON names ignoring case.
    /// </summary>
    public string? CallId { get; set; }

    /// <summary>"Inbound"/"Incoming" or "Outbound"/"Outgoing".</summary>
    public string? Direction { get; set; }

    public string? Disposition { get; set; }

    public string? ContactName { get; set; }

    public string? CallerName { get; set; }

    public string? ContactEmail { get; set; }

    public string? FromNumber { get; set; }

    public string? ToNumber { get; set; }

    public string? UserId { get; set; }

    public string? UserName { get; set; }

    public string? UserEmail { get; set; }

    /// <summary>
    /// Compared with MinCallDurationSeconds by ShouldSyncCall. A null value never counts as shorter
    /// than the minimum, so such a call is kept.
    /// </summary>
    public int? DurationSeconds { get; set; }

    /// <summary>
    /// Stored separately from DurationSeconds. Nothing here derives one from the other or checks
    /// that they agree.
    /// </summary>
    public DateTimeOffset? StartedAt { get; set; }

    public DateTimeOffset? EndedAt { get; set; }
}

public sealed class ContactPayload
{
    public string? ContactId { get; set; }

    public string? FirstName { get; set; }

    public string? LastName { get; set; }

    public string? Email { get; set; }

    public string? Phone { get; set; }
}

public sealed class CompanyPayload
{
    public string? CompanyId { get; set; }
}

public sealed class OpportunityPayload
{
    public string? OpportunityId { get; set; }
}

/// <summary>An activity to delete remotely; no adapter reads its fields yet.</summary>
public sealed class DeleteActivityPayload
{
}

public sealed class RecordingPayload
{
    public string? CallId { get; set; }

    public string? UserName { get; set; }

    public string? UserEmail { get; set; }

    public string? ContentType { get; set; }

    /// <summary>
    /// Kept as a long, so sizes above int's 2,147,483,647-byte limit still fit.
    /// </summary>
    public long? FileSizeBytes { get; set; }

    public string? RecordingUrl { get; set; }
}

public sealed class TranscriptPayload
{
    public string? CallId { get; set; }

    public string? UserName { get; set; }

    public string? UserEmail { get; set; }

    public string? TranscriptText { get; set; }

    public int? WordCount { get; set; }

    public string? TranscriptionLanguage { get; set; }
}

public sealed class AiSummaryPayload
{
    public string? CallId { get; set; }

    public string? UserName { get; set; }

    public string? UserEmail { get; set; }

    public string? SummaryText { get; set; }
}

public sealed class BookmarkPayload
{
    public string? CallId { get; set; }

    public string? Label { get; set; }

    public string? UserName { get; set; }

    public string? UserEmail { get; set; }

    public string? Category { get; set; }

    public string? BookmarkType { get; set; }

    public DateTimeOffset? OccurredAt { get; set; }
}

/// <summary>A system alert: "Key: value" lines, optionally with a JSON blob.</summary>
public sealed class MessagePayload
{
    public string? Title { get; set; }

    public string? Text { get; set; }

    public string? Severity { get; set; }

    public string? AlertType { get; set; }

    public string? SourceTenantCode { get; set; }
}

/// <summary>The result of writing a call to a CRM.</summary>
public sealed class CrmSyncResultPayload
{
    public string? CallId { get; set; }

    public string? CrmProvider { get; set; }

    public string? ObjectType { get; set; }

    public string? TaskId { get; set; }

    public string? RemoteObjectId { get; set; }

    /// <summary>
    /// Starts as an empty list, but the type allows null, so a caller can still assign null here.
    /// </summary>
    public IReadOnlyList<CrmSyncRelatedRecord>? RelatedRecords { get; set; } = [];

    public string? ErrorCode { get; set; }

    public string? ErrorMessage { get; set; }

    public DateTimeOffset? SyncedAt { get; set; }
}

/// <summary>A CRM record the synced call was linked to.</summary>
public sealed class CrmSyncRelatedRecord
{
    public string? ObjectType { get; set; }

    public string? RemoteId { get; set; }

    /// <summary>"owner", "contact", "company", …</summary>
    public string? Role { get; set; }
}
