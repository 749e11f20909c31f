using CYVITIX.Integration.Core.Enums;

namespace CYVITIX.Integration.Core.Contracts;

/// <summary>How an adapter operation ended.</summary>
public enum AdapterOutcome
{
    Success,
    Failed,
    Skipped,
    NotSupported,
}

/// <summary>
/// The outcome of one adapter operation, with what the adapter reported alongside it.
/// </summary>
public sealed class AdapterResult
{
    private AdapterResult(
        AdapterOutcome outcome,
        string? message = null,
        CrmErrorClass? errorClass = null,
        string? objectType = null,
        string? remoteId = null,
        string? json = null)
    {
        Outcome = outcome;
        Message = message;
        ErrorClass = errorClass;
        ObjectType = objectType;
        RemoteId = remoteId;
        Json = json;
    }

    public AdapterOutcome Outcome { get; }

    /// <summary>The failure message, skip reason, or note given with a success.</summary>
    public string? Message { get; }

    public CrmErrorClass? ErrorClass { get; }

    /// <summary>The remote object type written, e.g. "calls" or "Message".</summary>
    public string? ObjectType { get; }

    /// <summary>The id the remote system gave the written object.</summary>
    public string? RemoteId { get; }

    /// <summary>Metadata JSON on success; failure details JSON on failure.</summary>
    public string? Json { get; }

    public static AdapterResult Ok(string? objectType = null, string? remoteId = null, string? message = null, string? metadataJson = null)
        => new(AdapterOutcome.Success, message, null, objectType, remoteId, metadataJson);

    public static AdapterResult Fail(string message, CrmErrorClass? errorClass = null, string? detailsJson = null)
        => new(AdapterOutcome.Failed, message, errorClass, json: detailsJson);

    public static AdapterResult Skipped(string reason) => new(AdapterOutcome.Skipped, reason);

    public static AdapterResult NotSupported(string operation)
        => new(AdapterOutcome.NotSupported, $"{operation} is not supported");
}
