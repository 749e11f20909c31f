/*
 * Decides from a connection's named preferences, a string map, whether a call is synced and which
 * CRM object names an adapter writes. A preference that is missing, blank or not a valid bool
 * counts as on, so each switch only turns something off when it is set to false. Object names come
 * from the preference when it is non-blank, else from a per-provider default, and "hubspot" is the
 * only code with defaults.
 */
using System.Globalization;
using CYVITIX.Services.Messaging.Integration;

namespace CYVITIX.Integration.Core.Preferences;

/// <summary>
/// Reads a connection's named preferences: which events to sync and which CRM objects to write.
/// </summary>
public static class IntegrationPreferenceResolver
{
    /// <summary>True unless the preference is set to false.</summary>
    public static bool IsEnabled(IReadOnlyDictionary<string, string?> preferences, string name)
        => !(preferences.TryGetValue(name, out var value)
             && bool.TryParse(value?.Trim(), out var enabled)
             && !enabled);

    /// <summary>
    /// False when call sync is off, when the call's direction is switched off, or when the call
    /// is shorter than "MinCallDurationSeconds".
    /// </summary>
    public static bool ShouldSyncCall(IReadOnlyDictionary<string, string?> preferences, CallPayload call)
    {
        if (!IsEnabled(preferences, "SyncCalls"))
        {
            return false;
        }

        var direction = call.Direction ?? string.Empty;
        // Direction is matched by case-insensitive substring, so "Inbound", "incoming" or
        // "INBOUND_TRANSFER" all hit the inbound check. A null or unrecognized direction skips
        // both checks, and a text containing both words is checked against both switches.
        if ((direction.Contains("inbound", StringComparison.OrdinalIgnoreCase)
             || direction.Contains("incoming", StringComparison.OrdinalIgnoreCase))
            && !IsEnabled(preferences, "SyncInboundCalls"))
        {
            return false;
        }

        if ((direction.Contains("outbound", StringComparison.OrdinalIgnoreCase)
             || direction.Contains("outgoing", StringComparison.OrdinalIgnoreCase))
            && !IsEnabled(preferences, "SyncOutboundCalls"))
        {
            return false;
        }

        // With MinCallDurationSeconds "30", a 12-second call gives 12 < 30, so it returns false. A
        // missing or non-integer value keeps the call, and so does a null DurationSeconds, because
        // the lifted comparison null < 30 is false.
        return !(preferences.TryGetValue("MinCallDurationSeconds", out var min)
                 && int.TryParse(min, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minSeconds)
                 && call.DurationSeconds < minSeconds);
    }

    /// <summary>
    /// Defaults(code) is evaluated before the preference is read, so a code other than hubspot
    /// throws even when ContactObject is set; the three resolvers below behave the same way.
    /// </summary>
    public static string ResolveContactObject(string code, IReadOnlyDictionary<string, string?> preferences)
        => Resolve(preferences, "ContactObject", Defaults(code).Contact);

    public static string ResolveCompanyObject(string code, IReadOnlyDictionary<string, string?> preferences)
        => Resolve(preferences, "CompanyObject", Defaults(code).Company);

    public static string ResolveOpportunityObject(string code, IReadOnlyDictionary<string, string?> preferences)
        => Resolve(preferences, "OpportunityObject", Defaults(code).Opportunity);

    /// <summary>The CRM object path a call activity is created under.</summary>
    public static string ResolveCallActivityObject(string code, IReadOnlyDictionary<string, string?> preferences)
        => Resolve(preferences, "CallActivityObject", Defaults(code).CallActivity);

    /// <summary>
    /// A whitespace-only value falls back; otherwise the value is trimmed, so " deals " gives
    /// "deals".
    /// </summary>
    private static string Resolve(IReadOnlyDictionary<string, string?> preferences, string name, string fallback)
        => preferences.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;

    private static (string Contact, string Company, string Opportunity, string CallActivity) Defaults(string code)
        => code.ToLowerInvariant() switch
        {
            "hubspot" => ("contact", "company", "deal", "calls"),
            _ => throw new ArgumentOutOfRangeException(nameof(code), code, "No default CRM objects for this provider"),
        };
}
