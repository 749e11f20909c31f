using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CYVITIX.Services.Messaging.Integration;

namespace CYVITIX.Integration.Core.Webhook;

/// <summary>
/// Builds a generic webhook's data object: the payload itself, or the tenant's template with its
/// {token}s filled in.
/// </summary>
public static partial class WebhookPayloadTemplateRenderer
{
    /// <summary>
    /// Without a template, the payload's own JSON object. With one, the template's JSON object
    /// whose string values (nested ones too) have each {token} replaced: tenantCode, eventId,
    /// occurredAt (ISO 8601), eventType, version, or a payload field by its JSON name, ignoring
    /// case. An unknown token becomes empty.
    /// </summary>
    public static JsonObject Render(
        BusinessEventType eventType,
        int version,
        string tenantCode,
        string eventId,
        DateTimeOffset occurredAt,
        string sourceJson,
        string? payloadTemplateJson)
    {
        var source = JsonNode.Parse(sourceJson) as JsonObject ?? new JsonObject();
        if (string.IsNullOrWhiteSpace(payloadTemplateJson))
        {
            return source;
        }

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in source)
        {
            fields.TryAdd(name, value is JsonValue v && v.TryGetValue<string>(out var text) ? text : value?.ToJsonString() ?? string.Empty);
        }

        // The event's own values win over payload fields of the same name.
        fields["tenantCode"] = tenantCode;
        fields["eventId"] = eventId;
        fields["occurredAt"] = occurredAt.ToString("o", CultureInfo.InvariantCulture);
        fields["eventType"] = eventType.ToString();
        fields["version"] = version.ToString(CultureInfo.InvariantCulture);

        var template = JsonNode.Parse(payloadTemplateJson)!.AsObject();
        return (JsonObject)Fill(template, fields)!;
    }

    private static JsonNode? Fill(JsonNode? node, IReadOnlyDictionary<string, string> fields) => node switch
    {
        JsonObject obj => new JsonObject(obj.Select(p => KeyValuePair.Create(p.Key, Fill(p.Value, fields)))),
        JsonArray array => new JsonArray(array.Select(item => Fill(item, fields)).ToArray()),
        JsonValue value when value.GetValueKind() == JsonValueKind.String => JsonValue.Create(
            Token().Replace(value.GetValue<string>(), m => fields.GetValueOrDefault(m.Groups["token"].Value, string.Empty))),
        _ => node?.DeepClone(),
    };

    [GeneratedRegex(@"\{(?<token>[A-Za-z0-9_.-]+)\}")]
    private static partial Regex Token();
}
