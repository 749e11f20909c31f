namespace CYVITIX.Integration.Adapters;

/// <summary>
/// Explicit values fix each tone's number; Neutral is 0, the default value.
/// </summary>
internal enum ChatTone
{
    Neutral = 0,
    Info = 1,
    Success = 2,
    Warning = 3,
    Danger = 4,
}
