/*
 * Drives the Slack, Microsoft Teams, Google Chat and Discord adapters through a recording HTTP
 * handler and checks the JSON each one posts to its webhook. PostAsync builds a fresh host for
 * each send, asserts exactly one request to the hook and a Message result, then returns the parsed
 * body. Texts flattens that body to its strings, so assertions need not follow each channel's
 * nesting. The tests cover how plain-text alerts, Twilio debugger alerts, call and content events,
 * CRM sync results and connection tests become each channel's card, and how failed deliveries are
 * classified.
 */
using System.Net;
using System.Text.Json.Nodes;
using CYVITIX.Integration.Adapters;
using CYVITIX.Integration.Core.Contracts;
using CYVITIX.Integration.Core.Enums;
using CYVITIX.Services.Messaging.Integration;

namespace IntegrationAdapters.Tests;

public class ChatAdapterTests
{
    /// <summary>
    /// Every message sent through PostAsync goes to this one hook, and PostAsync checks it against
    /// the request URI.
    /// </summary>
    private const string Hook = "https://hooks.example.test/T1/B1/x";

    /// <summary>
    /// Key: value lines: Subject becomes the card title, the Salesforce code after "first error:"
    /// is pulled out with a hint, and UserName, CallDirection and CallId become facts.
    /// </summary>
    private const string SalesforceAlert = """
        Subject: Salesforce sync error
        Message: Failed calling Salesforce: first error: REQUIRED_FIELD_MISSING, Subject missing
        UserName: Sam Agent
        CallDirection: outbound-api
        CallId: CA123
        """;

    private static async Task<JsonNode> PostAsync(string code, Func<IIntegrationAdapter, IntegrationContext, Task<AdapterResult>> send)
    {
        var handler = new RecordingHandler();
        using var services = TestHost.Build(handler);
        var result = await send(services.Adapter(code), TestHost.Context(Hook));
        // Whatever the operation, a successful chat post is expected to report the object type
        // Message.
        Assert.Equal((AdapterOutcome.Success, "Message"), (result.Outcome, result.ObjectType));
        // Single() fails if the adapter posted zero or several times, so each send must map to
        // exactly one webhook call.
        Assert.Equal(Hook, handler.Requests.Single().Request.RequestUri!.ToString());
        return JsonNode.Parse(handler.LastBody)!;
    }

    /// <summary>
    /// Alerts carry tenant code acme and alert type CrmSyncError, which the cards render as ACME
    /// and "Crm sync error".
    /// </summary>
    private static Task<JsonNode> AlertAsync(string code, string text, string severity = "error") =>
        PostAsync(code, (adapter, ctx) => adapter.SendMessageAsync(ctx, new MessagePayload
        {
            Text = text, Severity = severity, AlertType = "CrmSyncError", SourceTenantCode = "acme",
        }, default));

    /// <summary>Every string value of a card, in the order the card lists them.</summary>
    private static List<string> Texts(JsonNode? node) => node switch
    {
        JsonObject obj => obj.SelectMany(p => Texts(p.Value)).ToList(),
        JsonArray array => array.SelectMany(Texts).ToList(),
        JsonValue value when value.TryGetValue<string>(out var text) => [text],
        _ => [],
    };

    [Fact]
    public async Task A_card_shows_short_and_long_facts_in_the_order_they_were_added()
    {
        var slack = await PostAsync("slack", (adapter, ctx) => adapter.SyncCallAsync(ctx, new CallPayload
        {
            ContactName = "Jane", ContactEmail = "jane.doe@example-customer.test", UserName = "Sam",
        }, default));

        // Slack facts are a bold label, a newline, then the value, so filtering on a leading '*'
        // keeps them in posted order; the expected list pins both the label names and their
        // sequence.
        var facts = Texts(slack["blocks"]).Where(t => t.StartsWith('*')).ToList();
        Assert.Equal(["*Contact*\nJane", "*Contact email*\njane.doe@example-customer.test", "*Agent*\nSam"], facts);
    }

    [Fact]
    public async Task A_system_alert_becomes_each_channels_own_card()
    {
        var slack = await AlertAsync("slack", SalesforceAlert);
        // The alert's Subject line becomes the header block, prefixed with an emoji.
        Assert.Equal("🚨 Salesforce sync error", slack["blocks"]![0]!["text"]!["text"]!.GetValue<string>());
        // The top-level text joins the header and the subtitle with ": ", and the subtitle joins
        // tenant, alert type and severity with " · ".
        Assert.Equal("🚨 Salesforce sync error: Tenant: ACME · Crm sync error · Severity: Error", slack["text"]!.GetValue<string>());
        var texts = Texts(slack["blocks"]);
        // The code between "first error:" and the following comma is shown as inline code,
        // followed by a hint chosen from that code.
        Assert.Contains("*Salesforce error*\n`REQUIRED_FIELD_MISSING`", texts);
        Assert.Contains("💡 A required Salesforce field is empty. Check the field mapping for this activity.", texts);
        // The CallDirection value outbound-api is reduced to Outbound.
        Assert.Contains("*Direction*\nOutbound", texts);
        Assert.Contains("*Call ID*\n`CA123`", texts);
        // The full original message is kept as a quote, hence the '>' before it.
        Assert.Contains(texts, t => t.Contains(">Failed calling Salesforce: first error: REQUIRED_FIELD_MISSING, Subject missing"));

        var teams = await AlertAsync("microsoft-teams", SalesforceAlert);
        Assert.Equal("message", teams["type"]!.GetValue<string>());
        var card = teams["attachments"]![0]!;
        Assert.Equal("application/vnd.microsoft.card.adaptive", card["contentType"]!.GetValue<string>());
        Assert.Equal("attention", card["content"]!["body"]![0]!["style"]!.GetValue<string>());
        // Teams markdown would read underscores as emphasis, so each is escaped with a backslash;
        // Google Chat below keeps them raw inside HTML.
        Assert.Contains(@"REQUIRED\_FIELD\_MISSING", Texts(card));

        var google = await AlertAsync("google-chat", SalesforceAlert);
        var header = google["cardsV2"]![0]!["card"]!["header"]!;
        Assert.Equal("Tenant: ACME · Crm sync error · Severity: Error", header["subtitle"]!.GetValue<string>());
        var highlight = google["cardsV2"]![0]!["card"]!["sections"]![0]!["widgets"]![0]!["textParagraph"]!["text"]!.GetValue<string>();
        // Google Chat gets HTML markup, so the code is bolded and coloured with a font tag instead
        // of being wrapped in backticks.
        Assert.StartsWith("<b>Salesforce error:</b> <b><font color=\"#d93025\">REQUIRED_FIELD_MISSING</font></b>", highlight);

        // Severity warning picks the embed colour asserted below; the fields are read as
        // name/value pairs, so their order does not matter.
        var discord = await AlertAsync("discord", SalesforceAlert, severity: "warning");
        var embed = discord["embeds"]![0]!;
        Assert.Equal(0xECB22E, embed["color"]!.GetValue<int>());
        var fields = embed["fields"]!.AsArray().Select(f => (f!["name"]!.GetValue<string>(), f["value"]!.GetValue<string>())).ToList();
        Assert.Contains(("Salesforce error", "**`REQUIRED_FIELD_MISSING`**"), fields);
        // UserName becomes the Agent field.
        Assert.Contains(("Agent", "Sam Agent"), fields);
    }

    [Fact]
    public async Task A_twilio_debugger_alert_gets_its_own_card()
    {
        // A Twilio debugger alert has Level, Payload, AccountSid and Sid lines; Payload is JSON
        // whose error code, message and webhook request fill the card.
        const string text = """
            Level: Error
            Payload: {"error_code":"11200","more_info":{"Msg":"an attempt to retrieve content returned status 502","ErrorCode":"11200","LogLevel":"ERROR"},"webhook":{"request":{"method":"post","url":"https://voice.example.test/twiml?tenantCode=globex&key=secret","parameters":{"CallSid":"CA9","Direction":"inbound","From":"+14155550100"}}}}
            AccountSid: AC1
            Sid: NO1
            """;

        var slack = await PostAsync("slack", (adapter, ctx) => adapter.SendMessageAsync(ctx, new MessagePayload { Text = text, Severity = "error" }, default));

        // With no Subject line, the title is built from the Twilio error code.
        Assert.Equal("🚨 Twilio error: HTTP retrieval failure", slack["blocks"]![0]!["text"]!["text"]!.GetValue<string>());
        var texts = Texts(slack["blocks"]);
        // The tenant comes from the tenantCode query parameter of the webhook URL, uppercased, so
        // globex becomes GLOBEX.
        Assert.Contains("*🏢 Tenant*\n*GLOBEX*", texts);
        Assert.Contains("*Twilio error code*\n`11200`", texts);
        Assert.Contains("*Call SID*\n`CA9`", texts);
        // Only the uppercased method, the host and the path are shown. Dropping the query keeps
        // the key parameter out of the card, which the DoesNotContain check over the whole body
        // confirms.
        Assert.Contains("*Webhook*\nPOST voice.example.test/twiml", texts);
        Assert.Contains("*Account*\nAC1", texts);
        // The Msg text is quoted with its first letter capitalised.
        Assert.Contains(texts, t => t.EndsWith(">An attempt to retrieve content returned status 502"));
        Assert.DoesNotContain(Texts(slack), t => t.Contains("secret"));
        // The single actions block holds a button linking to Twilio's error page for that code.
        Assert.Equal("https://www.twilio.com/docs/api/errors/11200", slack["blocks"]!.AsArray().Single(b => b!["type"]!.GetValue<string>() == "actions")!["elements"]![0]!["url"]!.GetValue<string>());
    }

    [Fact]
    public async Task Call_and_content_events_get_their_titles_and_tones()
    {
        // Each case pairs a send with the Discord embed title and colour it must produce, and the
        // colour is compared as the integer Discord stores. A call sent with no event type falls
        // back to the generic call title.
        var cases = new (Func<IIntegrationAdapter, IntegrationContext, Task<AdapterResult>> Send, string Title, int Color)[]
        {
            ((a, c) => a.SyncCallAsync(Ctx(c, BusinessEventType.CallAnswered), new CallPayload { Direction = "inbound", FromNumber = "+1 415", DurationSeconds = 65 }, default), "🟢 Call answered", 0x2EB67D),
            ((a, c) => a.SyncCallAsync(Ctx(c, BusinessEventType.CallFailed), new CallPayload(), default), "❌ Call failed", 0xE01E5A),
            ((a, c) => a.SyncCallAsync(Ctx(c, BusinessEventType.CallMissed), new CallPayload(), default), "📩 Call missed", 0xECB22E),
            ((a, c) => a.SyncCallAsync(c, new CallPayload(), default), "📞 Call event", 0x1D9BD1),
            ((a, c) => a.SyncRecordingAsync(c, new RecordingPayload { RecordingUrl = "https://rec.example.test/1.mp3", FileSizeBytes = 1572864 }, default), "🎧 Recording ready", 0x1D9BD1),
            ((a, c) => a.SyncTranscriptAsync(c, new TranscriptPayload { TranscriptText = "Hello there", WordCount = 12345 }, default), "📝 Transcript ready", 0x1D9BD1),
            ((a, c) => a.SyncAiSummaryAsync(c, new AiSummaryPayload { SummaryText = "Caller wants a demo" }, default), "✨ AI summary ready", 0x1D9BD1),
            ((a, c) => a.SyncBookmarkAsync(c, new BookmarkPayload { Label = "Pricing" }, default), "🔖 Bookmark triggered", 0xECB22E),
            ((a, c) => a.SyncContactAsync(Ctx(c, BusinessEventType.ContactUpdated), new ContactPayload { FirstName = "Ada", LastName = "Lovelace" }, default), "👤 Contact updated", 0x1D9BD1),
        };

        var embeds = new List<JsonNode>();
        foreach (var (send, title, color) in cases)
        {
            // Each case gets its own host and handler through PostAsync, so embeds[i] lines up
            // with cases[i] for the detail checks below.
            var embed = (await PostAsync("discord", send))["embeds"]![0]!;
            Assert.Equal((title, color), (embed["title"]!.GetValue<string>(), embed["color"]!.GetValue<int>()));
            embeds.Add(embed);
        }

        // Direction and FromNumber make up the description; 65 seconds is shown as 1m 05s, minutes
        // then zero-padded seconds.
        Assert.Equal("Inbound call from +1 415", embeds[0]["description"]!.GetValue<string>());
        Assert.Contains("1m 05s", Texts(embeds[0]["fields"]));
        // The recording URL becomes the embed link; 1572864 bytes is 1.5 × 1048576, so the size
        // shows as 1.5 MB with one decimal.
        Assert.Equal("https://rec.example.test/1.mp3", embeds[4]["url"]!.GetValue<string>());
        Assert.Contains("1.5 MB", Texts(embeds[4]["fields"]));
        // Word counts get thousands separators, so 12345 becomes 12,345.
        Assert.Contains("12,345", Texts(embeds[5]["fields"]));
        // The summary text is quoted with a leading "> ".
        Assert.Contains("> Caller wants a demo", embeds[6]["description"]!.GetValue<string>());
        // First and last names are joined for the contact description.
        Assert.Contains("Ada Lovelace", embeds[8]["description"]!.GetValue<string>());

        // Copies only Connection and TenantCode, so each case runs with just the event type it
        // names.
        static IntegrationContext Ctx(IntegrationContext ctx, BusinessEventType eventType) => new()
        {
            Connection = ctx.Connection, TenantCode = ctx.TenantCode, EventType = eventType,
        };
    }

    [Fact]
    public async Task A_crm_sync_result_shows_the_record_id_or_the_error_with_its_hint()
    {
        // The notifier is a separate interface, and the cast throws if the Teams adapter does not
        // implement it.
        var completed = await PostAsync("microsoft-teams", (adapter, ctx) => ((ICrmSyncResultNotifier)adapter).NotifyCrmSyncResultAsync(ctx,
            new CrmSyncResultPayload { CrmProvider = "HubSpot", ObjectType = "calls", RemoteObjectId = "901" }, default));
        var card = Texts(completed["attachments"]![0]!["content"]);
        // The title sits in the first item of the first body container; given a RemoteObjectId and
        // no error, the card reports a completed sync.
        Assert.Equal("✅ HubSpot sync completed", completed["attachments"]![0]!["content"]!["body"]![0]!["items"]![0]!["text"]!.GetValue<string>());
        // The ID label joins the provider and the object type, capitalising the object type, so
        // calls becomes Calls.
        Assert.Contains("HubSpot Calls ID", card);
        Assert.Contains("901", card);
        Assert.Contains("💡 Search this ID in HubSpot to open the Calls.", card);

        // This context carries CrmSyncFailed and no tenant code; the error message supplies
        // DUPLICATE_VALUE, which picks the hint.
        var failed = await PostAsync("microsoft-teams", (adapter, ctx) => ((ICrmSyncResultNotifier)adapter).NotifyCrmSyncResultAsync(
            new IntegrationContext { Connection = ctx.Connection, EventType = BusinessEventType.CrmSyncFailed },
            new CrmSyncResultPayload { CrmProvider = "Salesforce", ObjectType = "Task", ErrorMessage = "Insert failed. first error: DUPLICATE_VALUE, duplicate" }, default));
        var failedCard = failed["attachments"]![0]!["content"]!;
        Assert.Equal("⚠️ Salesforce sync failed", failedCard["body"]![0]!["items"]![0]!["text"]!.GetValue<string>());
        // A failed sync gets the attention style, the same as an error alert.
        Assert.Equal("attention", failedCard["body"]![0]!["style"]!.GetValue<string>());
        var failedTexts = Texts(failedCard);
        // The hint is appended to the error text after a blank line.
        Assert.Contains(failedTexts, t => t.EndsWith("\n\n💡 A record with the same unique value already exists in Salesforce."));
        Assert.Contains(@"DUPLICATE\_VALUE", failedTexts);
    }

    [Fact]
    public async Task A_connection_test_posts_the_test_card_and_delivery_failures_are_classified()
    {
        // A chat connection test posts an actual test card, unlike the credential-only check of
        // the HubSpot and Salesforce adapters.
        var test = await PostAsync("google-chat", (adapter, ctx) => adapter.TestConnectionAsync(ctx, default));
        var testHeader = test["cardsV2"]![0]!["card"]!["header"]!;
        Assert.StartsWith("🚀 ", testHeader["title"]!.GetValue<string>());
        // The subtitle names the connection in typographic quotes.
        Assert.Equal("Connection “Ops channel” is working.", testHeader["subtitle"]!.GetValue<string>());

        var status = HttpStatusCode.OK;
        // The handler reads status on every request. OK stands for a transport exception; any
        // other value returns a JSON error with that status, so the loop below can change it
        // between calls.
        var handler = new RecordingHandler((_, _) => status == HttpStatusCode.OK
            ? throw new HttpRequestException("no route to host")
            : RecordingHandler.Json(status, "invalid_token"));
        using var services = TestHost.Build(handler);
        var slack = services.Adapter("slack");

        // A null URL fails before any request is made.
        var noUrl = await slack.TestConnectionAsync(TestHost.Context(null), default);
        Assert.Equal((AdapterOutcome.Failed, "Slack webhook URL is not configured"), (noUrl.Outcome, noUrl.Message));
        Assert.Empty(handler.Requests);

        // Expected class for each status: 401 and 403 both give AuthFailed, 404 and 410 both give
        // NotFound, and 502 gets no class.
        var expected = new Dictionary<HttpStatusCode, CrmErrorClass?>
        {
            [HttpStatusCode.BadRequest] = CrmErrorClass.InvalidPayload,
            [HttpStatusCode.Unauthorized] = CrmErrorClass.AuthFailed,
            [HttpStatusCode.Forbidden] = CrmErrorClass.AuthFailed,
            [HttpStatusCode.NotFound] = CrmErrorClass.NotFound,
            [HttpStatusCode.Gone] = CrmErrorClass.NotFound,
            [HttpStatusCode.TooManyRequests] = CrmErrorClass.RateLimited,
            [HttpStatusCode.BadGateway] = null,
        };
        foreach (var (code, errorClass) in expected)
        {
            status = code;
            var failed = await slack.TestConnectionAsync(TestHost.Context(Hook), default);
            Assert.Equal((AdapterOutcome.Failed, errorClass), (failed.Outcome, failed.ErrorClass));
            // The message joins the numeric status and the response body, so 400 gives "Slack
            // delivery failed: 400 invalid_token".
            Assert.Equal($"Slack delivery failed: {(int)code} invalid_token", failed.Message);
        }

        status = HttpStatusCode.OK;
        // With status OK the handler throws, and the exception message becomes the result message.
        var thrown = await slack.TestConnectionAsync(TestHost.Context(Hook), default);
        Assert.Equal((AdapterOutcome.Failed, "no route to host"), (thrown.Outcome, thrown.Message));
    }
}
