namespace CYVITIX.Integration.Adapters;

/// <summary>
/// A label/value pair shown as one fact of a notification.
/// </summary>
/// <param name="Label">Short label (e.g. "Severity").</param>
/// <param name="Value">The value, rendered as-is.</param>
/// <param name="Monospace">True to render the value as a code-style span.</param>
internal sealed record ChatFact(string Label, string Value, bool Monospace = false);

/// <summary>
/// The one value a notification is about — such as a received login code or a
/// sent magic link — rendered prominently by
/// <see cref="SlackMessageRenderer"/> and <see cref="TeamsMessageRenderer"/>.
/// </summary>
/// <param name="Label">Short label (e.g. "Received code", "Sent link").</param>
/// <param name="Value">The primary value, rendered as a code-style span.</param>
/// <param name="Hint">Optional supporting copy (reference/expiry).</param>
internal sealed record ChatHighlight(string Label, string Value, string? Hint = null);

/// <summary>
/// A label/URL pair, rendered as a button in chat and as text in plain text.
/// </summary>
internal sealed record ChatLink(string Text, string Url);
