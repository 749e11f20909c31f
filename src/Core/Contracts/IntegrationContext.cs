using CYVITIX.Integration.Core.Adapters;
using CYVITIX.Integration.Core.Entities;
using CYVITIX.Services.Messaging.Integration;

namespace CYVITIX.Integration.Core.Contracts;

/// <summary>
/// What the host hands an adapter with each event: the connection, the event's identity and
/// the tenant's settings for this provider.
/// </summary>
public sealed class IntegrationContext
{
    public required TenantIntegration Connection { get; init; }

    public string TenantCode { get; init; } = string.Empty;

    public BusinessEventType? EventType { get; init; }

    public int EventVersion { get; init; }

    public string? EventId { get; init; }

    /// <summary>When the event happened; <c>default</c> means unset.</summary>
    public DateTimeOffset OccurredAt { get; init; }

    /// <summary>The tenant's webhook payload template (JSON with {token} strings), if any.</summary>
    public string? PayloadTemplateJson { get; init; }

    /// <summary>The connection's named preferences; names ignore case.</summary>
    public Dictionary<string, string?> Preferences { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<CrmActivityConfig> ActivityConfigs { get; } = [];

    public List<CrmLookupObjectConfig> LookupObjects { get; } = [];

    public List<CrmUserMapping> UserMappings { get; } = [];
}
