/*
 * Reports the outcome of an action against a school as a success flag, a message key and format
 * arguments. It carries no English text, so callers render all wording.
 */
namespace ZalsaRen.Library.Services.Platform;

/// <summary>Outcome of an operational action taken against a school. Facts only — no prose.</summary>
public sealed class PlatformActionResult
{
    public bool     Success     { get; init; }
    public string   MessageKey  { get; init; } = string.Empty;
    public object[] MessageArgs { get; init; } = Array.Empty<object>();

    /// <summary>
    /// Both factories store the key and arguments unchanged and differ only in Success.
    /// </summary>
    public static PlatformActionResult Ok(string messageKey, params object[] args) => new()
    {
        Success     = true,
        MessageKey  = messageKey,
        MessageArgs = args
    };

    public static PlatformActionResult Fail(string messageKey, params object[] args) => new()
    {
        Success     = false,
        MessageKey  = messageKey,
        MessageArgs = args
    };
}
