/*
 * Builds chat cards (ChatMessage) from integration payloads: system alerts, calls, recordings,
 * transcripts, AI summaries, bookmarks, contacts, CRM sync results and connection tests. Each
 * public builder picks an emoji and tone, fills title, subtitle, highlight, body and footer, then
 * appends labelled facts through Add, which skips blank values. Alerts take the longest path:
 * ParseAlertText turns "Key: value" text into a ParsedAlert, TryTwilioDebuggerAlert may then build
 * a specialised card from its JSON, and otherwise Alert builds the generic card. All shared state
 * is static lookup tables and constants that are only read, so the builders keep no state between
 * calls.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CYVITIX.Services.Messaging.Integration;

namespace CYVITIX.Integration.Adapters;

/// <summary>
/// Renders integration payloads as chat-friendly cards.
/// </summary>
internal static partial class ChatEventFormatter
{
    /// <summary>
    /// Both alert paths apply this cap: the generic card takes the first 14 parsed facts, and the
    /// debugger card drops everything after the 14th fact once all facts are added.
    /// </summary>
    private const int MaxAlertFacts  = 14;             // keep alert cards scannable
    /// <summary>
    /// Truncate keeps the first 1500 characters and appends "…", so a cut body is 1501 characters
    /// long.
    /// </summary>
    private const int MaxBodyLength  = 1500;           // keep chat cards readable
    /// <summary>
    /// Used in footers, and as the replacement text for names matched by LegacyBrand in CRM object
    /// names.
    /// </summary>
    private const string Brand       = "MibeRex";

    // ─────────────────────────────────────────────────────────────────────
    // System alerts
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Turns a tenant system alert (crm-sync-error, sip-audio-zero, saga-timeout, …) into a
    /// chat card. Alert text arrives as "Key: value" lines plus an optional JSON blob
    /// (error details, webhook) and is translated into labelled facts with an emoji for the
    /// severity and friendly names for the known Twilio error codes, so the on-call sees
    /// what happened at a glance instead of one long string.
    /// </summary>
    public static ChatMessage Alert(MessagePayload p)
    {
        // A null severity stays null through the ?. calls and falls to the default arm, giving the
        // bell emoji and Info tone; "Warning " trims and lowercases to "warning" and gets the
        // warning pair.
        var severity = p.Severity?.Trim();
        var (emoji, tone) = severity?.ToLowerInvariant() switch
        {
            "critical" or "error" or "fatal" or "high" => ("🚨", ChatTone.Danger),
            "warn" or "warning" or "medium"            => ("⚠️", ChatTone.Warning),
            "resolved" or "success" or "ok"            => ("✅", ChatTone.Success),
            _                                          => ("🔔", ChatTone.Info)
        };

        // Parsing must come first because the debugger check reads parsed.Message and parsed.Json,
        // and the generic card uses the parsed title, facts and error code.
        var parsed = ParseAlertText(p.Text);

        // When the debugger card is built it is returned as is, reusing the severity emoji and
        // tone; the generic facts from ParsedAlert.Facts are then not used at all, since that path
        // reads parsed.Raw instead.
        if (TryTwilioDebuggerAlert(p, parsed, severity, emoji, tone, out var debuggerCard))
            return debuggerCard;

        // Title from the alert's subject, subtitle from its type and severity.
        string title = FirstNonEmpty(parsed.Level, SplitWords(p.Title), SplitWords(p.AlertType), "MibeRex alert")!;
        // Title order is parsed Level (Subject/Level/Title key), then the payload title, then the
        // alert type, then the literal fallback, so the ! on the title cannot hide a null.
        var alertType = SplitWords(p.AlertType);
        string? tenant = FirstNonEmpty(p.SourceTenantCode, parsed.Tenant);

        var subtitleParts = new List<string>();
        // The alert type is left out of the subtitle when the title already contains it; for type
        // "SagaTimeout", SplitWords gives "Saga timeout", which a title "Saga timeout" contains
        // case-insensitively, so no duplicate appears.
        if (alertType is not null && !title.Contains(alertType, StringComparison.OrdinalIgnoreCase))
            subtitleParts.Add(alertType);

        if (!string.IsNullOrWhiteSpace(severity))
            subtitleParts.Add("Severity: " + Humanize(severity));

        var code = parsed.ErrorCode;
        // A highlight appears only when an error code was found in the prose; its hint comes from
        // CrmErrorHints, whose lookup ignores case, and the label reads "Salesforce error" only
        // when the title mentions Salesforce.
        var highlight = code is null
            ? null
            : new ChatHighlight(
                title.Contains("Salesforce", StringComparison.OrdinalIgnoreCase)
                    ? "Salesforce error" : "Error code",
                code,
                CrmErrorHints.TryGetValue(code, out var hint) ? hint : null);

        // BodyLabel and Body both hinge on parsed.Message; Truncate also returns null for blank
        // text, so a card without prose has neither.
        var message = new ChatMessage
        {
            Title    = title,
            Emoji    = emoji,
            Tone     = tone,
            Subtitle = subtitleParts.Count == 0 ? null : string.Join(" · ", subtitleParts),
            Tenant   = tenant,
            Highlight = highlight,
            BodyLabel = parsed.Message is null ? null : "What happened",
            Body      = Truncate(parsed.Message),
            Footer    = "MibeRex system alert"
        };

        // A "Tenant" fact is only created alongside parsed.Tenant, which makes tenant non-null, so
        // in practice any Tenant fact is dropped in favour of the card's Tenant field; the other
        // facts keep parse order.
        foreach (var fact in parsed.Facts.Where(f => f.Label != "Tenant" || tenant is null).Take(MaxAlertFacts))
            message.Facts.Add(fact);

        return message;
    }

    /// <summary>
    /// Splits a parsed alert into its "Key: value" lines, the JSON blob and what is left
    /// over. Subject/Level becomes the title, known code keys become friendly facts
    /// (Agent, Direction, Call ID …), unknown keys are title-cased automatically and any
    /// JSON blob (Payload / Details / Data) is kept for the Twilio debugger card.
    /// </summary>
    private static ParsedAlert ParseAlertText(string? text)
    {
        // Blank text yields an empty result: no facts, no JSON, and null title, message, code and
        // tenant.
        var result = new ParsedAlert();
        if (string.IsNullOrWhiteSpace(text))
            return result;

        // 1. Group the flat "Key: value" lines, then pull any "Wrapper: {…}" section off
        //    its key line (or the next line) so its JSON is handled in step 2.
        var entries = new List<(string Key, StringBuilder Value)>();
        var preamble = new StringBuilder();

        // Removing carriage returns lets CRLF and LF text split the same way; each line is trimmed
        // and empty lines are skipped.
        foreach (var rawLine in text.Replace("\r", string.Empty).Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
                continue;

            // The key is lazy, so the first colon ends it: "Message: Failed calling Salesforce: x"
            // gives key "Message" and value "Failed calling Salesforce: x". A key must start with
            // a letter and hold at most 31 letters, digits, spaces or underscores.
            var kv = AlertKeyValue().Match(line);

            if (kv.Success)
            {
                var key   = kv.Groups["key"].Value.Trim();
                var value = kv.Groups["value"].Value.Trim();

                // Match.Empty reports Success as false, so only Payload/Details/Data keys whose
                // value itself looks like "Key: value" are split.
                var wrapped = IsSectionKey(key) ? AlertKeyValue().Match(value) : Match.Empty;
                if (wrapped.Success)
                {
                    // For "Details: Payload: {…}" an empty "Details" entry is added, then
                    // "Payload" with "{…}"; the empty entry adds nothing in step 2, because blank
                    // values add no Raw, prose, JSON or fact.
                    entries.Add((key, new StringBuilder()));             // section header line
                    key   = wrapped.Groups["key"].Value.Trim();          // inner first key…
                    value = wrapped.Groups["value"].Value.Trim();        // …e.g. "Payload: {…}"
                }

                // Every key line opens a new entry; later non-key lines join the latest entry
                // after a space, so a JSON blob spread over several lines becomes one value, and
                // non-key lines before any key go to the preamble.
                entries.Add((key, new StringBuilder(value)));
            }
            else if (entries.Count > 0)
                entries[^1].Value.Append(' ').Append(line);              // continuation
            else
                preamble.AppendLine(line);
        }

        // Without any key line the whole trimmed text becomes the message and is searched for an
        // error code; no JSON is kept, so only the "Twilio Debugger Event" text can trigger the
        // debugger card.
        if (entries.Count == 0)
        {
            result.Message   = text.Trim();
            result.ErrorCode = ExtractErrorCode(result.Message);
            return result;
        }

        // 2. Translate each line into title / error / fact / JSON / message.
        var prose = new List<string>();
        // Preamble text goes first so it opens the prose that later becomes the message.
        if (preamble.Length > 0)
            prose.Add(preamble.ToString().Trim());

        foreach (var (rawKey, builder) in entries)
        {
            // Spaces are removed so "Call Record Id" looks up the same AlertKeys entry as
            // "CallRecordId"; rawKey is kept to build labels for unknown keys.
            var key   = rawKey.Replace(" ", string.Empty);
            var value = builder.ToString().Trim();
            // Raw keeps the first non-empty value per key, ignoring case; the debugger card reads
            // AccountName, AccountSid, Timestamp and Sid from it.
            if (value.Length > 0) result.Raw.TryAdd(key, value);

            switch (key.ToLowerInvariant())
            {
                case "payload" or "details" or "data":      // JSON blob: kept for the debugger card
                    // The list pattern checks only the first character, so the first value
                    // starting with "{" or "[" becomes Json; the blob is also added to prose,
                    // which lets ExtractErrorCode search inside it.
                    if (result.Json is null && (value is ['{', ..] or ['[', ..]))
                        result.Json = value;
                    if (value.Length > 0) prose.Add(value);
                    break;

                case "subject" or "level" or "title":       // e.g. "Extension Manager - …"
                    // The first non-empty Subject, Level or Title wins; later ones are ignored
                    // because of ??=.
                    result.Level ??= value.Length > 0 ? value : null;
                    break;

                // These keys carry the human-readable text, which is joined into the message after
                // the loop.
                case "message" or "error" or "reason" or "exception" or "description":
                    if (value.Length > 0) prose.Add(value);
                    break;

                default:
                    if (value.Length == 0) break;
                    // Known keys map to a fixed label and monospace flag; unknown keys get a split
                    // label, so "CallerCountry" becomes "Caller country" and "caller country"
                    // becomes "Caller country" through Humanize.
                    var (label, mono) = AlertKeys.TryGetValue(key, out var known)
                        ? known
                        : ((SplitWords(rawKey) ?? rawKey), false);

                    // The check is on the label, so both TenantCode and Tenant set result.Tenant,
                    // first value wins; a Direction value such as "incoming" becomes "Inbound".
                    if (label == "Tenant") result.Tenant ??= value;
                    if (label == "Direction") value = FriendlyDirection(value) ?? value;

                    // One fact per label: CallId and CallRecordId both map to "Call ID", so only
                    // the first one seen is shown.
                    if (!result.Facts.Any(f => f.Label == label))
                        result.Facts.Add(new ChatFact(label, value, mono));
                    break;
            }
        }

        // The error code is taken before cleaning, from all prose including JSON blobs; the
        // cleaned prose becomes the message.
        var description = string.Join("\n", prose);
        result.ErrorCode = ExtractErrorCode(description);
        result.Message   = CleanAlertMessage(description);
        return result;
    }

    /// <summary>
    /// Uses the same space-free, lowercased comparison as the step-2 switch, so a key split here as
    /// a section is treated as a section there too.
    /// </summary>
    private static bool IsSectionKey(string key) =>
        key.Replace(" ", string.Empty).ToLowerInvariant() is "payload" or "details" or "data";

    /// <summary>Combines the CRM error message with a hint for well-known error codes.</summary>
    private static string? CrmFailureText(string? errorCode, string? errorMessage)
    {
        // With REQUIRED_FIELD_MISSING and an empty message the result is just "💡" plus the hint;
        // with both present the hint follows the message after a blank line.
        var message = CleanAlertMessage(errorMessage);
        if (errorCode is not null && CrmErrorHints.TryGetValue(errorCode, out var hint))
            message = string.IsNullOrWhiteSpace(message) ? $"💡 {hint}" : $"{message}\n\n💡 {hint}";

        return message;
    }

    /// <summary>Pulls the Salesforce error code out of prose ("…first error: REQUIRED_FIELD_MISSING, …").</summary>
    private static string? ExtractErrorCode(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return null;

        // The phrase match is case-sensitive and the code must be an uppercase run of at least
        // four characters, as in "first error: REQUIRED_FIELD_MISSING, …".
        var match = SalesforceErrorCode().Match(message);
        if (match.Success)
            return match.Groups["code"].Value;

        // Fallback: the first known hint code found anywhere in the text by ordinal,
        // case-sensitive containment.
        return CrmErrorHints.Keys.FirstOrDefault(code => message.Contains(code, StringComparison.Ordinal));
    }

    /// <summary>Drops empty JSON containers and stray wrapper prefixes from the prose.</summary>
    private static string? CleanAlertMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return null;

        // Without Multiline, "^" anchors at the start of the whole message, so only one leading
        // "Reason:"/"Error:" and/or "An exception occurred:" is removed; every ": []" anywhere is
        // removed, so "Fields: []" becomes "Fields".
        var cleaned = NoisePrefix().Replace(message.Trim(), string.Empty);
        cleaned = EmptyBrackets().Replace(cleaned, string.Empty).Trim();

        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>"incoming" → "Incoming", "CallReminder" → "Call reminder".</summary>
    private static string? SplitWords(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Text that has a space after underscores are replaced only has its first letter
        // capitalised, so "crm_sync_error" gives "Crm sync error".
        var trimmed = value.Trim().Replace('_', ' ');
        if (trimmed.Contains(' ', StringComparison.Ordinal))
            return Humanize(trimmed);

        var sb = new StringBuilder(trimmed.Length + 4);
        for (var i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];
            // A space goes before an uppercase letter that follows a lowercase one, or that ends
            // an acronym (upper before, lower after); "HTTPError" splits at the E, giving "HTTP
            // error".
            if (i > 0 && char.IsUpper(c) &&
                (char.IsLower(trimmed[i - 1]) || (i + 1 < trimmed.Length && char.IsLower(trimmed[i + 1]) && char.IsUpper(trimmed[i - 1]))))
            {
                sb.Append(' ');
                // The letter is lowercased unless the next one is uppercase too, so "CallSID"
                // becomes "Call SID", not "Call sID".
                sb.Append(i + 1 < trimmed.Length && char.IsUpper(trimmed[i + 1]) ? c : char.ToLowerInvariant(c));
            }
            else
                sb.Append(c);
        }

        // sb cannot be empty here because trimmed text is non-empty.
        return char.ToUpperInvariant(sb[0]) + sb.ToString(1, sb.Length - 1);
    }

    // "Key: value" lines, e.g. "Message: Failed calling Salesforce: …".
    [GeneratedRegex(@"^(?<key>[A-Za-z][A-Za-z0-9 _]{0,30}?)\s*:\s*(?<value>.*)$")]
    private static partial Regex AlertKeyValue();

    // "first error: REQUIRED_FIELD_MISSING, …", "errorCode=DUPLICATE_VALUE".
    [GeneratedRegex(@"(?:first error|errorCode|error code)\s*[:=]?\s*(?<code>[A-Z][A-Z0-9_]{3,})")]
    private static partial Regex SalesforceErrorCode();

    // Generic wrapper prefixes ahead of the message.
    [GeneratedRegex(@"^(?:(?:Reason|Error)\s*:\s*)?(?:An exception occurred\s*:\s*)?", RegexOptions.IgnoreCase)]
    private static partial Regex NoisePrefix();

    /// <summary>
    /// Matches a colon followed by empty brackets, with any spaces around or inside them.
    /// </summary>
    [GeneratedRegex(@"\s*:\s*\[\s*\]")]
    private static partial Regex EmptyBrackets();

    // -----------------------------------------------------------------
    // Calls
    // -----------------------------------------------------------------

    public static ChatMessage Call(BusinessEventType? eventType, CallPayload p)
    {
        // A null event type and any unlisted type fall to the default phone emoji with Info tone.
        var (emoji, tone) = eventType switch
        {
            BusinessEventType.CallStarted  => ("📞", ChatTone.Info),
            BusinessEventType.CallAnswered => ("🟢", ChatTone.Success),
            BusinessEventType.CallEnded    => ("📴", ChatTone.Neutral),
            BusinessEventType.CallFailed   => ("❌", ChatTone.Danger),
            BusinessEventType.CallForwarded or BusinessEventType.CallTransferred => ("↪️", ChatTone.Info),
            BusinessEventType.CallMissed   => ("📩", ChatTone.Warning),
            _                              => ("📞", ChatTone.Info)
        };

        // The contact name is preferred over the caller name for the Contact fact.
        var direction = FriendlyDirection(p.Direction);
        var person    = FirstNonEmpty(p.ContactName, p.CallerName);

        // With a direction "outbound-dial" this reads "Outbound call from X to Y"; an unrecognised
        // direction is used as is, and missing numbers just leave out their part.
        var subtitle = new StringBuilder(direction is null ? "Call" : direction + " call");
        if (!string.IsNullOrWhiteSpace(p.FromNumber))
            subtitle.Append(" from ").Append(p.FromNumber.Trim());
        if (!string.IsNullOrWhiteSpace(p.ToNumber))
            subtitle.Append(" to ").Append(p.ToNumber.Trim());

        var message = new ChatMessage
        {
            Title    = EventTitle(eventType, "Call event"),
            Emoji    = emoji,
            Tone     = tone,
            Subtitle = subtitle.ToString(),
            Footer   = CallFooter(p.CallId)
        };

        // Facts appear in this fixed order; any blank value is skipped by Add, so a card only
        // lists what the payload carried.
        Add(message, "Contact", person);
        Add(message, "Contact email", p.ContactEmail);
        Add(message, "Agent", FirstNonEmpty(p.UserName, p.UserEmail));
        Add(message, "Outcome", Humanize(p.Disposition));
        // Zero, negative or null durations are left out; 3725 seconds becomes "1h 02m 05s".
        if (p.DurationSeconds is > 0)
            Add(message, "Duration", FormatDuration(p.DurationSeconds.Value));
        Add(message, "Started", FormatTime(p.StartedAt));
        Add(message, "Ended", FormatTime(p.EndedAt));

        return message;
    }

    // -----------------------------------------------------------------
    // Recordings
    // -----------------------------------------------------------------

    public static ChatMessage Recording(RecordingPayload p)
    {
        var message = new ChatMessage
        {
            Title    = "Recording ready",
            Emoji    = "🎧",
            Tone     = ChatTone.Info,
            Subtitle = "The call recording is available.",
            Footer   = CallFooter(p.CallId)
        };

        Add(message, "Agent", FirstNonEmpty(p.UserName, p.UserEmail));
        Add(message, "Format", p.ContentType);
        // Only a positive size is shown; FormatBytes picks B, KB or MB.
        if (p.FileSizeBytes is > 0)
            Add(message, "Size", FormatBytes(p.FileSizeBytes.Value));

        // The link is added only for an absolute http or https URL; when TryCreate succeeds the
        // URL is non-null, so the ! holds.
        if (IsHttpUrl(p.RecordingUrl))
            message.Links.Add(new ChatLink("Play recording", p.RecordingUrl!));

        return message;
    }

    // -----------------------------------------------------------------
    // Transcripts / AI summaries
    // -----------------------------------------------------------------

    public static ChatMessage Transcript(TranscriptPayload p)
    {
        var message = new ChatMessage
        {
            Title     = "Transcript ready",
            Emoji     = "📝",
            Tone      = ChatTone.Info,
            Subtitle  = "The call has been transcribed.",
            BodyLabel = "Transcript",
            Body      = Truncate(p.TranscriptText),
            Footer    = CallFooter(p.CallId)
        };

        Add(message, "Agent", FirstNonEmpty(p.UserName, p.UserEmail));
        // N0 with the invariant culture adds thousands separators, so 12345 shows as "12,345".
        if (p.WordCount is > 0)
            Add(message, "Words", p.WordCount.Value.ToString("N0", CultureInfo.InvariantCulture));
        Add(message, "Language", p.TranscriptionLanguage);

        return message;
    }

    public static ChatMessage AiSummary(AiSummaryPayload p)
    {
        // The summary text is capped by Truncate; with no summary the card has a label but no
        // body.
        var message = new ChatMessage
        {
            Title     = "AI summary ready",
            Emoji     = "✨",
            Tone      = ChatTone.Info,
            Subtitle  = "An AI summary of the call is available.",
            BodyLabel = "Summary",
            Body      = Truncate(p.SummaryText),
            Footer    = CallFooter(p.CallId)
        };

        Add(message, "Agent", FirstNonEmpty(p.UserName, p.UserEmail));

        return message;
    }

    // -----------------------------------------------------------------
    // Bookmarks
    // -----------------------------------------------------------------

    public static ChatMessage Bookmark(BookmarkPayload p)
    {
        // The label shows both in quotes in the subtitle and as the Bookmark fact; without a label
        // a generic subtitle is used.
        var message = new ChatMessage
        {
            Title    = "Bookmark triggered",
            Emoji    = "🔖",
            Tone     = ChatTone.Warning,
            Subtitle = string.IsNullOrWhiteSpace(p.Label)
                ? "A bookmark rule matched on a call."
                : $"“{p.Label.Trim()}” matched on a call.",
            Footer   = CallFooter(p.CallId)
        };

        Add(message, "Bookmark", p.Label);
        Add(message, "Agent", FirstNonEmpty(p.UserName, p.UserEmail));
        Add(message, "Category", Humanize(p.Category));
        Add(message, "Type", Humanize(p.BookmarkType));
        Add(message, "When", FormatTime(p.OccurredAt));

        return message;
    }

    // -----------------------------------------------------------------
    // Contacts
    // -----------------------------------------------------------------

    public static ChatMessage Contact(BusinessEventType? eventType, ContactPayload p)
    {
        // Null name parts format as empty and Trim removes the lone space, so a contact with no
        // names gets no subtitle and no Name fact.
        var name = $"{p.FirstName} {p.LastName}".Trim();

        var message = new ChatMessage
        {
            Title    = EventTitle(eventType, "Contact event"),
            Emoji    = "👤",
            Tone     = ChatTone.Info,
            Subtitle = string.IsNullOrWhiteSpace(name) ? null : name,
            Footer   = $"{Brand} · Contact {p.ContactId}"
        };

        Add(message, "Name", name);
        Add(message, "Email", p.Email);
        Add(message, "Phone", p.Phone);

        return message;
    }

    // -----------------------------------------------------------------
    // CRM sync
    // -----------------------------------------------------------------

    /// <summary>
    /// Announces a CRM sync outcome as a two-line card:
    /// title (success: "{Provider} sync completed" + record ID, failure: "{Provider} sync
    /// failed" + error) / subtitle of labelled details (objects, error messages, error
    /// codes, last-sync timestamp, link back to the call).
    /// </summary>
    public static ChatMessage CrmSync(BusinessEventType? eventType, CrmSyncResultPayload p)
    {
        // Any error code or message marks the sync as failed, even when the event type is not
        // CrmSyncFailed.
        var failed      = eventType == BusinessEventType.CrmSyncFailed
                          || !string.IsNullOrWhiteSpace(p.ErrorCode)
                          || !string.IsNullOrWhiteSpace(p.ErrorMessage);
        var provider    = string.IsNullOrWhiteSpace(p.CrmProvider) ? "CRM" : p.CrmProvider.Trim();
        var isSalesforce = provider.Equals("Salesforce", StringComparison.OrdinalIgnoreCase);
        // The record type defaults to "Record" and the provider to "CRM", so every title and
        // subtitle below has text.
        var recordType  = FriendlyCrmObjectType(p.ObjectType) ?? "Record";
        // The Task ID is preferred over the remote object id as the highlighted id.
        var idValue     = FirstNonEmpty(p.TaskId, p.RemoteObjectId);
        var isTask      = !string.IsNullOrWhiteSpace(p.TaskId)
                          || IsTaskType(p.ObjectType);
        // An explicit error code wins; otherwise one is pulled from the error message text.
        var errorCode   = FirstNonEmpty(p.ErrorCode, ExtractErrorCode(p.ErrorMessage));

        // Success: the created record's id and a hint on how to find it.
        ChatHighlight? highlight = null;
        // For Salesforce with a Task ID the label is "Salesforce Task ID"; on failure the id still
        // shows but the lookup hint is dropped.
        if (idValue is not null)
        {
            var label = isTask ? $"{provider} Task ID" : $"{provider} {recordType} ID";
            var hint  = isSalesforce
                ? $"Search this ID in Salesforce (or add it after your Salesforce URL) to open the {recordType}."
                : $"Search this ID in {provider} to open the {recordType}.";
            highlight = new ChatHighlight(label, idValue, failed ? null : hint);
        }

        var message = new ChatMessage
        {
            Title     = failed ? $"{provider} sync failed" : $"{provider} sync completed",
            Emoji     = failed ? "⚠️" : "✅",
            Tone      = failed ? ChatTone.Danger : ChatTone.Success,
            Subtitle  = failed
                ? $"The call could not be saved to {provider} as a {recordType}."
                : $"The call was saved to {provider} as a {recordType}.",
            Highlight = highlight,
            BodyLabel = failed ? "Error" : null,
            Body      = failed ? Truncate(CrmFailureText(errorCode, p.ErrorMessage)) : null,
            Footer    = CallFooter(p.CallId)
        };

        // The Record ID fact appears only when it differs from the highlighted id, which happens
        // when a Task ID was highlighted instead.
        Add(message, "Object", recordType);
        if (!string.IsNullOrWhiteSpace(p.RemoteObjectId) &&
            !string.Equals(p.RemoteObjectId, idValue, StringComparison.Ordinal))
            Add(message, "Record ID", p.RemoteObjectId, monospace: true);

        // Related records without a remote id are skipped; each one becomes a monospace fact
        // labelled by RoleLabel, prefixed by its friendly type when known.
        foreach (var related in p.RelatedRecords ?? Array.Empty<CrmSyncRelatedRecord>())
        {
            if (string.IsNullOrWhiteSpace(related.RemoteId)) continue;
            var type = FriendlyCrmObjectType(related.ObjectType);
            Add(message, RoleLabel(related.Role),
                type is null ? related.RemoteId : $"{type} · {related.RemoteId!.Trim()}", true);
        }

        // Add skips a null code, and any code present forces the failure path, so this fact
        // appears only on failed cards.
        Add(message, "Error code", errorCode, monospace: true);
        // The same timestamp is labelled by outcome.
        Add(message, failed ? "Failed at" : "Synced at", FormatTime(p.SyncedAt));

        return message;
    }

    // -----------------------------------------------------------------
    // Misc
    // -----------------------------------------------------------------

    public static ChatMessage Test(string? connectionName) => new()
    {
        Title    = "MibeRex integration test",
        Emoji    = "🚀",
        Tone     = ChatTone.Success,
        Subtitle = $"Connection “{connectionName}” is working.",
        Body     = "This channel is connected to MibeRex. Events you subscribe to (calls, recordings, AI summaries, CRM sync results…) will be posted here.",
        Footer   = Brand
    };

    // -----------------------------------------------------------------
    // Helpers
    // -----------------------------------------------------------------

    internal static string EventTitle(BusinessEventType? eventType, string fallback)
    {
        // Without an event type the caller's fallback title is used.
        if (eventType is null) return fallback;

        // "CallAnswered" -> "Call answered"
        var name = eventType.Value.ToString();
        var sb = new StringBuilder(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // A space goes before an uppercase letter that follows any non-uppercase character,
            // and that letter is lowercased, so "CrmSyncFailed" becomes "Crm sync failed".
            if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1]))
                sb.Append(' ').Append(char.ToLowerInvariant(c));
            else
                sb.Append(c);
        }

        // Since only the first word keeps a capital, these case-sensitive fixes only change a
        // leading word: "Crm sync failed" becomes "CRM sync failed".
        return sb.ToString()
            .Replace("Ai ", "AI ", StringComparison.Ordinal)
            .Replace("Crm ", "CRM ", StringComparison.Ordinal)
            .Replace("Sms ", "SMS ", StringComparison.Ordinal)
            .Replace("Voice mail", "Voicemail", StringComparison.Ordinal);
    }

    internal static string FormatDuration(int seconds)
    {
        // Under an hour the minutes are not padded: 125 gives "2m 05s"; from an hour up,
        // TotalHours is truncated and both minutes and seconds are padded.
        var ts = TimeSpan.FromSeconds(seconds);
        return ts.TotalHours >= 1
            ? $"{(int)ts.TotalHours}h {ts.Minutes:D2}m {ts.Seconds:D2}s"
            : $"{ts.Minutes}m {ts.Seconds:D2}s";
    }

    /// <summary>
    /// Makes a CRM object name friendly: strips the Salesforce custom suffix
    /// ("Call_Activity__c" -> "Call Activity") and package namespace
    /// ("rocket__Activity" -> "Activity"), and swaps legacy brand names for the
    /// current product name. Standard objects pass through unchanged.
    /// </summary>
    internal static string? FriendlyCrmObjectType(string? apiName)
    {
        if (string.IsNullOrWhiteSpace(apiName))
            return null;

        // Trace: "ns__Call_Log__c" loses "__c", then "ns__", then underscores become spaces,
        // giving "Call Log".
        var name = apiName.Trim();
        name = CustomSuffix().Replace(name, string.Empty);
        // The prefix class excludes underscores, so "Call_Activity" is not taken for a namespace
        // and stays whole.
        name = NamespacePrefix().Replace(name, string.Empty);
        name = name.Replace('_', ' ').Trim();
        // Runs of spaces from doubled underscores collapse: "My_Field__Name" becomes "My Field
        // Name".
        name = MultiSpace().Replace(name, " ");
        name = LegacyBrand().Replace(name, Brand);

        // When everything was stripped, as with "__c", the original trimmed name is returned
        // instead of an empty string.
        return name.Length == 0
            ? apiName.Trim()
            : char.ToUpperInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// True when the friendly name ends in "Task", so "Task" and "ns__Call_Task__c" both count.
    /// </summary>
    private static bool IsTaskType(string? objectType) =>
        FriendlyCrmObjectType(objectType)?.EndsWith("Task", StringComparison.OrdinalIgnoreCase) == true;

    // "__c" / "__r" / "__mdt" … custom field/object/relationship suffixes.
    [GeneratedRegex(@"__(c|r|mdt|e|x|b)$", RegexOptions.IgnoreCase)]
    private static partial Regex CustomSuffix();

    // Package namespace prefix: "rocket__Foo", "abc123__Foo" -> "Foo".
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9]*__")]
    private static partial Regex NamespacePrefix();

    // Legacy names that may still be configured on customer CRMs; shown as the current brand.
    [GeneratedRegex(@"\b(Voice\s?IQ|CYVITIX)\b", RegexOptions.IgnoreCase)]
    private static partial Regex LegacyBrand();

    /// <summary>
    /// Collapses runs of two or more whitespace characters into a single space.
    /// </summary>
    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex MultiSpace();

    /// <summary>
    /// Twilio writes verbose errors into the more_info JSON of Twilio Debugger events;
    /// surface its friendly pieces as labelled facts. Any other alert is left unchanged.
    /// </summary>
    private static bool TryTwilioDebuggerAlert(
        MessagePayload p, ParsedAlert parsed, string? severity,
        string emoji, ChatTone tone, [NotNullWhen(true)] out ChatMessage? message)
    {
        // The out value is set before any early return so the false path still assigns it.
        message = null;

        // One trigger is the marker text in the cleaned alert message.
        var isDebuggerEvent = parsed.Message?.Contains("Twilio Debugger Event", StringComparison.OrdinalIgnoreCase) == true;

        JsonElement? root = null;
        if (parsed.Json is not null)
        {
            try
            {
                // Only an object root is kept; Clone is needed because elements of a disposed
                // JsonDocument cannot be read after the using scope ends.
                using var doc = JsonDocument.Parse(parsed.Json);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    root = doc.RootElement.Clone();
            }
            catch (JsonException) { /* not JSON after all */ }
        }

        // The other trigger is a JSON object that has error_code or more_info; without either, the
        // generic alert card is used.
        var looksLikeDebugger = isDebuggerEvent
                                || (root is { } r && (r.TryGetProperty("error_code", out _) || r.TryGetProperty("more_info", out _)));
        if (!looksLikeDebugger)
            return false;

        // Prop returns null for missing or non-object levels, so these chained lookups are
        // null-safe without checks.
        var moreInfo      = Prop(root, "more_info");
        var webhookRequest = Prop(Prop(root, "webhook"), "request");
        var payload       = Prop(webhookRequest, "parameters");
        var webhookResponse = Prop(Prop(root, "webhook"), "response");

        // The regex fallback reads quoted values from the raw JSON text, so a code can still be
        // found when parsing failed.
        var errorCode = FirstNonEmpty(Str(root, "error_code"), Str(moreInfo, "ErrorCode"), RegexValue(parsed.Json, "error_code"));
        var rawMsg    = FirstNonEmpty(Str(moreInfo, "Msg"), RegexValue(parsed.Json, "Msg"));

        // An unknown or missing code leaves both cause and hint null through the default tuple.
        var (cause, hint) = errorCode is not null && TwilioErrors.TryGetValue(errorCode, out var friendly)
            ? friendly
            : default;

        // With LogLevel "ERROR" and code 11200 the title becomes "Twilio error: HTTP retrieval
        // failure"; an unknown code gives "Twilio error 12345", and no code just "Twilio error".
        var level   = (FirstNonEmpty(parsed.Level, Str(moreInfo, "LogLevel"), severity) ?? "alert").ToLowerInvariant();
        var title   = cause is not null ? $"Twilio {level}: {cause}"
                    : errorCode is not null ? $"Twilio {level} {errorCode}"
                    : $"Twilio {level}";

        var webhookUrl = Str(webhookRequest, "url");
        // The tenant comes from the payload first, then the webhook parameters, then the webhook
        // URL's tenantCode query value.
        var tenant     = FirstNonEmpty(p.SourceTenantCode, Str(payload, "TenantCode"), QueryValue(webhookUrl, "tenantCode"));

        var subtitleParts = new List<string>();
        if (p.AlertType?.Trim() is { Length: > 0 } alertType)
            subtitleParts.Add(SplitWords(alertType)!);
        if (!string.IsNullOrWhiteSpace(severity))
            subtitleParts.Add("Severity: " + Humanize(severity));

        // The call parameters' CallSid is preferred over the event's resource_sid.
        var sid = FirstNonEmpty(Str(payload, "CallSid"), Str(root, "resource_sid"));

        // rawMsg is already trimmed and non-empty when present, so capitalising its first
        // character is safe.
        message = new ChatMessage
        {
            Title     = title,
            Emoji     = emoji,
            Tone      = tone,
            Subtitle  = subtitleParts.Count == 0 ? null : string.Join(" · ", subtitleParts),
            Tenant    = tenant,
            Highlight = errorCode is null ? null : new ChatHighlight("Twilio error code", errorCode, hint),
            BodyLabel = rawMsg is null ? null : "What happened",
            Body      = Truncate(rawMsg is null ? null : char.ToUpperInvariant(rawMsg[0]) + rawMsg[1..]),
            Footer    = "MibeRex system alert · Twilio debugger"
        };

        // Call details first, then whatever extra payload the builder attached (From,
        // To, Caller, ContactFirstName…), and the raw technical details (IDs) last.
        Add(message, "Call SID", sid, monospace: true);
        // Str returns null for missing or placeholder values, so each of these facts appears only
        // when the webhook carried it.
        Add(message, "Direction", FriendlyDirection(Str(payload, "Direction")));
        Add(message, "From", Str(payload, "From"));
        Add(message, "To", Str(payload, "To"));
        Add(message, "Caller", Str(payload, "Caller"));
        // Missing names make the joined string a single space, which FirstNonEmpty turns into
        // null, so no Contact fact appears.
        Add(message, "Contact", FirstNonEmpty($"{Str(payload, "ContactFirstName")} {Str(payload, "ContactLastName")}"));
        Add(message, "Call status", Humanize(Str(payload, "CallStatus")));
        // Remaining more_info properties become facts with split labels; the three already shown
        // are skipped, and objects or arrays are dropped because Str returns null for them.
        if (moreInfo is { ValueKind: JsonValueKind.Object })
            foreach (var prop in moreInfo.Value.EnumerateObject())
                if (prop.Name is not ("Msg" or "ErrorCode" or "LogLevel"))
                    Add(message, SplitWords(prop.Name) ?? prop.Name, Str(moreInfo, prop.Name));
        // Only method, host and path are shown; the query string is left out.
        Add(message, "Webhook", WebhookLabel(Str(webhookRequest, "method"), webhookUrl));
        Add(message, "Webhook response", Str(webhookResponse, "status_code"));
        Add(message, "Account", FirstNonEmpty(parsed.Raw.GetValueOrDefault("AccountName"), parsed.Raw.GetValueOrDefault("AccountSid")));
        // A parseable Timestamp is formatted as UTC; otherwise the raw text is shown.
        Add(message, "Time", FormatTime(ParseTime(parsed.Raw.GetValueOrDefault("Timestamp"))) ?? parsed.Raw.GetValueOrDefault("Timestamp"));
        Add(message, "Event SID", parsed.Raw.GetValueOrDefault("Sid"), monospace: true);

        // The cap is applied after all facts are added, so the call details added first survive
        // and the later technical ids are cut first.
        if (message.Facts.Count > MaxAlertFacts)
            message.Facts.RemoveRange(MaxAlertFacts, message.Facts.Count - MaxAlertFacts);

        // The docs link is built only for all-digit codes.
        if (errorCode is not null && errorCode.All(char.IsDigit))
            message.Links.Add(new ChatLink($"Twilio error {errorCode} docs", $"https://www.twilio.com/docs/api/errors/{errorCode}"));

        return true;
    }

    /// <summary>Child element of a JSON object (null-safe).</summary>
    private static JsonElement? Prop(JsonElement? element, string name) =>
        element is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var child)
            ? child
            : null;

    /// <summary>Child element as text; empty/"n/a" values collapse to null.</summary>
    private static string? Str(JsonElement? element, string name)
    {
        // Numbers and booleans come back as raw text, so a numeric error_code 11200 reads "11200";
        // objects, arrays and JSON null give null.
        var value = Prop(element, name) switch
        {
            null => null,
            { ValueKind: JsonValueKind.String } e => e.GetString(),
            { ValueKind: JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False } e => e.GetRawText(),
            _ => null
        };

        value = value?.Trim();
        // Placeholder values from NoValue, compared ignoring case, are treated as missing, as is
        // an empty string after trimming.
        return value is null || NoValue.Contains(value, StringComparer.OrdinalIgnoreCase) ? null : value;
    }

    /// <summary>"POST https://host/path?secret=…" → "POST host/path" (never leaks the query string).</summary>
    private static string? WebhookLabel(string? method, string? url)
    {
        if (url is null)
            return null;

        // A URL that does not parse as absolute is shown unchanged.
        var path = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host + uri.AbsolutePath : url;
        return method is null ? path : $"{method.ToUpperInvariant()} {path}";
    }

    /// <summary>Reads a single query-string parameter (the alert payload carries tenantCode there).</summary>
    private static string? QueryValue(string? url, string key)
    {
        // Returns the first matching parameter, compared ignoring case, after percent-decoding and
        // trimming; placeholders count as missing.
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;

        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2 && parts[0].Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                var value = Uri.UnescapeDataString(parts[1]).Trim();
                return NoValue.Contains(value, StringComparer.OrdinalIgnoreCase) ? null : value;
            }
        }

        return null;
    }

    /// <summary>
    /// Text without an offset is read as UTC, and the result is adjusted to UTC.
    /// </summary>
    private static DateTimeOffset? ParseTime(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;

    /// <summary>Pulls one quoted string value out of raw JSON text ("key":"value").</summary>
    private static string? RegexValue(string? json, string key)
    {
        if (json is null)
            return null;

        // Matches a quoted string value and allows escaped characters inside it; escapes are not
        // decoded, and unquoted values such as numbers do not match.
        var match = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"(?<v>(?:[^\"\\\\]|\\\\.)*)\"");
        var value = match.Success ? match.Groups["v"].Value.Trim() : null;
        return value is { Length: > 0 } ? value : null;
    }

    /// <summary>
    /// Friendly labels + monospace flag for the known alert keys (matched case-insensitively,
    /// both with and without spaces — "CallRecordId" and "Call Record Id" both work).
    /// Anything unknown keeps its own (title-cased) name.
    /// </summary>
    private static readonly Dictionary<string, (string Label, bool Mono)> AlertKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["UserName"]       = ("Agent", false),
            ["UserEmail"]      = ("Agent email", false),
            ["AgentPhone"]     = ("Agent phone", false),
            ["CustomerPhone"]  = ("Customer phone", false),
            ["CallDirection"]  = ("Direction", false),
            ["CallMedium"]     = ("Medium", false),
            ["TimeStamp"]      = ("Time", false),
            ["StatusCode"]     = ("HTTP status", false),
            ["CallRecordId"]   = ("Call ID", true),
            ["CallId"]         = ("Call ID", true),
            ["CallSid"]        = ("Call SID", true),
            ["TaskId"]         = ("Task ID", true),
            ["RecordId"]       = ("Record ID", true),
            ["TenantCode"]     = ("Tenant", false),
            ["Tenant"]         = ("Tenant", false)
        };

    /// <summary>
    /// Placeholder values that mean "no value" and must never surface as a fact
    /// ("AccountName: , AccountSid: undefined, CallerCountry: null …").
    /// </summary>
    private static readonly string[] NoValue = ["", "null", "undefined", "none"];

    /// <summary>Prose explanations for well-known Salesforce error codes.</summary>
    private static readonly Dictionary<string, string> CrmErrorHints =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["ENTITY_IS_DELETED"]                   = "A record this call links to (contact, lead, account or owner) was deleted in Salesforce. Restore it or re-link the call.",
            ["INVALID_CROSS_REFERENCE_KEY"]         = "A linked record ID is not valid in this Salesforce org (deleted, merged or from another org).",
            ["REQUIRED_FIELD_MISSING"]              = "A required Salesforce field is empty. Check the field mapping for this activity.",
            ["FIELD_CUSTOM_VALIDATION_EXCEPTION"]   = "A Salesforce validation rule rejected the record. Check the org's validation rules.",
            ["INVALID_FIELD"]                       = "A mapped field does not exist on the Salesforce object, or the integration user cannot see it.",
            ["INVALID_FIELD_FOR_INSERT_UPDATE"]     = "A mapped field is read-only for the integration user.",
            ["INSUFFICIENT_ACCESS_OR_READONLY"]     = "The connected Salesforce user does not have access to this record.",
            ["INSUFFICIENT_ACCESS_ON_CROSS_REFERENCE_ENTITY"] = "The connected Salesforce user cannot access a linked record (owner, contact or account).",
            ["DUPLICATE_VALUE"]                     = "A record with the same unique value already exists in Salesforce.",
            ["STRING_TOO_LONG"]                     = "A value is longer than the Salesforce field allows.",
            ["INVALID_SESSION_ID"]                  = "The Salesforce session expired or was revoked. Reconnect Salesforce.",
            ["REQUEST_LIMIT_EXCEEDED"]              = "The Salesforce org hit its API request limit. Sync will resume when the limit resets.",
            ["UNABLE_TO_LOCK_ROW"]                  = "The record was locked by another Salesforce process. A retry usually succeeds.",
            ["STORAGE_LIMIT_EXCEEDED"]              = "The Salesforce org is out of data storage. Free up or buy more storage in Salesforce; sync resumes once there is space.",
            ["INACTIVE_OWNER_OR_USER"]              = "The Salesforce owner on this record is inactive. Map the agent to an active Salesforce user."
        };

    /// <summary>Twilio debugger / media-service error codes: short cause + what to check or do.</summary>
    private static readonly Dictionary<string, (string Cause, string Hint)> TwilioErrors =
        new(StringComparer.Ordinal)
        {
            ["11200"] = ("HTTP retrieval failure",      "Twilio could not fetch the webhook (timeout, 4xx/5xx or empty response). Check the webhook service and its logs."),
            ["11205"] = ("HTTP connection failure",     "Twilio could not connect to the webhook host. Check the service is up and reachable."),
            ["11206"] = ("HTTP protocol violation",     "The webhook returned an invalid HTTP response."),
            ["11210"] = ("HTTP bad host name",          "The webhook host name could not be resolved. Check the configured URL."),
            ["11215"] = ("HTTP too many redirects",     "The webhook URL redirects too many times."),
            ["11220"] = ("SSL/TLS handshake error",     "Twilio could not open a secure connection to the webhook. Check the certificate."),
            ["11750"] = ("TwiML response body too large","The webhook returned more TwiML than Twilio accepts."),
            ["12100"] = ("Document parse failure",     "The webhook returned TwiML that is not valid XML."),
            ["12200"] = ("Schema validation warning",   "The TwiML uses an unknown verb or attribute."),
            ["12300"] = ("Invalid Content-Type",        "The webhook response has a Content-Type Twilio cannot handle."),
            ["13214"] = ("Dial: Invalid callerId value","<Dial> needs a valid callerId (a Twilio number or verified caller ID) for client and SIP calls. Check the caller ID set for this tenant or number."),
            ["13223"] = ("Dial: Invalid phone number format", "The number being dialled is not in a valid format (use E.164, e.g. +441234567890)."),
            ["13224"] = ("Dial: Invalid phone number",  "The number being dialled is not valid."),
            ["13225"] = ("Dial: Forbidden phone number","Twilio does not allow calls to this number."),
            ["13227"] = ("Dial: No international authorization", "Voice Geo Permissions do not allow calls to this country."),
            ["82002"] = ("Error on Twilio Function response", "The Twilio Function failed or returned an error.")
        };

    /// <summary>
    /// A mutable result filled by ParseAlertText and read by Alert and TryTwilioDebuggerAlert.
    /// </summary>
    private sealed class ParsedAlert
    {
        public string? Level { get; set; }

        /// <summary>
        /// Cleaned prose joined from preamble, message-like keys and JSON blobs.
        /// </summary>
        public string? Message { get; set; }

        public string? ErrorCode { get; set; }

        public string? Tenant { get; set; }

        /// <summary>
        /// The first value starting with "{" or "["; it may not be valid JSON.
        /// </summary>
        public string? Json { get; set; }

        /// <summary>
        /// The first non-empty value of each key, with spaces removed and case ignored.
        /// </summary>
        public Dictionary<string, string> Raw { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// At most one fact per label, in the order the keys appeared.
        /// </summary>
        public List<ChatFact> Facts { get; } = [];
    }

    /// <summary>
    /// Without a call id the footer is just the brand.
    /// </summary>
    private static string? CallFooter(string? callId) =>
        string.IsNullOrWhiteSpace(callId) ? Brand : $"{Brand} · Call {callId.Trim()}";

    private static string? FriendlyDirection(string? direction)
    {
        // Only null or empty returns null; whitespace passes through unchanged.
        if (string.IsNullOrEmpty(direction))
            return null;

        // Inbound is checked first, so a value containing both words counts as inbound.
        if (direction.Contains("incoming", StringComparison.OrdinalIgnoreCase) ||
            direction.Contains("inbound", StringComparison.OrdinalIgnoreCase))
            return "Inbound";

        if (direction.Contains("outgoing", StringComparison.OrdinalIgnoreCase) ||
            direction.Contains("outbound", StringComparison.OrdinalIgnoreCase))
            return "Outbound";

        return direction;
    }

    private static string? Humanize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Only the first character is raised and underscores become spaces: "no_answer" becomes
        // "No answer".
        var trimmed = value.Trim().Replace('_', ' ');
        return char.ToUpperInvariant(trimmed[0]) + trimmed[1..];
    }

    /// <summary>Maps a CRM link role to a friendly fact label ("contact" → "Contact").</summary>
    private static string RoleLabel(string? role) => role?.Trim().ToLowerInvariant() switch
    {
        "owner"      => "Owner",
        "contact"    => "Contact",
        "lead"       => "Lead",
        "company"    => "Company",
        "deal"       => "Deal",
        "parent"     => "Related to",
        "associated" => "Associated",
        _            => Humanize(role) ?? "Related"
    };

    private static string? FormatTime(DateTimeOffset? value)
    {
        if (value is null)
            return null;

        // Always shown in UTC, with an invariant day, short month name, year, 24-hour time and a
        // "UTC" suffix.
        return value.Value.UtcDateTime.ToString("d MMM yyyy, HH:mm 'UTC'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 1,572,864 bytes gives "1.5 MB" and 2048 gives "2 KB"; KB values are rounded to whole
    /// numbers.
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes switch
        {
            >= 1024 * 1024 => $"{bytes / 1024d / 1024d:0.0} MB",
            >= 1024 => $"{bytes / 1024d:0} KB",
            _ => $"{bytes} B"
        };

    /// <summary>
    /// Returns the first value with non-whitespace text, trimmed; null when every value is blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

    /// <summary>
    /// Blank text becomes null, so BodyLabel checks elsewhere can rely on a null body.
    /// </summary>
    private static string? Truncate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var trimmed = value.Trim();
        return trimmed.Length <= MaxBodyLength ? trimmed : trimmed[..MaxBodyLength] + "…";
    }

    /// <summary>
    /// Rejects relative URLs and any scheme other than http and https.
    /// </summary>
    private static bool IsHttpUrl(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// Every builder adds facts through this method, so blank values never appear and stored values
    /// are trimmed.
    /// </summary>
    private static void Add(ChatMessage message, string label, string? value, bool monospace = false)
    {
        if (!string.IsNullOrWhiteSpace(value))
            message.Facts.Add(new ChatFact(label, value.Trim(), monospace));
    }
}
