using System;
using System.Net.Http;
using System.Threading;

namespace BriveTra.Infrastructure.Network;

/// <summary>
/// Process-wide network kill switch. When engaged, every guarded outbound send throws
/// synchronously and the cancellation source behind <see cref="EngagedToken"/> is
/// cancelled, so in-flight requests linked to it are aborted.
///
/// Engaging is *idempotent*. Disengaging replaces the cancellation source so a fresh
/// reconnect can use the same handles without observing the burned token.
/// </summary>
public static class NetworkKillSwitch
{
    /// <summary>
    /// Kept as an int because Interlocked has no bool overload.
    /// </summary>
    private static int _engaged;              // 0 = open, 1 = engaged
    private static CancellationTokenSource _engagedCts = new();

    /// <summary>True iff the switch is currently engaged — every send must check this.</summary>
    public static bool IsEngaged => Volatile.Read(ref _engaged) == 1;

    /// <summary>Raised when the switch is engaged.</summary>
    public static event Action? OnEngaged;

    /// <summary>Raised when the switch is disengaged.</summary>
    public static event Action? OnDisengaged;

    /// <summary>Cancellation token that flips the moment the switch is engaged.</summary>
    public static CancellationToken EngagedToken => _engagedCts.Token;

    /// <summary>Engage the switch and instantly cancel every currently-linked token.</summary>
    public static void Engage()
    {
        // Only the caller that moves 0 to 1 cancels and raises the event, so concurrent Engage
        // calls fire OnEngaged once.
        if (Interlocked.CompareExchange(ref _engaged, 1, 0) != 0) return;  // already engaged
        try { _engagedCts.Cancel(); } catch { /* cancel must not throw */ }
        try { OnEngaged?.Invoke(); } catch { /* listeners must not abort */ }
    }

    /// <summary>Disengage. Issues a fresh cancellation token for the *next* session.</summary>
    public static void Disengage()
    {
        // The flag opens before the new source exists, so a send in this gap can link to the old,
        // already cancelled token and be aborted.
        if (Interlocked.CompareExchange(ref _engaged, 0, 1) != 1) return;  // already open

        // The old source is already cancelled and cannot be reset, so a fresh one is swapped in
        // before the old one is disposed.
        var oldCts = Interlocked.Exchange(ref _engagedCts, new CancellationTokenSource());
        try { oldCts?.Dispose(); } catch { /* dispose must not throw */ }
        try { OnDisengaged?.Invoke(); } catch { /* listeners must not abort */ }
    }

    /// <summary>Throws if engaged. Use at the top of every network entry point.</summary>
    public static void ThrowIfEngaged()
    {
        if (IsEngaged)
        {
            throw new HttpRequestException(
                "Network kill switch is engaged — the user disabled platform networking.");
        }
    }

    /// <summary>
    /// Building block for callers that take their own <see cref="CancellationToken"/>.
    /// Returns a token that flips when *either* the user cancellation OR the kill switch fires.
    /// The returned source must be disposed by the caller.
    /// </summary>
    public static CancellationTokenSource LinkWithEngagedToken(CancellationToken userToken)
    {
        // This reads EngagedToken at call time, so a link made before a Disengage keeps the old,
        // cancelled token.
        return CancellationTokenSource.CreateLinkedTokenSource(userToken, EngagedToken);
    }
}
