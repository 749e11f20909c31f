namespace CYVITIX.Integration.Adapters;

/// <summary>
/// Builds a Slack incoming-webhook payload from a <see cref="ChatMessage"/>.
///
/// Slack has no card with a severity bar, so the tone is not rendered; the
/// emoji ahead of the title (👤 ✉️ 📬 …) brings each event type out at a
/// glance. Block Kit renders the facts as a two-column grid.
/// </summary>
internal static class SlackMessageRenderer
{
    // Block Kit allows at most 10 fields per section.
    private const int MaxFieldsPerSection = 10;

    public static object Render(ChatMessage m)
    {
        var blocks = new List<object>
        {
            new
            {
                type = "header",
                text = new { type = "plain_text", text = Limit(m.HeadingText, 150), emoji = true },
            },
        };

        if (!string.IsNullOrWhiteSpace(m.Subtitle))
        {
            // Only Subtitle goes here, not FullSubtitle, because the tenant gets its own field in
            // the caption section below.
            blocks.Add(Context(Escape(m.Subtitle)));
        }

        // Where the event belongs comes first and on its own row, so the reader
        // knows whose admin portal is involved before anything else. Each entry
        // is rendered as two lines, label over value.
        var caption = new List<string>();
        if (m.TenantDisplay is { } tenant)
            caption.Add($"*🏢 Tenant*\n*{Escape(tenant)}*");
        if (m.Highlight is not null)
            caption.Add($"*{Escape(m.Highlight.Label)}*\n`{Code(m.Highlight.Value)}`");

        if (caption.Count > 0)
        {
            blocks.Add(new
            {
                type = "section",
                fields = caption.Select(t => new { type = "mrkdwn", text = Limit(t, 2000) }).ToArray(),
            });
        }
        // Goes right after the caption, so the hint sits under the value it explains.
        if (!string.IsNullOrWhiteSpace(m.Highlight?.Hint))
            blocks.Add(Context($"💡 {Escape(m.Highlight!.Hint!)}"));

        if (m.Facts.Count > 0)
        {
            blocks.Add(new { type = "divider" });

            var fields = new List<ChatFact>();

            foreach (var (left, right) in ChatLayout.Rows(m.Facts))
            {
                // A short fact left alone at the end also has right == null. The length check
                // keeps that fact in the grid instead of a full-width section.
                if (right is null && left.Value.Length > ChatLayout.MaxColumnValueLength)
                {
                    // Too long to share a Field without stretching its column and
                    // squeezing everything else — give it its own row.
                    FlushFacts(blocks, fields);
                    blocks.Add(Section(FactText(left)));
                    continue;
                }

                fields.Add(left);
                if (right is not null) fields.Add(right);
                // Rows add at most two fields, so the count can reach 10 but never goes past it
                // before the flush.
                if (fields.Count >= MaxFieldsPerSection) FlushFacts(blocks, fields);
            }
            // Flushes any leftover fields. It does nothing when the list is empty.
            FlushFacts(blocks, fields);
        }

        if (!string.IsNullOrWhiteSpace(m.Body))
        {
            // Quote the body so multi-line stack traces stay readable.
            var quoted = ">" + Escape(m.Body!).Replace("\n", "\n>", StringComparison.Ordinal);
            // Escape runs before the ">" prefixes are added, so the quote markers stay real markup
            // while any ">" in the body text is escaped.
            var label = string.IsNullOrWhiteSpace(m.BodyLabel) ? string.Empty : $"*{Escape(m.BodyLabel!)}*\n";
            // The label is added before truncation, so a long body loses its tail, never its
            // label.
            blocks.Add(Section(Limit(label + quoted, 3000)));
        }

        if (m.Links.Count > 0)
        {
            blocks.Add(new
            {
                type = "actions",
                elements = m.Links.Take(5).Select((l, i) => i == 0
                    ? new
                    {
                        type = "button",
                        text = new { type = "plain_text", text = Limit(l.Text, 75), emoji = true },
                        url = l.Url,
                        style = "primary",
                    }
                    : (object)new
                    {
                        type = "button",
                        text = new { type = "plain_text", text = Limit(l.Text, 75), emoji = true },
                        url = l.Url,
                    }).ToArray(),
            });
        }

        if (!string.IsNullOrWhiteSpace(m.Footer))
            blocks.Add(Context(Escape(m.Footer!)));

        // Slack uses the top-level text as a fallback, for example in notifications where blocks
        // are not shown.
        return new { text = m.ToSummaryText(), blocks };
    }

    /// <summary>
    /// Formats one fact for a Slack Field: the bold label over its value. A
    /// value that is too long for a Field gets a section of its own instead —
    /// see the call site.
    /// </summary>
    private static string FactText(ChatFact f)
    {
        return Limit($"*{Escape(f.Label)}*\n" + (f.Monospace ? $"`{Code(f.Value)}`" : Escape(f.Value)), 2000);
    }

    private static void FlushFacts(List<object> blocks, List<ChatFact> facts)
    {
        if (facts.Count == 0) return;
        blocks.Add(new
        {
            type = "section",
            fields = facts.Select(f => new { type = "mrkdwn", text = FactText(f) }).ToArray(),
        });
        // Clears the list so the caller's list can be reused for the next section.
        facts.Clear();
    }

    private static object Section(string mrkdwn) => new
    {
        type = "section",
        text = new { type = "mrkdwn", text = Limit(mrkdwn, 3000) },
    };

    private static object Context(string mrkdwn) => new
    {
        type = "context",
        elements = new[] { new { type = "mrkdwn", text = Limit(mrkdwn, 3000) } },
    };

    /// <summary>
    /// Slack mrkdwn treats &lt; &gt; and &amp; specially and otherwise renders
    /// values unchanged, so payload content (URLs, exception text, identifiers)
    /// must be escaped.
    /// </summary>
    internal static string Escape(string value)
        => value.Replace("&", "&amp;", StringComparison.Ordinal)
                .Replace("<", "&lt;", StringComparison.Ordinal)
                .Replace(">", "&gt;", StringComparison.Ordinal);

    /// <summary>
    /// A value rendered as an inline or block code span. Escaped the same as
    /// any other mrkdwn content, plus backticks swapped out — otherwise a
    /// value containing one would close the span early and break the block.
    /// </summary>
    private static string Code(string value)
        => Escape(value).Replace("`", "'", StringComparison.Ordinal);

    /// <summary>
    /// Keeps the result exactly max characters long. Example: a 200-character heading with max 150
    /// becomes 149 characters plus "…". Counts are in UTF-16 code units, so the cut can split a
    /// surrogate pair.
    /// </summary>
    private static string Limit(string value, int max)
        => value.Length <= max ? value : value[..(max - 1)] + "…";
}
