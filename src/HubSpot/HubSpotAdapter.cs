/*
 * Syncs call records into HubSpot as CRM activity objects and reports each outcome as an
 * AdapterResult. For a call, SyncCallAsync picks the target object and its activity config from
 * the context and builds the property map from field mappings and defaults. It then resolves an
 * owner and, when lookup objects are configured, searches HubSpot by the call's phone numbers to
 * decide whether to write. Searches and the create request go over HTTP with the connection's
 * bearer token, and non-success responses are parsed and classified into an error class and a
 * retryable flag. A failed search is raised as a private exception and turned back into a failed
 * result by SyncCallAsync, so it never reads as "no match". The contact, company, opportunity,
 * recording, transcript and AI summary methods send no requests and build their results from
 * preferences and payload ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CYVITIX.Integration.Core.Adapters;
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Integration.Core.Entities;
using CYVITIX.Integration.Core.Enums;
using CYVITIX.Integration.Core.Preferences;
using CYVITIX.Services.Messaging.Integration;

namespace CYVITIX.Integration.Adapters.HubSpot;

public sealed class HubSpotAdapter : IntegrationAdapterBase
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<HubSpotAdapter> _logger;
    /// <summary>
    /// Matches a brace-wrapped token of letters, digits, underscores, dots or hyphens and captures
    /// its inside as "token"; for "{call.fromNumber} to {To}" it yields "call.fromNumber" and "To".
    /// Text with spaces or other characters inside braces is not a token and is left untouched.
    /// </summary>
    private static readonly Regex TemplateTokenRegex = new("\\{(?<token>[A-Za-z0-9_.-]+)\\}", RegexOptions.Compiled);
    /// <summary>
    /// Matches any single non-digit character; every use passes it to Replace with an empty string,
    /// so it strips a value down to its digits, e.g. "+1 (555) 010-0199" becomes "15550100199".
    /// </summary>
    private static readonly Regex DigitsOnlyRegex = new("[^0-9]", RegexOptions.Compiled);

    public HubSpotAdapter(IHttpClientFactory httpClientFactory, ILogger<HubSpotAdapter> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// The code handed to the preference resolvers so they pick HubSpot-specific object names.
    /// </summary>
    public override string Code => "hubspot";

    public override async Task<AdapterResult> SyncCallAsync(IntegrationContext ctx, CallPayload payload, CancellationToken cancellationToken)
    {
        // Checked first so that neither the preference filters nor any HTTP request run without a
        // bearer token to send.
        if (string.IsNullOrWhiteSpace(ctx.Connection.AccessToken))
        {
            return AdapterResult.Fail("HubSpot connection is missing access token");
        }

        // Preference filters are checked before any config lookup or HTTP work, so a filtered call
        // costs no request.
        if (!IntegrationPreferenceResolver.ShouldSyncCall(ctx.Preferences, payload))
        {
            return AdapterResult.Skipped("Call sync skipped by IntegrationPreference filters");
        }
        // The object type is resolved before the config because the config lookup then prefers the
        // config whose TargetObjectName equals this type; the same pair is reused for the subject,
        // the properties and the create URL.
        var remoteObjectType = ResolveCallActivityObject(ctx);
        var activityConfig = ResolveCallActivityConfig(ctx, remoteObjectType);
        var resolvedSubject = ResolveSubject(ctx, payload, remoteObjectType);
        var properties = BuildCallProperties(payload, resolvedSubject, activityConfig);
        CallLinkageResult linkage;
        try
        {
            // Linkage runs after the properties are built but before any write; it may query
            // HubSpot once per phone candidate and lookup object until a single record matches.
            linkage = await ResolveCallLinkageAsync(ctx, payload, activityConfig, cancellationToken).ConfigureAwait(false);
        }
        catch (HubSpotSearchFailedException ex)
        {
            // A failed lookup search is reported like a failed write, so a retry scheduler sees its
            // errorClass and retryable instead of a skipped or unlinked call.
            return AdapterResult.Fail(
                ex.Failure.ErrorMessage!,
                ex.Failure.ErrorClass,
                JsonSerializer.Serialize(new
                {
                    errorClass = ex.Failure.ErrorClass,
                    retryable = ex.Failure.Retryable,
                    statusCode = ex.Failure.StatusCode,
                    providerErrorCode = ex.Failure.ProviderErrorCode,
                    providerErrorMessage = ex.Failure.ProviderErrorMessage
                }));
        }

        // ShouldWrite is false only for an unmatched lookup when the config forbids unmatched
        // writes; its reason text is passed through as the skip message.
        if (!linkage.ShouldWrite)
        {
            return AdapterResult.Skipped(linkage.SkipReason ?? "Call sync skipped due to CRM linkage rules");
        }

        // Set after the mapped properties, so a resolved owner replaces any hubspot_owner_id value
        // produced by a field mapping; with no owner, a mapped value stays.
        if (!string.IsNullOrWhiteSpace(linkage.OwnerId))
        {
            properties["hubspot_owner_id"] = linkage.OwnerId;
        }

        var write = await CreateHubSpotRecordAsync(ctx, remoteObjectType, properties, cancellationToken).ConfigureAwait(false);
        if (!write.Success)
        {
            // The failure details include the owner, the matched record and the lookup
            // diagnostics, so a failed write still shows what the call was tied to.
            return AdapterResult.Fail(
                write.ErrorMessage ?? "HubSpot call sync failed",
                write.ErrorClass,
                JsonSerializer.Serialize(new
                {
                    errorClass = write.ErrorClass,
                    retryable = write.Retryable,
                    statusCode = write.StatusCode,
                    providerErrorCode = write.ProviderErrorCode,
                    providerErrorMessage = write.ProviderErrorMessage,
                    ownerId = linkage.OwnerId,
                    matchedRecordKind = linkage.MatchedRecordKind,
                    matchedRecordId = linkage.MatchedRecordId,
                    lookup = linkage.Diagnostics
                }));
        }

        _logger.LogInformation(
            "HubSpot SyncCall tenant={Tenant} call={CallId} object={ObjectType} remote={RemoteId}",
            ctx.TenantCode,
            payload.CallId,
            remoteObjectType,
            write.RemoteId);

        // The success details carry the subject, owner, match and lookup diagnostics alongside the
        // create status code; RemoteId is the id HubSpot returned for the new record.
        return AdapterResult.Ok(remoteObjectType, write.RemoteId, null, JsonSerializer.Serialize(new
        {
            resolvedSubject,
            ownerId = linkage.OwnerId,
            matchedRecordKind = linkage.MatchedRecordKind,
            matchedRecordId = linkage.MatchedRecordId,
            lookup = linkage.Diagnostics,
            statusCode = write.StatusCode
        }));
    }

    public override async Task<AdapterResult> SyncContactAsync(IntegrationContext ctx, ContactPayload payload, CancellationToken cancellationToken)
    {
        var remoteObjectType = IntegrationPreferenceResolver.ResolveContactObject(Code, ctx.Preferences);
        var remoteId = $"hs-{remoteObjectType}-{payload.ContactId}";
        _logger.LogInformation(
            "HubSpot SyncContact tenant={Tenant} contact={ContactId} object={ObjectType} remote={RemoteId}",
            ctx.TenantCode,
            payload.ContactId,
            remoteObjectType,
            remoteId);
        await Task.CompletedTask.ConfigureAwait(false);
        return AdapterResult.Ok(remoteObjectType, remoteId);
    }

    public override async Task<AdapterResult> SyncCompanyAsync(IntegrationContext ctx, CompanyPayload payload, CancellationToken cancellationToken)
    {
        var remoteObjectType = IntegrationPreferenceResolver.ResolveCompanyObject(Code, ctx.Preferences);
        var remoteId = $"hs-{remoteObjectType}-{payload.CompanyId}";
        await Task.CompletedTask.ConfigureAwait(false);
        return AdapterResult.Ok(remoteObjectType, remoteId);
    }

    public override async Task<AdapterResult> SyncOpportunityAsync(IntegrationContext ctx, OpportunityPayload payload, CancellationToken cancellationToken)
    {
        var remoteObjectType = IntegrationPreferenceResolver.ResolveOpportunityObject(Code, ctx.Preferences);
        var remoteId = $"hs-{remoteObjectType}-{payload.OpportunityId}";
        await Task.CompletedTask.ConfigureAwait(false);
        return AdapterResult.Ok(remoteObjectType, remoteId);
    }

    public override async Task<AdapterResult> SyncRecordingAsync(IntegrationContext ctx, RecordingPayload payload, CancellationToken cancellationToken)
    {
        if (!IntegrationPreferenceResolver.IsEnabled(ctx.Preferences, "SyncRecording"))
        {
            return AdapterResult.Skipped("Recording sync disabled by preference");
        }

        var remoteObjectType = IntegrationPreferenceResolver.ResolveCallActivityObject(Code, ctx.Preferences);
        await Task.CompletedTask.ConfigureAwait(false);
        return AdapterResult.Ok(remoteObjectType);
    }

    public override async Task<AdapterResult> SyncTranscriptAsync(IntegrationContext ctx, TranscriptPayload payload, CancellationToken cancellationToken)
    {
        if (!IntegrationPreferenceResolver.IsEnabled(ctx.Preferences, "SyncTranscript"))
        {
            return AdapterResult.Skipped("Transcript sync disabled by preference");
        }

        var remoteObjectType = IntegrationPreferenceResolver.ResolveCallActivityObject(Code, ctx.Preferences);
        await Task.CompletedTask.ConfigureAwait(false);
        return AdapterResult.Ok(remoteObjectType);
    }

    public override async Task<AdapterResult> SyncAiSummaryAsync(IntegrationContext ctx, AiSummaryPayload payload, CancellationToken cancellationToken)
    {
        if (!IntegrationPreferenceResolver.IsEnabled(ctx.Preferences, "SyncAISummary"))
        {
            return AdapterResult.Skipped("AI summary sync disabled by preference");
        }

        var remoteObjectType = IntegrationPreferenceResolver.ResolveCallActivityObject(Code, ctx.Preferences);
        await Task.CompletedTask.ConfigureAwait(false);
        return AdapterResult.Ok(remoteObjectType);
    }

    /// <summary>
    /// Picks the first enabled call config that names a target object, in the order ActivityConfigs
    /// are listed; when none does, the object name comes from the preference resolver.
    /// </summary>
    private string ResolveCallActivityObject(IntegrationContext ctx)
    {
        var activityConfig = ResolveCallActivityConfig(ctx);
        return activityConfig?.TargetObjectName ?? IntegrationPreferenceResolver.ResolveCallActivityObject(Code, ctx.Preferences);
    }

    /// <summary>
    /// With no type given it behaves like the lookup above. With a type, it prefers an enabled call
    /// config for that object name, compared case-insensitively, and otherwise falls back to the
    /// first enabled call config even if that names another object or none; so when the type came
    /// from preferences, an unrelated call config can still supply mappings and owner rules.
    /// </summary>
    private CrmActivityConfig? ResolveCallActivityConfig(IntegrationContext ctx, string? remoteObjectType = null)
    {
        if (string.IsNullOrWhiteSpace(remoteObjectType))
        {
            return ctx.ActivityConfigs.FirstOrDefault(x => x.Enabled && x.Kind == ActivityKind.Call && !string.IsNullOrWhiteSpace(x.TargetObjectName));
        }

        return ctx.ActivityConfigs.FirstOrDefault(x =>
                   x.Enabled &&
                   x.Kind == ActivityKind.Call &&
                   string.Equals(x.TargetObjectName, remoteObjectType, StringComparison.OrdinalIgnoreCase)) ??
               ctx.ActivityConfigs.FirstOrDefault(x => x.Enabled && x.Kind == ActivityKind.Call);
    }

    /// <summary>
    /// An enabled mapping targeting hs_call_title decides the subject when it yields non-blank
    /// text; otherwise a fixed pattern is filled with defaults, e.g. Direction "Inbound", a blank
    /// disposition and no contact name give "Inbound Completed call - Unknown".
    /// </summary>
    private string ResolveSubject(IntegrationContext ctx, CallPayload payload, string? remoteObjectType)
    {
        var activityConfig = ResolveCallActivityConfig(ctx, remoteObjectType);
        var titleMapping = activityConfig?.FieldMappings.FirstOrDefault(x => x.Enabled && string.Equals(x.TargetField, "hs_call_title", StringComparison.OrdinalIgnoreCase));
        if (titleMapping is not null)
        {
            var mappedValue = ResolveMappedValue(titleMapping, payload)?.ToString();
            if (!string.IsNullOrWhiteSpace(mappedValue))
            {
                return mappedValue;
            }
        }

        var direction = string.IsNullOrWhiteSpace(payload.Direction) ? "Unknown" : payload.Direction;
        var disposition = string.IsNullOrWhiteSpace(payload.Disposition) ? "Completed" : payload.Disposition;
        var contactName = string.IsNullOrWhiteSpace(payload.ContactName) ? "Unknown" : payload.ContactName;
        return $"{direction} {disposition} call - {contactName}";
    }

    private static Dictionary<string, string?> BuildCallProperties(CallPayload payload, string resolvedSubject, CrmActivityConfig? activityConfig)
    {
        // Keys ignore case, so mappings to "HS_CALL_TITLE" and "hs_call_title" land on one entry
        // and the later mapping wins.
        var properties = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        if (activityConfig is not null)
        {
            // Mappings run in list order and write through the indexer, so each overwrites any
            // earlier value for the same target field.
            foreach (var mapping in activityConfig.FieldMappings.Where(x => x.Enabled))
            {
                var value = ResolveMappedValueStatic(mapping, payload)?.ToString();
                // A blank value is dropped only when SkipIfEmpty is set; otherwise the key is
                // stored with its blank or null value, which also keeps the defaults below from
                // filling that field.
                if (string.IsNullOrWhiteSpace(value) && mapping.SkipIfEmpty)
                {
                    continue;
                }

                properties[mapping.TargetField] = value;
            }
        }

        // TryAdd fills only fields no mapping produced, so every configured mapping outranks these
        // defaults; title, status, direction and body are therefore always present, and status is
        // "COMPLETED" unless mapped.
        properties.TryAdd("hs_call_title", resolvedSubject);
        properties.TryAdd("hs_call_status", "COMPLETED");
        properties.TryAdd("hs_call_direction", ResolveHubSpotDirection(payload.Direction));
        properties.TryAdd("hs_call_body", BuildCallBody(payload));
        if (payload.StartedAt.HasValue)
        {
            // The timestamp is milliseconds since the Unix epoch written as a decimal string; a
            // start 1.5 seconds after the epoch becomes "1500".
            var timestamp = payload.StartedAt.Value.ToUnixTimeMilliseconds();
            properties.TryAdd("hs_timestamp", timestamp.ToString());
        }
        if (payload.DurationSeconds.HasValue)
        {
            properties.TryAdd("hs_call_duration", payload.DurationSeconds.Value.ToString());
        }
        if (!string.IsNullOrWhiteSpace(payload.FromNumber))
        {
            properties.TryAdd("hs_call_from_number", payload.FromNumber);
        }
        if (!string.IsNullOrWhiteSpace(payload.ToNumber))
        {
            properties.TryAdd("hs_call_to_number", payload.ToNumber);
        }

        return properties;
    }

    /// <summary>
    /// Blank parts get placeholders, e.g. CallId "c1", Direction "Outbound", a blank disposition,
    /// FromNumber "+15550100" and no ToNumber give "Call c1: Outbound, Completed, From +15550100,
    /// To Unknown".
    /// </summary>
    private static string BuildCallBody(CallPayload payload)
        => $"Call {payload.CallId}: {(string.IsNullOrWhiteSpace(payload.Direction) ? "Unknown" : payload.Direction)}, {(string.IsNullOrWhiteSpace(payload.Disposition) ? "Completed" : payload.Disposition)}, From {(string.IsNullOrWhiteSpace(payload.FromNumber) ? "Unknown" : payload.FromNumber)}, To {(string.IsNullOrWhiteSpace(payload.ToNumber) ? "Unknown" : payload.ToNumber)}";

    /// <summary>
    /// Maps free-form direction text onto HubSpot's three direction values by substring, ignoring
    /// case.
    /// </summary>
    private static string ResolveHubSpotDirection(string? direction)
    {
        if (string.IsNullOrWhiteSpace(direction))
        {
            return "UNKNOWN";
        }

        // "out" is tested before "in" because "Outgoing" contains both; in the other order it
        // would map to INBOUND. "Inbound" and "Incoming" contain only "in".
        if (direction.Contains("out", StringComparison.OrdinalIgnoreCase))
        {
            return "OUTBOUND";
        }

        if (direction.Contains("in", StringComparison.OrdinalIgnoreCase))
        {
            return "INBOUND";
        }

        return "UNKNOWN";
    }

    /// <summary>
    /// A "template" transformation takes precedence over SourceField; otherwise a SourceField of
    /// "Constant" returns ConstantValue as is, and any other field is read from the payload, with
    /// unknown names giving null.
    /// </summary>
    private object? ResolveMappedValue(CrmFieldMapping mapping, CallPayload payload)
    {
        if (string.Equals(mapping.Transformation, "template", StringComparison.OrdinalIgnoreCase))
        {
            // The pattern comes from the "pattern" string in the transformation arguments, then
            // ConstantValue, then the built-in pattern. With the built-in one, Direction "Inbound"
            // and no disposition or name give "Inbound  call -": empty tokens become empty strings
            // and Trim removes only the outer spaces, so the inner double space stays.
            var pattern = ReadTemplatePattern(mapping.TransformationArgsJson) ?? mapping.ConstantValue ?? "{Direction} {Status} call - {Name}";
            return ApplyTemplate(pattern, payload);
        }

        if (string.Equals(mapping.SourceField, "Constant", StringComparison.OrdinalIgnoreCase))
        {
            return mapping.ConstantValue;
        }

        return ResolveSourceValue(mapping.SourceField, payload);
    }

    /// <summary>
    /// Gives the same results as ResolveMappedValue, with the template applied inline so the static
    /// property builder can call it.
    /// </summary>
    private static object? ResolveMappedValueStatic(CrmFieldMapping mapping, CallPayload payload)
    {
        if (string.Equals(mapping.Transformation, "template", StringComparison.OrdinalIgnoreCase))
        {
            var pattern = ReadTemplatePattern(mapping.TransformationArgsJson) ?? mapping.ConstantValue ?? "{Direction} {Status} call - {Name}";
            return TemplateTokenRegex.Replace(
                pattern,
                match => ResolveTemplateToken(match.Groups["token"].Value, payload) ?? string.Empty)
                .Trim();
        }

        if (string.Equals(mapping.SourceField, "Constant", StringComparison.OrdinalIgnoreCase))
        {
            return mapping.ConstantValue;
        }

        return ResolveSourceValue(mapping.SourceField, payload);
    }

    /// <summary>
    /// Keys are compared after lower-casing, so "Call.FromNumber" and "call.fromnumber" match;
    /// "call.status" and "call.disposition" both read Disposition.
    /// </summary>
    private static string? ResolveSourceValue(string sourceField, CallPayload payload)
    {
        // Start and end times are converted to UTC and formatted with a literal Z; a null payload
        // value or an unrecognised key yields null.
        return sourceField.ToLowerInvariant() switch
        {
            "call.direction" => payload.Direction,
            "call.status" => payload.Disposition,
            "call.disposition" => payload.Disposition,
            "call.contactname" or "call.name" => payload.ContactName,
            "call.fromnumber" => payload.FromNumber,
            "call.tonumber" => payload.ToNumber,
            "call.callid" => payload.CallId,
            "call.durationseconds" => payload.DurationSeconds?.ToString(),
            "call.startedat" => payload.StartedAt?.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            "call.endedat" => payload.EndedAt?.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            "call.userid" => payload.UserId,
            _ => null
        };
    }

    private string ApplyTemplate(string pattern, CallPayload payload)
    {
        return TemplateTokenRegex.Replace(
                pattern,
                match => ResolveTemplateToken(match.Groups["token"].Value, payload) ?? string.Empty)
            .Trim();
    }

    /// <summary>
    /// Returns null when the arguments are blank, not valid JSON, or have no string "pattern"
    /// property, which sends the callers on to ConstantValue and then the built-in pattern.
    /// </summary>
    private static string? ReadTemplatePattern(string? transformationArgsJson)
    {
        if (string.IsNullOrWhiteSpace(transformationArgsJson))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(transformationArgsJson);
            if (doc.RootElement.TryGetProperty("pattern", out var patternElement)
                && patternElement.ValueKind == JsonValueKind.String)
            {
                return patternElement.GetString();
            }
        }
        catch (JsonException)
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Accepts both short names and "call."-prefixed names, ignoring case, so "{Name}" and
    /// "{call.contactName}" read the same value; there is no token for start or end time, and an
    /// unknown token yields null, which the template callers replace with an empty string.
    /// </summary>
    private static string? ResolveTemplateToken(string token, CallPayload payload)
    {
        return token.ToLowerInvariant() switch
        {
            "direction" or "call.direction" => payload.Direction,
            "status" or "disposition" or "call.status" or "call.disposition" => payload.Disposition,
            "name" or "contactname" or "call.contactname" => payload.ContactName,
            "from" or "fromnumber" or "call.fromnumber" => payload.FromNumber,
            "to" or "tonumber" or "call.tonumber" => payload.ToNumber,
            "callid" or "call.callid" => payload.CallId,
            "durationseconds" or "call.durationseconds" => payload.DurationSeconds?.ToString(),
            "userid" or "call.userid" => payload.UserId,
            _ => null
        };
    }

    /// <summary>
    /// Owner resolution needs no network; the lookup runs only when at least one enabled lookup
    /// object exists, tried in ascending Priority.
    /// </summary>
    private async Task<CallLinkageResult> ResolveCallLinkageAsync(
        IntegrationContext ctx,
        CallPayload payload,
        CrmActivityConfig? activityConfig,
        CancellationToken cancellationToken)
    {
        var ownerId = ResolveOwnerId(ctx, payload, activityConfig);
        var lookupConfigs = ctx.LookupObjects
            .Where(x => x.Enabled)
            .OrderBy(x => x.Priority)
            .ToList();

        // With no lookup rules the call is always written, without match data or diagnostics.
        if (lookupConfigs.Count == 0)
        {
            return new CallLinkageResult(true, null, ownerId, null, null, null);
        }

        var lookup = await ResolveLookupMatchAsync(ctx, payload, lookupConfigs, cancellationToken).ConfigureAwait(false);
        if (lookup.Match is null)
        {
            // Skipping needs a config that sets WriteWhenUnmatched to false; with no activity
            // config, an unmatched call is still written.
            if (activityConfig is { WriteWhenUnmatched: false })
            {
                return new CallLinkageResult(false, "Call sync skipped because no HubSpot record matched phone lookup rules", ownerId, null, null, lookup.Diagnostics);
            }

            return new CallLinkageResult(true, null, ownerId, null, null, lookup.Diagnostics);
        }

        return new CallLinkageResult(true, null, ownerId, lookup.Match.Kind.ToString(), lookup.Match.RemoteId, lookup.Diagnostics);
    }

    /// <summary>
    /// Without an activity config there is no owner mode, so no owner is set; the mapped user is
    /// computed up front even for modes that ignore it.
    /// </summary>
    private static string? ResolveOwnerId(IntegrationContext ctx, CallPayload payload, CrmActivityConfig? activityConfig)
    {
        if (activityConfig is null)
        {
            return null;
        }

        var mappedOwnerId = ResolveMappedRemoteOwnerId(ctx, payload.UserId);
        // Skip and LeaveUnassigned both yield no owner here, and any mode not listed behaves like
        // MappedThenConfiguredFallback.
        return activityConfig.OwnerMode switch
        {
            OwnerAssignmentMode.MappedCrmUser => mappedOwnerId,
            OwnerAssignmentMode.MappedThenConfiguredFallback => mappedOwnerId ?? activityConfig.FallbackRemoteOwnerId,
            OwnerAssignmentMode.LeaveUnassigned => null,
            OwnerAssignmentMode.ConfiguredFallback => activityConfig.FallbackRemoteOwnerId,
            OwnerAssignmentMode.Skip => null,
            _ => mappedOwnerId ?? activityConfig.FallbackRemoteOwnerId
        };
    }

    /// <summary>
    /// The call's UserId matches a mapping by TenantUserId when it parses as a GUID, or by remote
    /// email or user name ignoring case; the first enabled mapping with a non-blank RemoteUserId
    /// that fits wins, in list order.
    /// </summary>
    private static string? ResolveMappedRemoteOwnerId(IntegrationContext ctx, string? userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return null;
        }

        var hasGuid = Guid.TryParse(userId, out var parsed);
        var mapping = ctx.UserMappings.FirstOrDefault(x =>
            x.Enabled
            && !string.IsNullOrWhiteSpace(x.RemoteUserId)
            && ((hasGuid && x.TenantUserId == parsed)
                || string.Equals(x.RemoteUserEmail, userId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.RemoteUserName, userId, StringComparison.OrdinalIgnoreCase)));

        return mapping?.RemoteUserId;
    }

    private async Task<LookupResolutionResult> ResolveLookupMatchAsync(
        IntegrationContext ctx,
        CallPayload payload,
        IReadOnlyList<CrmLookupObjectConfig> lookupConfigs,
        CancellationToken cancellationToken)
    {
        // With no usable phone numbers there is nothing to search, so no request is sent and the
        // diagnostics hold only MatchSource "none".
        var candidates = BuildLookupCandidates(payload);
        if (candidates.Count == 0)
        {
            return new LookupResolutionResult(null, new LookupDiagnostics { MatchSource = "none" });
        }

        var diagnostics = new LookupDiagnostics
        {
            Candidates = candidates,
            Strategies = new List<string>()
        };

        // Candidate-major order: each phone number is tried against every lookup object before the
        // next number. With two numbers and two objects, a hit on the second number's first object
        // leaves three entries in Strategies, one per search attempted.
        foreach (var candidate in candidates)
        {
            foreach (var lookup in lookupConfigs)
            {
                diagnostics.Strategies.Add($"{lookup.ObjectName}:{lookup.Strategy}");
                var match = await FindSingleLookupMatchAsync(ctx, lookup, candidate, cancellationToken).ConfigureAwait(false);
                if (match is null)
                {
                    continue;
                }

                // The with-copy shares the Candidates and Strategies lists with the original and
                // adds the matching object, the matching number and the match source from the
                // single-match result.
                var matchedDiagnostics = diagnostics with
                {
                    MatchedObject = lookup.ObjectName,
                    MatchedCandidate = candidate,
                    MatchSource = match.Diagnostics?.MatchSource
                };

                return new LookupResolutionResult(match, matchedDiagnostics);
            }
        }

        // A HubSpotSearchFailedException from any search escapes this loop, so later candidates
        // and objects are not tried.
        return new LookupResolutionResult(null, diagnostics with { MatchSource = "none" });
    }

    private async Task<LookupMatch?> FindSingleLookupMatchAsync(
        IntegrationContext ctx,
        CrmLookupObjectConfig lookup,
        string candidatePhone,
        CancellationToken cancellationToken)
    {
        // CrmNativeLookup sends no search here and never matches, so the loop moves on to the next
        // lookup object.
        if (lookup.Strategy == PhoneLookupStrategy.CrmNativeLookup)
        {
            return null;
        }

        var filters = BuildHubSpotFilters(ctx, lookup, candidatePhone);
        if (filters.Count == 0)
        {
            return null;
        }

        // Only exactly one result counts as a match; the search asks for at most two, so two
        // results mean the phone is ambiguous, which is logged and treated like no match.
        var results = await ExecuteHubSpotSearchAsync(ctx, lookup, filters, cancellationToken).ConfigureAwait(false);
        if (results.Count == 1)
        {
            return new LookupMatch(
                lookup.Kind,
                results[0],
                new LookupDiagnostics
                {
                    MatchSource = lookup.Strategy == PhoneLookupStrategy.HubSpotSpecific ? "hubspot-search" : "field-search",
                    MatchedObject = lookup.ObjectName,
                    MatchedCandidate = candidatePhone
                });
        }

        if (results.Count > 1)
        {
            _logger.LogInformation("HubSpot lookup ambiguous tenant={Tenant} object={ObjectName} phone={Phone}", ctx.TenantCode, lookup.ObjectName, candidatePhone);
        }

        return null;
    }

    /// <summary>
    /// Builds one filter per lookup field, in ascending Priority, from the candidate normalised for
    /// that field.
    /// </summary>
    private static List<HubSpotFilter> BuildHubSpotFilters(IntegrationContext ctx, CrmLookupObjectConfig lookup, string candidatePhone)
    {
        var filters = new List<HubSpotFilter>();
        var lookupFields = lookup.PhoneFields
            .Where(x => x.UseForLookup && !string.IsNullOrWhiteSpace(x.FieldName))
            .OrderBy(x => x.Priority)
            .ToList();

        // When no field is marked for lookup, a single default field "phone" is searched with
        // digits-only normalisation and an exact match.
        if (lookupFields.Count == 0)
        {
            lookupFields.Add(new CrmLookupFieldConfig
            {
                FieldName = "phone",
                MatchMode = PhoneMatchMode.ExactE164,
                Normalization = PhoneNormalizationStrategy.DigitsOnly
            });
        }

        foreach (var fieldConfig in lookupFields)
        {
            var normalized = NormalizePhone(candidatePhone, fieldConfig.Normalization, ctx.Connection.DefaultCountryCode);
            // A number that normalises to nothing, such as one with no digits under a digits-based
            // strategy, adds no filter; if every field does so, the caller skips the search.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                continue;
            }

            var matchOperator = fieldConfig.MatchMode switch
            {
                PhoneMatchMode.ExactE164 or PhoneMatchMode.ExactNormalized => "EQ",
                PhoneMatchMode.Suffix or PhoneMatchMode.Contains => "CONTAINS_TOKEN",
                _ => "EQ"
            };

            // Suffix mode uses CONTAINS_TOKEN with a leading "*", so digits "5550100" become
            // "*5550100"; Contains uses the same operator without the wildcard.
            var value = fieldConfig.MatchMode == PhoneMatchMode.Suffix ? "*" + normalized : normalized;
            filters.Add(new HubSpotFilter(fieldConfig.FieldName, matchOperator, value));
        }

        return filters;
    }

    private async Task<List<string>> ExecuteHubSpotSearchAsync(
        IntegrationContext ctx,
        CrmLookupObjectConfig lookup,
        IReadOnlyList<HubSpotFilter> filters,
        CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient("integration-webhook");
        var baseUrl = ResolveHubSpotBaseUrl(ctx);
        var url = $"{baseUrl}/crm/v3/objects/{Uri.EscapeDataString(lookup.ObjectName)}/search";
        // All filters go into one filter group, which HubSpot's search combines with AND, so with
        // several lookup fields a record must satisfy each of them. A limit of two is enough to
        // tell one match from several.
        var body = new
        {
            filterGroups = new[]
            {
                new { filters }
            },
            limit = 2
        };

        // JsonSerializerOptions.Web writes camelCase names, so each HubSpotFilter is sent as
        // propertyName, operator and value.
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, JsonSerializerOptions.Web), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ctx.Connection.AccessToken);

        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A failed search is an error, not "no match": it stops the sync with the provider's error
        // class rather than letting the call be skipped or written unlinked.
        if (!response.IsSuccessStatusCode)
        {
            throw new HubSpotSearchFailedException(HubSpotFailure("search", (int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)));
        }

        // Ids are taken from the "results" array; a successful response that cannot be read yields
        // no ids, which the caller treats as no match.
        return ExtractHubSpotObjectIds(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Returns an empty list for a blank body, invalid JSON or a missing "results" array, and skips
    /// items whose id is absent, blank or not a string.
    /// </summary>
    private static List<string> ExtractHubSpotObjectIds(string body)
    {
        var ids = new List<string>();
        if (string.IsNullOrWhiteSpace(body))
        {
            return ids;
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array)
            {
                return ids;
            }

            foreach (var item in results.EnumerateArray())
            {
                if (item.TryGetProperty("id", out var idElement) && idElement.ValueKind == JsonValueKind.String)
                {
                    var id = idElement.GetString();
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        ids.Add(id!);
                    }
                }
            }
        }
        catch (JsonException)
        {
            return new List<string>();
        }

        return ids;
    }

    /// <summary>
    /// Orders the numbers so the other party's number is searched first: From before To for
    /// "Inbound" or "Incoming", To before From for "Outbound" or "Outgoing", and From before To for
    /// any other or missing direction.
    /// </summary>
    private static List<string> BuildLookupCandidates(CallPayload payload)
    {
        var values = new List<string>();
        if (string.Equals(payload.Direction, "Inbound", StringComparison.OrdinalIgnoreCase)
            || string.Equals(payload.Direction, "Incoming", StringComparison.OrdinalIgnoreCase))
        {
            AddLookupCandidate(values, payload.FromNumber);
            AddLookupCandidate(values, payload.ToNumber);
        }
        else if (string.Equals(payload.Direction, "Outbound", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(payload.Direction, "Outgoing", StringComparison.OrdinalIgnoreCase))
        {
            AddLookupCandidate(values, payload.ToNumber);
            AddLookupCandidate(values, payload.FromNumber);
        }
        else
        {
            AddLookupCandidate(values, payload.FromNumber);
            AddLookupCandidate(values, payload.ToNumber);
        }

        return values;
    }

    /// <summary>
    /// Trims the number and drops blanks and repeats; a repeat must be the same text, so "+1 555
    /// 0100" and "15550100" both stay.
    /// </summary>
    private static void AddLookupCandidate(List<string> values, string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            return;
        }

        var trimmed = phone.Trim();
        if (values.Any(x => string.Equals(x, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        values.Add(trimmed);
    }

    /// <summary>
    /// Every strategy except None and unlisted values works on the digits alone. For "+1 (555)
    /// 010-0199", DigitsOnly and HubSpotPhoneFormat give "15550100199", E164 gives "+15550100199",
    /// LastTenDigits "5550100199" and LastEightDigits "50100199".
    /// </summary>
    private static string NormalizePhone(string value, PhoneNormalizationStrategy strategy, string? defaultCountryCode)
    {
        var trimmed = value.Trim();
        var digitsOnly = DigitsOnlyRegex.Replace(trimmed, string.Empty);

        return strategy switch
        {
            PhoneNormalizationStrategy.None => trimmed,
            PhoneNormalizationStrategy.DigitsOnly => digitsOnly,
            PhoneNormalizationStrategy.E164 => digitsOnly.Length == 0 ? string.Empty : "+" + digitsOnly,
            PhoneNormalizationStrategy.HubSpotPhoneFormat => digitsOnly,
            PhoneNormalizationStrategy.LastTenDigits => digitsOnly.Length <= 10 ? digitsOnly : digitsOnly[^10..],
            PhoneNormalizationStrategy.LastEightDigits => digitsOnly.Length <= 8 ? digitsOnly : digitsOnly[^8..],
            PhoneNormalizationStrategy.Default => ApplyDefaultCountryCode(digitsOnly, defaultCountryCode),
            _ => trimmed
        };
    }

    /// <summary>
    /// The country code is stripped to digits and prefixed only when the number does not already
    /// start with it: with "+1", "5550100199" becomes "15550100199" while "15550100199" is left as
    /// is. A blank or digitless code leaves the digits unchanged.
    /// </summary>
    private static string ApplyDefaultCountryCode(string digits, string? defaultCountryCode)
    {
        if (string.IsNullOrWhiteSpace(digits))
        {
            return string.Empty;
        }

        var countryCode = string.IsNullOrWhiteSpace(defaultCountryCode)
            ? string.Empty
            : DigitsOnlyRegex.Replace(defaultCountryCode, string.Empty);

        if (string.IsNullOrWhiteSpace(countryCode))
        {
            return digits;
        }

        return digits.StartsWith(countryCode, StringComparison.Ordinal) ? digits : countryCode + digits;
    }

    /// <summary>
    /// The property map is serialised with default options, so dictionary keys such as
    /// hs_call_title are sent exactly as stored and null values are sent as JSON null.
    /// </summary>
    private async Task<HubSpotWriteResult> CreateHubSpotRecordAsync(
        IntegrationContext ctx,
        string remoteObjectType,
        IReadOnlyDictionary<string, string?> properties,
        CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient("integration-webhook");
        var baseUrl = ResolveHubSpotBaseUrl(ctx);
        var url = $"{baseUrl}/crm/v3/objects/{Uri.EscapeDataString(remoteObjectType)}";
        var body = new
        {
            properties
        };

        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ctx.Connection.AccessToken);

        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that it is available for error parsing on
        // failure.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return HubSpotFailure("write", (int)response.StatusCode, responseBody);
        }

        // A 2xx reply with no readable id is still reported as a retryable TransientTransport
        // failure, as the caller has no remote id to record.
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            if (doc.RootElement.TryGetProperty("id", out var idElement) && idElement.ValueKind == JsonValueKind.String)
            {
                var remoteId = idElement.GetString();
                if (!string.IsNullOrWhiteSpace(remoteId))
                {
                    return HubSpotWriteResult.Ok(remoteId!, (int)response.StatusCode);
                }
            }
        }
        catch (JsonException)
        {
            return HubSpotWriteResult.Fail("HubSpot write succeeded but response payload was invalid JSON", (int)response.StatusCode, CrmErrorClass.TransientTransport, true, null, null);
        }

        return HubSpotWriteResult.Fail("HubSpot write succeeded but no remote id was returned", (int)response.StatusCode, CrmErrorClass.TransientTransport, true, null, null);
    }

    /// <summary>
    /// Trailing slashes are removed so appending the "/crm/v3/..." path never produces a double
    /// slash; with no InstanceUrl the public HubSpot API host is used.
    /// </summary>
    private static string ResolveHubSpotBaseUrl(IntegrationContext ctx)
    {
        if (!string.IsNullOrWhiteSpace(ctx.Connection.InstanceUrl))
        {
            return ctx.Connection.InstanceUrl.TrimEnd('/');
        }

        return "https://api.hubapi.com";
    }

    /// <summary>
    /// The failed result of a HubSpot request ("search" or "write") from its status and error body.
    /// </summary>
    private static HubSpotWriteResult HubSpotFailure(string action, int statusCode, string body)
    {
        // The provider's category becomes ProviderErrorCode and its message ProviderErrorMessage;
        // a 400 write with category "VALIDATION_ERROR" and message "Property values were not
        // valid" yields "HubSpot write failed 400: VALIDATION_ERROR: Property values were not
        // valid".
        var error = ParseHubSpotError(body);
        var classification = ClassifyHubSpotError(statusCode, error.Category);
        return HubSpotWriteResult.Fail($"HubSpot {action} failed {statusCode}: {error.Summary}", statusCode, classification.ErrorClass, classification.Retryable, error.Category, error.Message);
    }

    /// <summary>
    /// Builds the summary from the JSON "category" and "message" properties joined with ": ",
    /// leaving out blank ones, so a body with only a message gives just the message; an empty body
    /// gives "no response body".
    /// </summary>
    private static HubSpotErrorSummary ParseHubSpotError(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return new HubSpotErrorSummary(null, null, "no response body");
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            var message = root.TryGetProperty("message", out var messageElement) ? messageElement.GetString() : null;
            var category = root.TryGetProperty("category", out var categoryElement) ? categoryElement.GetString() : null;
            var summary = string.Join(": ", new[] { category, message }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (!string.IsNullOrWhiteSpace(summary))
            {
                return new HubSpotErrorSummary(category, message, summary);
            }
        }
        catch (JsonException)
        {
            // Fall through to generic parsing.
        }

        // Non-JSON error bodies, and JSON ones with neither property, are kept raw, cut to 600
        // characters so an HTML error page does not flood the stored message.
        var fallback = body.Length > 600 ? body[..600] : body;
        return new HubSpotErrorSummary(null, null, fallback);
    }

    /// <summary>
    /// Status codes are checked before the category, which is consulted only for 400. 429 and any
    /// 5xx are retryable, 401 is an Authentication error still marked retryable, 403 and 404 are
    /// not retryable, a 400 with category RATE_LIMIT counts as rate limiting, and any other code,
    /// such as 409, is Unknown and not retryable.
    /// </summary>
    private static ErrorClassification ClassifyHubSpotError(int statusCode, string? category)
    {
        var normalizedCategory = category?.Trim().ToUpperInvariant();
        if (statusCode == 429)
        {
            return new ErrorClassification(CrmErrorClass.RateLimited, true);
        }

        if (statusCode >= 500)
        {
            return new ErrorClassification(CrmErrorClass.TransientTransport, true);
        }

        if (statusCode == 401)
        {
            return new ErrorClassification(CrmErrorClass.Authentication, true);
        }

        if (statusCode == 403)
        {
            return new ErrorClassification(CrmErrorClass.Permission, false);
        }

        if (statusCode == 404)
        {
            return new ErrorClassification(CrmErrorClass.NotFound, false);
        }

        if (statusCode == 400)
        {
            if (normalizedCategory == "RATE_LIMIT")
            {
                return new ErrorClassification(CrmErrorClass.RateLimited, true);
            }

            return new ErrorClassification(CrmErrorClass.Validation, false);
        }

        return new ErrorClassification(CrmErrorClass.Unknown, false);
    }

    /// <summary>
    /// One search filter; serialised with web options it becomes propertyName, operator and value.
    /// </summary>
    private sealed record HubSpotFilter(string PropertyName, string Operator, string Value);
    /// <summary>
    /// Kind and RemoteId become MatchedRecordKind and MatchedRecordId in the linkage result.
    /// </summary>
    private sealed record LookupMatch(CrmRecordKind Kind, string RemoteId, LookupDiagnostics? Diagnostics);
    private sealed record LookupResolutionResult(LookupMatch? Match, LookupDiagnostics? Diagnostics);
    /// <summary>
    /// Records lookup progress for the result details; MatchSource is "none", "hubspot-search" or
    /// "field-search", and copies made with "with" share the same lists.
    /// </summary>
    private sealed record LookupDiagnostics
    {
        public string? MatchSource { get; init; }
        public string? MatchedObject { get; init; }
        public string? MatchedCandidate { get; init; }
        public List<string>? Candidates { get; init; }
        public List<string>? Strategies { get; init; }
    }
    /// <summary>
    /// Serves both creates and failed searches; Ok sets only RemoteId and the status, and Fail sets
    /// only the message, status and error fields.
    /// </summary>
    private sealed record HubSpotWriteResult(
        bool Success,
        string? RemoteId,
        string? ErrorMessage,
        int StatusCode,
        CrmErrorClass? ErrorClass,
        bool Retryable,
        string? ProviderErrorCode,
        string? ProviderErrorMessage)
    {
        public static HubSpotWriteResult Ok(string remoteId, int statusCode) => new(true, remoteId, null, statusCode, null, false, null, null);
        public static HubSpotWriteResult Fail(string errorMessage, int statusCode, CrmErrorClass errorClass, bool retryable, string? providerErrorCode, string? providerErrorMessage) => new(false, null, errorMessage, statusCode, errorClass, retryable, providerErrorCode, providerErrorMessage);
    }
    private sealed record HubSpotErrorSummary(string? Category, string? Message, string Summary);
    private sealed record ErrorClassification(CrmErrorClass ErrorClass, bool Retryable);
    /// <summary>
    /// Carries a failed search result out of the lookup loop up to SyncCallAsync, which turns it
    /// back into a failed AdapterResult.
    /// </summary>
    private sealed class HubSpotSearchFailedException(HubSpotWriteResult failure) : Exception(failure.ErrorMessage)
    {
        public HubSpotWriteResult Failure { get; } = failure;
    }

    /// <summary>
    /// ShouldWrite false comes with a SkipReason; the owner, match and Diagnostics are copied into
    /// the result details whether or not the write succeeds.
    /// </summary>
    private sealed record CallLinkageResult(
        bool ShouldWrite,
        string? SkipReason,
        string? OwnerId,
        string? MatchedRecordKind,
        string? MatchedRecordId,
        LookupDiagnostics? Diagnostics);
}
