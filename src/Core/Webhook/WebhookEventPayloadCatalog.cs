using CYVITIX.Services.Messaging.Integration;

namespace CYVITIX.Integration.Core.Webhook;

/// <summary>One known version of an event's webhook payload.</summary>
public sealed record WebhookEventPayloadEntry(BusinessEventType EventType, int Version);

/// <summary>
/// The webhook payload versions this library knows: version 1 of every event.
/// </summary>
public static class WebhookEventPayloadCatalog
{
    public static bool TryGet(BusinessEventType eventType, int version, out WebhookEventPayloadEntry entry)
    {
        entry = new WebhookEventPayloadEntry(eventType, version);
        return version == 1 && Enum.IsDefined(eventType);
    }
}
