/*
 * Defines eight named session states as a plain enum with implicit values.
 */
namespace BriveTra.Client.Session;

public enum SessionState
{
    /// <summary>
    /// As the zero-valued member, Disconnected is what default(SessionState) yields.
    /// </summary>
    Disconnected,
    Connecting,
    Connected,
    Authenticating,
    Authenticated,
    Reconnecting,
    Disconnecting,
    Failed,
}
