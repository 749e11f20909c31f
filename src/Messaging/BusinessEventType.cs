namespace CYVITIX.Services.Messaging.Integration;

/// <summary>The product events an integration can be told about.</summary>
public enum BusinessEventType
{
    CallEvent,
    CallStarted,
    CallAnswered,
    CallEnded,
    CallFailed,
    CallForwarded,
    CallTransferred,
    CallMissed,
    ContactUpdated,
    RecordingReady,
    TranscriptReady,
    AiSummaryReady,
    BookmarkTriggered,
    CrmSyncCompleted,
    CrmSyncFailed,
}
