namespace BriveTra.Core.Interfaces.Calculations
{
    /// <summary>
    /// Interface for time conversion service between local and server time.
    /// </summary>
    public interface ITimeConverter
    {
        /// <summary>
        /// Both conversions use the offset stored with SetServerTimeOffset.
        /// </summary>
        System.DateTime LocalToServer(System.DateTime localTime);

        System.DateTime ServerToLocal(System.DateTime serverTime);

        System.Threading.Tasks.Task<System.DateTime> GetServerTimeAsync(
            System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// This offset is what LocalToServer and ServerToLocal apply.
        /// </summary>
        void SetServerTimeOffset(System.TimeSpan offset);

        System.TimeSpan GetServerTimeOffset();
    }
}
