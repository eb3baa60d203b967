using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Defrag.Tray.WinApp;

internal static class Internals
{
    /// <summary>
    /// The tray's log; null while logging is off.
    /// </summary>
    internal static Log? Log { get; set; }
}
