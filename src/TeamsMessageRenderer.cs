namespace CYVITIX.Integration.Adapters;

/// <summary>
/// Builds an Adaptive Card wrapped in the message envelope Teams Workflows
/// webhooks require. Adaptive Cards carry an actual severity colour (emphasis
/// container), a clean two-column fact layout (ColumnSets) and emoji.
/// </summary>
internal static class TeamsMessageRenderer
{
    public static object Render(ChatMessage m)
    {
        // Adaptive Card text is Markdown, so user-supplied values must be
        // escaped — otherwise a '*' in exception text garbles the card.
        var body = new List<object>
        {
            new
            {
                type = "TextBlock",
                text = Md(m.HeadingText),
                weight = "Bolder",
                size = "Large",
                wrap = true,
            },
        };

        if (!string.IsNullOrWhiteSpace(m.Subtitle))
        {
            body.Add(new
            {
                type = "TextBlock",
                text = Md(m.Subtitle!),
                isSubtle = true,
                spacing = "None",
                wrap = true,
            });
        }

        // The first container carries the tone colour and bleeds to the card edge, which works as
        // the severity bar.
        var items = new List<object> { new { type = "Container", style = ContainerStyle(m.Tone), bleed = true, items = body } };

        // Where the event belongs comes first — a card that reports a login
        // but not against which tenant's sign-in page is half an answer.
        var caption = new List<List<object>>();

        // Tenant and highlight share one ColumnSet, so each takes half the width when both are
        // present.
        if (m.TenantDisplay is { } tenant) caption.Add(LabelledValue(
            label: "🏢 Tenant",
            value: tenant,
            color: "Accent",
            monospace: false));

        // The one value the reader came for — shown before the details it
        // belongs to, larger than anything else in the card, monospaced so a
        // code or a link is easy to read and to copy.
        if (m.Highlight is not null) caption.Add(LabelledValue(
            label: m.Highlight.Label,
            value: m.Highlight.Value,
            color: m.Tone == ChatTone.Danger ? "Attention" : "Accent",
            monospace: true));

        if (caption.Count > 0)
        {
            var captionItems = new List<object> { ColumnSet(caption) };
            // Safe to read Highlight with "!" here: when Hint is non-blank, Highlight is non-null.
            if (!string.IsNullOrWhiteSpace(m.Highlight?.Hint))
                captionItems.Add(new { type = "TextBlock", text = $"💡 {Md(m.Highlight.Hint!)}", size = "Small", isSubtle = true, wrap = true });

            items.Add(new { type = "Container", style = "emphasis", spacing = "Medium", items = captionItems });
        }

        if (m.Facts.Count > 0)
        {
            items.Add(new
            {
                type = "TextBlock",
                text = "Details",
                weight = "Bolder",
                size = "Medium",
                separator = true,
            });

            foreach (var (left, right) in ChatLayout.Rows(m.Facts))
            {
                // Each row gets its own ColumnSet, so the columns line up within a row but not
                // across rows.
                var columns = new List<List<object>> { FactCell(left) };
                if (right is not null) columns.Add(FactCell(right));
                else if (left.Value.Length <= ChatLayout.MaxColumnValueLength)
                    columns.Add(new List<object>()); // keep short values in their half

                items.Add(ColumnSet(columns, "Small"));
            }
        }

        if (!string.IsNullOrWhiteSpace(m.Body))
        {
            if (!string.IsNullOrWhiteSpace(m.BodyLabel))
            {
                items.Add(new
                {
                    type = "TextBlock",
                    text = Md(m.BodyLabel!),
                    weight = "Bolder",
                    size = "Medium",
                    color = m.Tone == ChatTone.Danger ? "Attention" : "Default",
                    separator = true,
                });
            }
            items.Add(new
            {
                type = "TextBlock",
                text = Md(m.Body!),
                wrap = true,
                spacing = "Small",
            });
        }

        if (!string.IsNullOrWhiteSpace(m.Footer))
        {
            items.Add(new
            {
                type = "TextBlock",
                text = Md(m.Footer!),
                size = "Small",
                isSubtle = true,
                spacing = "Medium",
                wrap = true,
            });
        }

        // Unlike Slack, every link becomes an action, with no limit on count. The titles are not
        // escaped because they are plain button text.
        var actions = m.Links.Select(l => new { type = "Action.OpenUrl", title = l.Text, url = l.Url }).ToArray();

        return new
        {
            type = "message",
            summary = m.ToSummaryText(),
            attachments = new[]
            {
                new
                {
                    // This envelope (type message plus an adaptive attachment) is the shape Teams
                    // Workflows webhooks take.
                    contentType = "application/vnd.microsoft.card.adaptive",
                    contentUrl = (string?)null,
                    content = new Dictionary<string, object?>
                    {
                        ["$schema"] = "http://adaptivecards.io/schemas/adaptive-card.json",
                        ["type"] = "AdaptiveCard",
                        ["version"] = "1.4",
                        ["body"] = items,
                        ["actions"] = actions,
                        ["msteams"] = new { width = "Full" },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Two stacked TextBlocks — the small field label over its value — sharing
    /// a column, so a value that does not fit one rendering line cannot stretch
    /// anything else in the card.
    /// </summary>
    private static List<object> LabelledValue(string label, string value, string color, bool monospace) => new()
    {
        new { type = "TextBlock", text = Md(label), size = "Small", weight = "Bolder", isSubtle = true, wrap = true },
        monospace
            ? new { type = "TextBlock", text = Md(value), fontType = "Monospace", size = "Large", weight = "Bolder", color, spacing = "None", wrap = true }
            : new { type = "TextBlock", text = Md(value), fontType = "Default", size = "Large", weight = "Bolder", color = color, spacing = "None", wrap = true },
    };

    /// <summary>
    /// One label/value cell, sharing its row with a partner. The value is a
    /// text block rather than an Adaptive Card <c>Fact</c>, because Fact exists
    /// only inside a FactSet and is not a valid building block inside a
    /// <c>ColumnSet</c> column.
    /// </summary>
    private static List<object> FactCell(ChatFact f) => new()
    {
        new { type = "TextBlock", text = Md(f.Label), size = "Small", isSubtle = true, wrap = true },
        new { type = "TextBlock", text = Md(f.Value), fontType = f.Monospace ? "Monospace" : "Default", spacing = "None", wrap = true },
    };

    /// <summary>
    /// Facts are rendered in stretch columns rather than Adaptive <c>Fact</c>
    /// rows: a FactSet's value column is confined to roughly its own width, so
    /// even short values get wrapped.
    /// </summary>
    private static object ColumnSet(IEnumerable<List<object>> columns, string spacing = "Default")
    {
        // Every column stretches, so two columns split the row evenly and one column fills it.
        var cols = columns.Select(items => new { type = "Column", width = "stretch", items }).ToArray();
        return new { type = "ColumnSet", spacing, columns = cols };
    }

    /// <summary>
    /// The default is "emphasis", the same style as the caption container, so a Neutral card has a
    /// grey header rather than none.
    /// </summary>
    private static string ContainerStyle(ChatTone tone) => tone switch
    {
        ChatTone.Success => "good",
        ChatTone.Danger => "attention",
        ChatTone.Warning => "warning",
        ChatTone.Info => "accent",
        _ => "emphasis",
    };

    /// <summary>
    /// Escapes the characters Adaptive Card Markdown treats specially.
    /// </summary>
    internal static string Md(string value)
    {
        // The +8 gives some room for backslashes, since a value with many special characters can
        // grow up to twice its length.
        var sb = new System.Text.StringBuilder(value.Length + 8);
        foreach (var ch in value)
        {
            // The backslash itself is escaped too, so a literal "\" in the input cannot escape the
            // character after it.
            if (ch is '*' or '_' or '`' or '~' or '[' or ']' or '\\')
                sb.Append('\\');
            sb.Append(ch);
        }
        return sb.ToString();
    }
}
