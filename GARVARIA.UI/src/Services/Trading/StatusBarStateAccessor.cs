using System.Threading;

namespace GARVARIA.UI.Services.Trading;

/// <summary>
/// Static accessor for status bar state.
/// Provides access to disconnected status from the main window status bar.
/// </summary>
/// <remarks>
/// UID: wpf-terminal-app-003-00189
/// </remarks>
public static class StatusBarStateAccessor
{
    /// <summary>
    /// Stored as 0 or 1 so reads and writes go through Volatile.
    /// </summary>
    private static int _isDisconnected;

    /// <summary>
    /// Gets or sets whether the status bar is in disconnected state.
    /// </summary>
    /// <remarks>
    /// UID: wpf-terminal-app-003-00190
    /// </remarks>
    public static bool IsDisconnected
    {
        // Volatile access lets any thread see the latest written value without a lock. There is no
        // compare-and-set, so read-then-write sequences from two threads can interleave.
        get => Volatile.Read(ref _isDisconnected) == 1;
        set => Volatile.Write(ref _isDisconnected, value ? 1 : 0);
    }
}
