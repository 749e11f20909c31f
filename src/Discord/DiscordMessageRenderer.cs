// Maps a ChatMessage onto Discord's embed model. @mention auto-linking is
// suppressed: rendered text comes from untrusted prompt/response/fallback fields
// and must never trigger notifications.
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace CYVITIX.Integration.Adapters.Discord;

/// <summary>
/// Renders a chat message as a Discord webhook body with a single embed.
/// </summary>
internal static class DiscordMessageRenderer
{
    private const int MaxFields = 25;
    private const string Blank = "\u200b"; // zero-width space — satisfies the required field value

    public static object Render(ChatMessage m)
    {
        var description = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(m.Subtitle))
            description.Append(Escape(m.Subtitle!));
        if (!string.IsNullOrWhiteSpace(m.Highlight?.Hint))
            AppendBlock(description, "💡 " + Escape(m.Highlight!.Hint!));
        if (!string.IsNullOrWhiteSpace(m.Body))
        {
            // Each body line is escaped first, then prefixed with "> " so every line stays inside
            // the quote; a value "a\nb" renders as "> a\n> b".
            var quoted = "> " + Escape(m.Body!).Replace("\n", "\n> ", StringComparison.Ordinal);
            AppendBlock(description, string.IsNullOrWhiteSpace(m.BodyLabel)
                ? quoted
                : "**" + Escape(m.BodyLabel!) + "**\n" + quoted);
        }

        // Inline facts are laid out in rows, each closed by a zero-width spacer
        // field. A long single value gets a full-width line of its own.
        var rows = new List<Field>();
        var hero = new List<Field>();
        // Tenant and highlight share the first row; when both are absent AddRow adds nothing, not
        // even a spacer.
        if (m.TenantDisplay is { } display)
            hero.Add(new Field("🏢 Tenant", "**" + Escape(display) + "**", true));
        if (m.Highlight is not null)
            hero.Add(new Field(Limit(m.Highlight.Label, 256), "**`" + Code(m.Highlight.Value) + "`**", true));
        AddRow(rows, hero);
        foreach (var (left, right) in ChatLayout.Rows(m.Facts))
        {
            // A lone fact over 28 characters takes a full-width field and gets no spacer; shorter
            // lone facts still close their row with one.
            if (right is null && left.Value.Length > ChatLayout.MaxColumnValueLength)
            {
                rows.Add(FactField(left) with { Inline = false });
                continue;
            }

            AddRow(rows, right is null ? [FactField(left)] : [FactField(left), FactField(right)]);
        }

        const int reservedForLinks = 1; // one field is reserved for the Links field when there are several links
        // With 25 fields and several links, facts keep at most 24 so the Links field always fits.
        // Trimming is by field count, so a row can lose its spacer or its right half.
        var factBudget = MaxFields - (m.Links.Count > 1 ? reservedForLinks : 0);
        if (rows.Count > factBudget)
            rows.RemoveRange(factBudget, rows.Count - factBudget);
        if (m.Links.Count > 1)
        {
            rows.Add(new Field(
                "Links",
                Limit(string.Join("\n", m.Links.Select(l => $"[{Escape(l.Text)}]({l.Url})")), 1024),
                false));
        }

        var embed = new Dictionary<string, object?>
        {
            ["title"] = Limit(m.HeadingText, 256),
            ["color"] = (int)Color(m.Tone),
            ["fields"] = rows.Select(f => new { name = f.Name, value = f.Value, inline = f.Inline }).ToList(),
            ["timestamp"] = DateTimeOffset.UtcNow.ToString("o")
        };
        if (description.Length > 0) embed["description"] = Limit(description.ToString(), 4000);
        // The first link becomes the title link; a single link never produces a Links field.
        if (m.Links.Count > 0) embed["url"] = m.Links[0].Url;
        if (!string.IsNullOrWhiteSpace(m.Footer))
            embed["footer"] = new { text = Limit(m.Footer!, 2048) };

        return new
        {
            username = "MibeRex",
            embeds = new[] { embed },
            // Defense in depth for untrusted prompt/fallback text.
            allowed_mentions = new { parse = Array.Empty<string>() }
        };
    }

    private static Field FactField(ChatFact f) => new(
        Limit(f.Label, 256),
        Limit(f.Monospace ? "`" + Code(f.Value) + "`" : Escape(f.Value), 1024),
        Inline: true);

    private static void AddRow(List<Field> fields, IReadOnlyList<Field> row)
    {
        if (row.Count == 0) return;
        fields.AddRange(row);
        // The zero-width spacer closes the row so the next row starts on a new line.
        fields.Add(new Field(Blank, Blank, true));
    }

    private static void AppendBlock(StringBuilder sb, string block)
    {
        // Blocks are separated by one blank line; the first block gets no leading separator.
        if (sb.Length > 0) sb.Append("\n\n");
        sb.Append(block);
    }

    private static int Color(ChatTone tone) => tone switch
    {
        ChatTone.Success => 0x2EB67D,
        ChatTone.Danger => 0xE01E5A,
        ChatTone.Warning => 0xECB22E,
        ChatTone.Info => 0x1D9BD1,
        _ => 0x99AAB5
    };

    /// <summary>
    /// Escape Discord markdown. Mention parsing is suppressed separately through
    /// allowed_mentions.
    /// </summary>
    private static string Escape(string value)
    {
        var sb = new StringBuilder(value.Length + 8);
        foreach (var c in value)
        {
            // Only these markdown characters are backslash-escaped; other characters pass through
            // unchanged.
            if (c is '*' or '_' or '`' or '~' or '\\' or '|') sb.Append('\\');
            sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Backticks become apostrophes so a value cannot close the surrounding code span early.
    /// </summary>
    private static string Code(string value) => value.Replace("`", "'", StringComparison.Ordinal);

    private static string Limit(string value, int max) =>
        value.Length <= max ? value : value[..(max - 1)] + "…";

    private sealed record Field(string Name, string Value, bool Inline);
}
