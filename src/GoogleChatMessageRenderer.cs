/*
 * Builds the Google Chat Cards v2 JSON for a ChatMessage as anonymous objects that the poster
 * serializes. Render collects widgets in a fixed order: highlight, facts, body, link buttons,
 * footer. They go into one section under a header of HeadingText and a tenant/subtitle line, with
 * the title as a fallback when all of them are empty. Caller text passes through Html before any
 * tags built here are wrapped around it. FactWidgets groups the rows from ChatLayout.Rows into
 * two-column or full-width paragraphs.
 */
namespace CYVITIX.Integration.Adapters;

/// <summary>
/// Google Chat surfaces Cards v2, not Slack-style Block Kit.
/// </summary>
internal static class GoogleChatMessageRenderer
{
    /// <summary>
    /// Grey used for hints, monospace fact values and the footer.
    /// </summary>
    private const string MutedColor = "#5f6368";

    public static object Render(ChatMessage m)
    {
        var widgets = new List<object>();

        if (m.Highlight is not null)
        {
            // Label and value share one paragraph, with the value bold in the tone's accent
            // colour; the muted hint line is added only when the hint is non-blank.
            widgets.Add(Paragraph(
                $"{Label(m.Highlight.Label)} <b><font color=\"{AccentColor(m.Tone)}\">{Html(m.Highlight.Value)}</font></b>" +
                (string.IsNullOrWhiteSpace(m.Highlight.Hint) ? string.Empty : $"<br><font color=\"{MutedColor}\">💡 {Html(m.Highlight.Hint)}</font>")));
        }

        widgets.AddRange(FactWidgets(m.Facts));

        if (!string.IsNullOrWhiteSpace(m.Body))
        {
            // Escaping runs before the newline swap; in the other order the inserted <br> would be
            // escaped and shown as literal text.
            var body = Html(m.Body).Replace("\n", "<br>", StringComparison.Ordinal);
            if (m.Tone == ChatTone.Danger)
            {
                body = "<font color=\"#d93025\">" + body + "</font>";
            }

            widgets.Add(Paragraph(string.IsNullOrWhiteSpace(m.BodyLabel)
                ? body
                : Label(m.BodyLabel) + " " + body));
        }

        // Each link becomes one button that opens its Url; the button list is added only when
        // there is at least one link.
        if (m.Links.Count > 0)
        {
            widgets.Add(new { buttonList = new
            {
                buttons = m.Links.Select(l => new { text = l.Text, onClick = new { openLink = new { url = l.Url } } }).ToArray()
            } });
        }

        if (!string.IsNullOrWhiteSpace(m.Footer))
        {
            widgets.Add(Paragraph($"<font color=\"{MutedColor}\">{Html(m.Footer)}</font>"));
        }

        // Keeps the section from being empty when a message has no highlight, facts, body, links
        // or footer, by showing the escaped title instead.
        if (widgets.Count == 0)
        {
            widgets.Add(Paragraph(Html(m.Title)));
        }

        // The top-level text carries m.ToSummaryText() alongside the card.
        return new
        {
            text = m.ToSummaryText(),
            cardsV2 = new[]
            {
                new
                {
                    cardId = "miberex-event",
                    card = new
                    {
                        header = new { title = m.HeadingText, subtitle = HeaderSubtitle(m) },
                        sections = new[] { new { widgets } }
                    }
                }
            }
        };
    }

    private static string? HeaderSubtitle(ChatMessage m)
    {
        var parts = new List<string>();
        if (m.TenantDisplay is { } tenant)
        {
            parts.Add("Tenant: " + tenant);
        }

        if (!string.IsNullOrWhiteSpace(m.Subtitle))
        {
            parts.Add(m.Subtitle.Trim());
        }

        // Returns null when there is no tenant and a blank subtitle, and the serializer's
        // WhenWritingNull option then drops it from the header. For example, tenant X with
        // subtitle " Inbound " gives "Tenant: X · Inbound".
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>
    /// Pairs short label/value rows into two-column rows on the wide card and
    /// keeps long rows full width.
    /// </summary>
    private static List<object> FactWidgets(IReadOnlyList<ChatFact> facts)
    {
        var widgets = new List<object>();
        var left = new List<string>();
        var right = new List<string>();

        // Emits the pending column rows as one widget and clears both lists; does nothing when no
        // rows are pending.
        void FlushColumns()
        {
            if (left.Count == 0)
            {
                return;
            }

            widgets.Add(right.Count == 0
                ? Paragraph(string.Join("<br>", left))
                : Columns(Paragraph(string.Join("<br>", left)), Paragraph(string.Join("<br>", right))));

            left.Clear();
            right.Clear();
        }

        foreach (var (first, second) in ChatLayout.Rows(facts))
        {
            // A lone fact joins the open left column only when column rows are already pending and
            // its value is at most MaxColumnValueLength. For example, rows (A,B) then a short C
            // give left A,C and right B in one columns widget. A long C instead closes that group
            // and gets its own full-width paragraph.
            if (second is null && left.Count > 0 && first.Value.Length <= ChatLayout.MaxColumnValueLength)
            {
                left.Add(FactLine(first));
            }
            else if (second is null)
            {
                FlushColumns();
                widgets.Add(Paragraph(FactLine(first)));
            }
            else
            {
                left.Add(FactLine(first));
                right.Add(FactLine(second));
            }
        }

        FlushColumns();
        return widgets;
    }

    /// <summary>
    /// Monospace values are shown in the muted grey, not in a fixed-width font.
    /// </summary>
    private static string FactLine(ChatFact f) =>
        Label(f.Label) + " " + (f.Monospace ? $"<font color=\"{MutedColor}\">{Html(f.Value)}</font>" : Html(f.Value));

    /// <summary>
    /// Trailing colons are trimmed before one is added, so "Status", "Status:" and "Status::" all
    /// render as a bold "Status:".
    /// </summary>
    private static string Label(string label) => "<b>" + Html(label.TrimEnd(':')) + ":</b>";

    private static object Paragraph(string html) => new { textParagraph = new { text = html } };

    /// <summary>
    /// Both columns fill the available space, start- and top-aligned, and each holds one paragraph.
    /// </summary>
    private static object Columns(object left, object right) => new
    {
        columns = new
        {
            columnItems = new[] { left, right }
                .Select(w => new { horizontalSizeStyle = "FILL_AVAILABLE_SPACE", horizontalAlignment = "START", verticalAlignment = "TOP", widgets = new object[] { w } })
                .ToArray()
        }
    };

    /// <summary>
    /// Any tone other than Success, Danger and Warning gets the last colour.
    /// </summary>
    private static string AccentColor(ChatTone tone) => tone switch
    {
        ChatTone.Success => "#188038",
        ChatTone.Danger => "#d93025",
        ChatTone.Warning => "#e37400",
        _ => "#1a73e8",
    };

    /// <summary>
    /// Google Chat renders a small HTML subset; escape first so caller text cannot
    /// open tags, then only add tags we produced.
    /// </summary>
    private static string Html(string value) => value
        .Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal)
        .Replace("\"", "&quot;", StringComparison.Ordinal);
}
