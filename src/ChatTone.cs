namespace CYVITIX.Integration.Adapters;

/// <summary>
/// Severity of a notification. Renderers map this to a colour and, where the
/// platform has no colour bar, to a leading indicator.
/// </summary>
/// <remarks>
/// Explicit values fix each tone's number; Neutral is 0, the default value.
/// </remarks>
public enum ChatTone
{
    /// <summary>
    /// Neutral is first, so it is the default when Tone is not set.
    /// </summary>
    Neutral = 0,
    Info = 1,
    Success = 2,
    Warning = 3,
    Danger = 4,
}
