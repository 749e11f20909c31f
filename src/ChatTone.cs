namespace CYVITIX.Integration.Adapters;

/// <summary>
/// Severity of a notification. Renderers map this to a colour and, where the
/// platform has no colour bar, to a leading indicator.
/// </summary>
public enum ChatTone
{
    /// <summary>
    /// Neutral is first, so it is the default when Tone is not set.
    /// </summary>
    Neutral,
    Info,
    Success,
    Warning,
    Danger,
}
