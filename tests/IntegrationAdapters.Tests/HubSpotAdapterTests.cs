/*
 * Drives the HubSpot adapter's call, contact, company, opportunity, recording, transcript and
 * summary syncs against a fake CRM, and checks both what it sends and what it reports. Each test
 * builds an IntegrationContext and sends it through SyncAsync or a provider from TestHost. It then
 * reads the RecordingHandler's captured requests in order: lookup searches first, then the single
 * create. The HubSpot helper answers any path ending in /search with a result list of the given
 * ids, and every other request with the configured write answer, so the number of hits decides
 * whether a call is linked. Written and Filters parse the captured JSON bodies so assertions can
 * name single properties and search filters.
 */
using System.Net;
using System.Text.Json;
using CYVITIX.Integration.Core.Adapters;
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Integration.Core.Entities;
using CYVITIX.Integration.Core.Enums;
using CYVITIX.Services.Messaging.Integration;

namespace IntegrationAdapters.Tests;

public class HubSpotAdapterTests
{
    /// <summary>
    /// Base address for every request. Context stores it with a trailing slash, yet expected URLs
    /// are Api plus a path that starts with a slash, so the adapter must join them without doubling
    /// the slash.
    /// </summary>
    private const string Api = "https://hubspot.example.test";
    /// <summary>
    /// Random per test run. It is both the call's UserId and the mapping's TenantUserId, which is
    /// how the first test ties the call to owner-7.
    /// </summary>
    private static readonly Guid Agent = Guid.NewGuid();
    /// <summary>
    /// Web defaults but case-sensitive, so a filter only fills Filter when the adapter writes
    /// exactly propertyName, operator and value in camelCase. A key with other casing would leave
    /// that member null and fail the comparison.
    /// </summary>
    private static readonly JsonSerializerOptions ExactNames = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = false };

    /// <summary>
    /// Compared by value through record equality, so Assert.Equal on arrays checks each filter's
    /// field, operator and value, in order.
    /// </summary>
    private sealed record Filter(string PropertyName, string Operator, string Value);

    /// <summary>HubSpot's CRM API: a search answers the given ids, a create answers the given write.</summary>
    private static RecordingHandler HubSpot(string[]? hits = null, HttpStatusCode writeStatus = HttpStatusCode.Created, string writeBody = """{"id":"901"}""")
        => new((request, _) => request.RequestUri!.AbsolutePath.EndsWith("/search", StringComparison.Ordinal)
            ? RecordingHandler.Json(HttpStatusCode.OK, JsonSerializer.Serialize(new { results = (hits ?? []).Select(id => new { id }) }))
            : RecordingHandler.Json(writeStatus, writeBody));

    /// <summary>
    /// Defaults to the token "tok", which the search must send as "Bearer tok". Passing null
    /// exercises the path with no token.
    /// </summary>
    private static IntegrationContext Context(string? accessToken = "tok") => new()
    {
        Connection = new TenantIntegration { AccessToken = accessToken, InstanceUrl = Api + "/" },
        TenantCode = "acme",
    };

    /// <summary>
    /// The call most tests use. Its 95-second duration clears a 30-second minimum, and its two
    /// differently formatted numbers are normalized to digits by lookups. StartedAt, built from
    /// 1714568700000 ms, comes back as hs_timestamp "1714568700000".
    /// </summary>
    private static CallPayload Call(string direction = "Inbound", int duration = 95) => new()
    {
        CallId = "c-9",
        Direction = direction,
        Disposition = "Answered",
        ContactName = "Jane",
        FromNumber = "+1 (415) 555-0100",
        ToNumber = "+1 212 555 0199",
        UserId = Agent.ToString(),
        DurationSeconds = duration,
        StartedAt = DateTimeOffset.FromUnixTimeMilliseconds(1714568700000),
    };

    /// <summary>
    /// One lookup object with a single phone field. The defaults, Suffix with LastTenDigits, turn
    /// "+1 (415) 555-0100" into the filter CONTAINS_TOKEN "*4155550100".
    /// </summary>
    private static CrmLookupObjectConfig Contacts(PhoneMatchMode mode = PhoneMatchMode.Suffix, PhoneNormalizationStrategy normalization = PhoneNormalizationStrategy.LastTenDigits) => new()
    {
        ObjectName = "contacts",
        PhoneFields = { new CrmLookupFieldConfig { FieldName = "phone", MatchMode = mode, Normalization = normalization } },
    };

    /// <summary>
    /// Reads the last captured body, which in these tests is the create, and returns its
    /// "properties" object keyed by HubSpot property name. The indexer throws if that body has no
    /// "properties".
    /// </summary>
    private static Dictionary<string, JsonElement> Written(RecordingHandler handler)
        => JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(handler.LastBody)!["properties"];

    /// <summary>
    /// Takes only the first filter group of a search body, so assertions see that group's filters
    /// alone.
    /// </summary>
    private static Filter[] Filters(string searchBody)
        => JsonDocument.Parse(searchBody).RootElement.GetProperty("filterGroups")[0].GetProperty("filters").Deserialize<Filter[]>(ExactNames)!;

    /// <summary>
    /// Builds a fresh provider for each sync and disposes it afterwards. The handler is returned
    /// with the result because it still holds the captured requests.
    /// </summary>
    private static async Task<(AdapterResult Result, RecordingHandler Handler)> SyncAsync(IntegrationContext ctx, RecordingHandler handler, CallPayload? call = null)
    {
        using var services = TestHost.Build(handler);
        return (await services.Adapter("hubspot").SyncCallAsync(ctx, call ?? Call(), default), handler);
    }

    [Fact]
    public async Task A_call_whose_number_matches_one_contact_is_written_with_its_owner_and_link()
    {
        var ctx = Context();
        // MappedCrmUser takes the owner from UserMappings, so the write carries hubspot_owner_id
        // "owner-7" for the Agent user.
        ctx.ActivityConfigs.Add(new CrmActivityConfig { Kind = ActivityKind.Call, OwnerMode = OwnerAssignmentMode.MappedCrmUser });
        ctx.UserMappings.Add(new CrmUserMapping { TenantUserId = Agent, RemoteUserId = "owner-7" });
        ctx.LookupObjects.Add(Contacts());

        // A single hit, "c-1", is a unique match. The write answers id 901, which becomes
        // RemoteId.
        var (result, handler) = await SyncAsync(ctx, HubSpot(["c-1"]));

        Assert.Equal((AdapterOutcome.Success, "calls", "901"), (result.Outcome, result.ObjectType, result.RemoteId));
        // Requests[0] is the search, which shows the lookup runs before the write.
        var (search, searchBody) = handler.Requests[0];
        Assert.Equal(Api + "/crm/v3/objects/contacts/search", search.RequestUri!.ToString());
        Assert.Equal("Bearer tok", search.Headers.Authorization!.ToString());
        Assert.Equal([new Filter("phone", "CONTAINS_TOKEN", "*4155550100")], Filters(searchBody));

        Assert.Equal(Api + "/crm/v3/objects/calls", handler.Requests[1].Request.RequestUri!.ToString());
        var properties = Written(handler);
        Assert.Equal("owner-7", properties["hubspot_owner_id"].GetString());
        // The default title joins direction, disposition and contact name. The direction is
        // upper-cased for hs_call_direction, and the Answered disposition is written as status
        // COMPLETED.
        Assert.Equal("Inbound Answered call - Jane", properties["hs_call_title"].GetString());
        Assert.Equal("INBOUND", properties["hs_call_direction"].GetString());
        Assert.Equal("COMPLETED", properties["hs_call_status"].GetString());
        // Duration and timestamp are written as JSON strings, not numbers.
        Assert.Equal("95", properties["hs_call_duration"].GetString());
        Assert.Equal("1714568700000", properties["hs_timestamp"].GetString());

        // The result's JSON records the matched id, its kind and the lookup's MatchSource.
        var metadata = JsonDocument.Parse(result.Json!).RootElement;
        Assert.Equal("c-1", metadata.GetProperty("matchedRecordId").GetString());
        Assert.Equal("Contact", metadata.GetProperty("matchedRecordKind").GetString());
        Assert.Equal("field-search", metadata.GetProperty("lookup").GetProperty("MatchSource").GetString());
    }

    [Fact]
    public async Task A_last_eight_digits_lookup_searches_the_last_eight_digits_of_the_callers_number()
    {
        var ctx = Context();
        // ExactNormalized with LastEightDigits keeps 55550100 from "+1 (415) 555-0100" and
        // searches it with EQ and no wildcard.
        ctx.LookupObjects.Add(Contacts(PhoneMatchMode.ExactNormalized, PhoneNormalizationStrategy.LastEightDigits));

        var (_, handler) = await SyncAsync(ctx, HubSpot(["c-1"]));

        // Only the first search is checked, and it carries the From number's digits.
        Assert.Equal([new Filter("phone", "EQ", "55550100")], Filters(handler.Requests[0].Body));
    }

    [Fact]
    public async Task A_call_that_matches_no_single_record_is_left_unlinked_or_skipped()
    {
        var ambiguous = Context();
        ambiguous.LookupObjects.Add(Contacts());
        // Two ids from one search are not a unique match. The call is still written as Success,
        // with matchedRecordId null.
        var (twoHits, handler) = await SyncAsync(ambiguous, HubSpot(["c-1", "c-2"]));
        Assert.Equal(AdapterOutcome.Success, twoHits.Outcome);
        Assert.Equal(JsonValueKind.Null, JsonDocument.Parse(twoHits.Json!).RootElement.GetProperty("matchedRecordId").ValueKind);
        Assert.Equal(3, handler.Requests.Count); // both numbers searched, then the write

        var native = Context();
        // CrmNativeLookup has no phone fields and sends no search, so the single request is the
        // write.
        native.LookupObjects.Add(new CrmLookupObjectConfig { ObjectName = "contacts", Strategy = PhoneLookupStrategy.CrmNativeLookup });
        var (unsearched, nativeHandler) = await SyncAsync(native, HubSpot());
        Assert.Equal(AdapterOutcome.Success, unsearched.Outcome);
        Assert.Single(nativeHandler.Requests);

        var strict = Context();
        // With WriteWhenUnmatched false, a lookup with no hits turns the sync into Skipped.
        strict.ActivityConfigs.Add(new CrmActivityConfig { Kind = ActivityKind.Call, WriteWhenUnmatched = false });
        strict.LookupObjects.Add(Contacts());
        var (skipped, strictHandler) = await SyncAsync(strict, HubSpot());
        Assert.Equal(AdapterOutcome.Skipped, skipped.Outcome);
        // Every recorded request is a search, so nothing was created.
        Assert.All(strictHandler.Requests, r => Assert.EndsWith("/search", r.Request.RequestUri!.AbsolutePath));
    }

    [Fact]
    public async Task A_failed_lookup_search_fails_the_sync_so_it_can_be_retried()
    {
        var strict = Context();
        strict.ActivityConfigs.Add(new CrmActivityConfig { Kind = ActivityKind.Call, WriteWhenUnmatched = false });
        strict.LookupObjects.Add(Contacts());
        // Every request, searches included, answers 429 with a RATE_LIMITS category.
        var handler = new RecordingHandler((_, _) => RecordingHandler.Json(HttpStatusCode.TooManyRequests, """{"category":"RATE_LIMITS","message":"slow down"}"""));

        var (result, _) = await SyncAsync(strict, handler);

        // A failed search is not read as "no match". With WriteWhenUnmatched false, no match would
        // give Skipped, but here the result is Failed, rate limited and retryable.
        Assert.Equal(AdapterOutcome.Failed, result.Outcome);
        Assert.Equal(CrmErrorClass.RateLimited, result.ErrorClass);
        Assert.True(JsonDocument.Parse(result.Json!).RootElement.GetProperty("retryable").GetBoolean());
        // The adapter stops at the first failed search, so it neither searches the second number
        // nor writes.
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task Field_mappings_and_templates_set_the_written_properties()
    {
        var ctx = Context();
        // This preference sends call writes to the p_calls object path instead of calls.
        ctx.Preferences["CallActivityObject"] = "p_calls";
        ctx.ActivityConfigs.Add(new CrmActivityConfig
        {
            Kind = ActivityKind.Call,
            FieldMappings =
            {
                new CrmFieldMapping { SourceField = "call.CallId", TargetField = "x_call_ref" },
                new CrmFieldMapping { SourceField = "Constant", TargetField = "hs_call_status", ConstantValue = "NO_ANSWER" },
                new CrmFieldMapping { Transformation = "template", TransformationArgsJson = """{"pattern": "{direction} call with {name} ({from}){unknown}"}""", TargetField = "hs_call_title" },
                new CrmFieldMapping { SourceField = "call.endedat", TargetField = "x_ended", SkipIfEmpty = true },
                new CrmFieldMapping { SourceField = "call.endedat", TargetField = "hs_call_body" },
                new CrmFieldMapping { Enabled = false, SourceField = "Constant", TargetField = "x_off", ConstantValue = "on" },
            },
        });

        var (result, handler) = await SyncAsync(ctx, HubSpot());

        // No lookup objects are configured, so the first request is already the write.
        Assert.Equal(Api + "/crm/v3/objects/p_calls", handler.Requests[0].Request.RequestUri!.ToString());
        var properties = Written(handler);
        Assert.Equal("c-9", properties["x_call_ref"].GetString());
        Assert.Equal("NO_ANSWER", properties["hs_call_status"].GetString());
        // The template fills {direction}, {name} and {from}, with the number as given. The unknown
        // placeholder renders as nothing.
        Assert.Equal("Inbound call with Jane (+1 (415) 555-0100)", properties["hs_call_title"].GetString());
        // EndedAt is unset. Without SkipIfEmpty, the property is still written as JSON null.
        Assert.Equal(JsonValueKind.Null, properties["hs_call_body"].ValueKind);
        // SkipIfEmpty drops the same empty value entirely, and the disabled mapping never appears.
        Assert.False(properties.ContainsKey("x_ended"));
        Assert.False(properties.ContainsKey("x_off"));
        // The result's resolvedSubject reports the rendered title.
        Assert.Equal("Inbound call with Jane (+1 (415) 555-0100)", JsonDocument.Parse(result.Json!).RootElement.GetProperty("resolvedSubject").GetString());
    }

    /// <summary>
    /// Status decides most cases, but a JSON category overrides it: a 400 with category RATE_LIMIT
    /// is RateLimited and retryable, while VALIDATION_ERROR is Validation and final. A 201 whose
    /// body has no id, whether {} or not JSON, still fails as a retryable transport error.
    /// </summary>
    [Theory]
    [InlineData(429, "", CrmErrorClass.RateLimited, true)]
    [InlineData(503, "<html>down</html>", CrmErrorClass.TransientTransport, true)]
    [InlineData(400, """{"category":"RATE_LIMIT"}""", CrmErrorClass.RateLimited, true)]
    [InlineData(400, """{"category":"VALIDATION_ERROR","message":"bad"}""", CrmErrorClass.Validation, false)]
    [InlineData(401, "", CrmErrorClass.Authentication, true)]
    [InlineData(403, "", CrmErrorClass.Permission, false)]
    [InlineData(404, "", CrmErrorClass.NotFound, false)]
    [InlineData(409, "", CrmErrorClass.Unknown, false)]
    [InlineData(201, "{}", CrmErrorClass.TransientTransport, true)]
    [InlineData(201, "not json", CrmErrorClass.TransientTransport, true)]
    public async Task A_failed_write_reports_its_error_class_and_whether_to_retry(int status, string body, CrmErrorClass errorClass, bool retryable)
    {
        // No lookups are configured, so the only request is the write, which answers the given
        // status and body.
        var (result, _) = await SyncAsync(Context(), HubSpot(writeStatus: (HttpStatusCode)status, writeBody: body));

        Assert.Equal(AdapterOutcome.Failed, result.Outcome);
        Assert.Equal(errorClass, result.ErrorClass);
        var details = JsonDocument.Parse(result.Json!).RootElement;
        Assert.Equal(retryable, details.GetProperty("retryable").GetBoolean());
        // statusCode echoes the HTTP status, 201 included.
        Assert.Equal(status, details.GetProperty("statusCode").GetInt32());
    }

    [Fact]
    public async Task A_call_without_an_access_token_fails_before_any_request()
    {
        // With a null token the sync fails without sending anything, not even a search.
        var (result, handler) = await SyncAsync(Context(accessToken: null), HubSpot());

        Assert.Equal(AdapterOutcome.Failed, result.Outcome);
        Assert.Empty(handler.Requests);
    }

    /// <summary>
    /// Preference keys match in any casing. "false" in any casing turns a switch off, while "yes"
    /// leaves it on. "incoming" counts as inbound and "outbound-api" as outbound, and an inbound
    /// switch does not stop outbound calls. The minimum duration is inclusive: 30 passes a
    /// 30-second minimum and 29 does not.
    /// </summary>
    [Theory]
    [InlineData("SyncCalls", "false", "Inbound", 95, false)]
    [InlineData("SyncInboundCalls", "False", "incoming", 95, false)]
    [InlineData("SyncInboundCalls", "false", "Outbound", 95, true)]
    [InlineData("SyncOutboundCalls", "false", "outbound-api", 95, false)]
    [InlineData("MinCallDurationSeconds", "30", "Inbound", 29, false)]
    [InlineData("MinCallDurationSeconds", "30", "Inbound", 30, true)]
    [InlineData("syncCALLS", "yes", "Inbound", 95, true)]
    public async Task Preference_filters_decide_which_calls_are_written(string name, string value, string direction, int duration, bool written)
    {
        var ctx = Context();
        ctx.Preferences[name] = value;

        var (result, handler) = await SyncAsync(ctx, HubSpot(), Call(direction, duration));

        Assert.Equal(written ? AdapterOutcome.Success : AdapterOutcome.Skipped, result.Outcome);
        // A written call sends exactly one request, the create, because no lookups are configured.
        // A skipped call sends none.
        Assert.Equal(written ? 1 : 0, handler.Requests.Count);
    }

    [Fact]
    public async Task Contact_company_and_opportunity_ids_use_the_preferred_or_default_objects()
    {
        // One provider serves every sync in this test, so preferences changed later apply to later
        // calls on the same adapter.
        using var services = TestHost.Build(HubSpot());
        var adapter = services.Adapter("hubspot");
        var ctx = Context();

        // RemoteId is "hs-", the object name and the source id: contact 42 gives hs-contact-42.
        // The company and deal objects are the defaults for companies and opportunities.
        Assert.Equal("hs-contact-42", (await adapter.SyncContactAsync(ctx, new ContactPayload { ContactId = "42" }, default)).RemoteId);
        Assert.Equal("hs-company-7", (await adapter.SyncCompanyAsync(ctx, new CompanyPayload { CompanyId = "7" }, default)).RemoteId);
        Assert.Equal("hs-deal-3", (await adapter.SyncOpportunityAsync(ctx, new OpportunityPayload { OpportunityId = "3" }, default)).RemoteId);

        // A lower-case key still selects the contact object, and both ObjectType and the RemoteId
        // prefix follow it.
        ctx.Preferences["contactobject"] = "p_people";
        var preferred = await adapter.SyncContactAsync(ctx, new ContactPayload { ContactId = "42" }, default);
        Assert.Equal(("p_people", "hs-p_people-42"), (preferred.ObjectType, preferred.RemoteId));
    }

    [Fact]
    public async Task Recording_transcript_and_summary_follow_their_preferences()
    {
        using var services = TestHost.Build(HubSpot());
        var adapter = services.Adapter("hubspot");
        var ctx = Context();
        // Factories rather than tasks, so each loop sends again with the context's current
        // preferences.
        Func<Task<AdapterResult>>[] sends =
        [
            () => adapter.SyncRecordingAsync(ctx, new RecordingPayload(), default),
            () => adapter.SyncTranscriptAsync(ctx, new TranscriptPayload(), default),
            () => adapter.SyncAiSummaryAsync(ctx, new AiSummaryPayload(), default),
        ];

        foreach (var send in sends)
        {
            var result = await send();
            // All three attach to the calls object by default.
            Assert.Equal((AdapterOutcome.Success, "calls"), (result.Outcome, result.ObjectType));
        }

        ctx.Preferences["SyncRecording"] = "false";
        ctx.Preferences["SyncTranscript"] = "false";
        // Note the key casing SyncAISummary. Each switch set to false turns its send into Skipped.
        ctx.Preferences["SyncAISummary"] = "false";
        foreach (var send in sends)
        {
            Assert.Equal(AdapterOutcome.Skipped, (await send()).Outcome);
        }
    }
}
