namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the WebSocket connection states.
    /// </summary>
    public enum EnConnectionState
    {
        /// <summary>
        /// Initial state or after successful disconnect.
        /// </summary>
        Disconnected = 0,

        /// <summary>
        /// Attempting to establish connection.
        /// </summary>
        Connecting = 1,

        /// <summary>
        /// Connection established, waiting for authentication.
        /// </summary>
        Connected = 2,

        /// <summary>
        /// Attempting to close connection gracefully.
        /// </summary>
        Disconnecting = 3,

        /// <summary>
        /// Connection lost, attempting to re-establish.
        /// </summary>
        Reconnecting = 4,

        /// <summary>
        /// Connection error occurred.
        /// </summary>
        Error = 5,

        /// <summary>
        /// Connected but not authenticated.
        /// </summary>
        Unauthenticated = 6,

        /// <summary>
        /// Connected and authenticated successfully.
        /// </summary>
        Authenticated = 7
    }
}
