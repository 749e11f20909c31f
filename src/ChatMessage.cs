using System.Text;

namespace CYVITIX.Integration.Adapters;

/// <summary>
/// A channel-neutral description of a notification. Renderers turn this into
/// each chat product's native format, so the core produces one message model
/// regardless of whether it ends up in Slack, Teams or plain text.
/// </summary>
internal sealed class ChatMessage
{
    /// <summary>
    /// Required because every rendering starts from it: the heading, the Slack header block and the
    /// one-line summary.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>
    /// An emoji shown in front of the title in every channel. Leave it null to
    /// show the title alone.
    /// </summary>
    public string? Emoji { get; init; }

    /// <summary>The severity shown next to the message (Neutral unless set).</summary>
    public ChatTone Tone { get; init; }

    public string? Subtitle { get; init; }

    /// <summary>
    /// The tenant the event involves (display name or code). Rendered as its
    /// own field by the Slack and Teams renderers.
    /// </summary>
    public string? Tenant { get; init; }

    /// <summary>
    /// The tenant trimmed and upper-cased. <c>null</c> when the message is not
    /// tied to one tenant.
    /// </summary>
    public string? TenantDisplay =>
        string.IsNullOrWhiteSpace(Tenant) ? null : Tenant.Trim().ToUpperInvariant();

    /// <summary>
    /// The subtitle with the tenant folded in — used where there is no room for
    /// a dedicated tenant field, such as plain text.
    /// </summary>
    public string? FullSubtitle
    {
        get
        {
            // A whitespace-only tenant yields no tenant part, so the subtitle is returned
            // unchanged, even if it is null.
            var tenant = TenantDisplay is null ? null : $"Tenant: {TenantDisplay}";
            if (tenant is null) return Subtitle;

            // Example: tenant " acme " and subtitle "Login" give "Tenant: ACME · Login"; with no
            // subtitle the result is "Tenant: ACME".
            return string.IsNullOrWhiteSpace(Subtitle) ? tenant : $"{tenant} · {Subtitle}";
        }
    }

    /// <summary>
    /// The one value the reader should take in at a glance — typically the OTP,
    /// the login code or the magic link itself. Shown large and monospaced.
    /// </summary>
    public ChatHighlight? Highlight { get; init; }

    /// <summary>
    /// Order matters: the renderers keep it when pairing facts into rows.
    /// </summary>
    public List<ChatFact> Facts { get; } = [];

    /// <summary>
    /// Longer free-form content such as an error message or exception. Kept
    /// apart from <see cref="Facts"/> because it is not a short label/value
    /// pair and deserves its own, readable section.
    /// </summary>
    public string? BodyLabel { get; init; }
    public string? Body { get; init; }

    public List<ChatLink> Links { get; } = [];

    public string? Footer { get; init; }

    /// <summary>The title with its emoji, if there is one.</summary>
    public string HeadingText => string.IsNullOrWhiteSpace(Emoji) ? Title : $"{Emoji} {Title}";

    /// <summary>
    /// A complete, human-readable rendering for plain-text channels.
    /// </summary>
    public string ToPlainText()
    {
        // The heading always comes first, so the text is never empty while Title is not.
        var sb = new StringBuilder(HeadingText);

        if (!string.IsNullOrWhiteSpace(FullSubtitle))
            sb.Append('\n').Append(FullSubtitle);

        if (Highlight is not null)
            sb.Append('\n').Append(Highlight.Label).Append(": ").Append(Highlight.Value);

        foreach (var fact in Facts)
            sb.Append('\n').Append(fact.Label).Append(": ").Append(fact.Value);

        if (!string.IsNullOrWhiteSpace(Body))
        {
            // A blank line sets the body apart from the single-line facts above it.
            sb.Append("\n\n");
            if (!string.IsNullOrWhiteSpace(BodyLabel)) sb.Append(BodyLabel).Append(": ");
            sb.Append(Body);
        }

        foreach (var link in Links)
            sb.Append('\n').Append(link.Text).Append(": ").Append(link.Url);

        // Only the footer gets a dash prefix, which marks it as trailing text rather than a fact.
        if (!string.IsNullOrWhiteSpace(Footer))
            sb.Append("\n— ").Append(Footer);

        return sb.ToString();
    }

    /// <summary>
    /// One line: the heading, followed by the subtitle with the tenant folded
    /// in, if there is one.
    /// </summary>
    public string ToSummaryText()
    {
        // Used as the Slack "text" field and the Teams "summary", which only have room for one
        // line.
        return string.IsNullOrWhiteSpace(FullSubtitle) ? HeadingText : $"{HeadingText}: {FullSubtitle}";
    }
}
