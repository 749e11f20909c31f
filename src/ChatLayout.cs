namespace CYVITIX.Integration.Adapters;

/// <summary>
/// Pairs facts into two-column rows for the chat renderers.
/// </summary>
internal static class ChatLayout
{
    /// <summary>The longest value that still fits a half-width column.</summary>
    public const int MaxColumnValueLength = 28;

    /// <summary>
    /// Groups short facts two to a row; a fact whose value is longer than
    /// <see cref="MaxColumnValueLength"/> gets a row of its own.
    /// </summary>
    public static List<(ChatFact, ChatFact?)> Rows(IEnumerable<ChatFact> facts)
    {
        // Each row is (left, right); right is null when the fact is alone on its row.
        var rows = new List<(ChatFact, ChatFact?)>();
        ChatFact? pending = null;

        foreach (var fact in facts)
        {
            // A long fact first closes the row of a short fact waiting in pending, alone, then
            // takes a row of its own. So with facts A (short), B (long) and C (short), the rows
            // are A, B, C in the order given.
            if (fact.Value.Length > MaxColumnValueLength)
            {
                if (pending is not null)
                {
                    rows.Add((pending, null));
                    pending = null;
                }

                rows.Add((fact, null));
            }
            else if (pending is null)
            {
                pending = fact;
            }
            else
            {
                rows.Add((pending, fact));
                pending = null;
            }
        }

        // An odd short fact left over at the end goes on a row with no partner.
        if (pending is not null)
            rows.Add((pending, null));

        return rows;
    }
}
