namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the auto broker types.
    /// </summary>
    public enum EnAutoBrokerType
    {
        /// <summary>
        /// Always broker on.
        /// </summary>
        AlwaysOn = 0,

        /// <summary>
        /// Always broker off.
        /// </summary>
        AlwaysOff = 1,

        /// <summary>
        /// On when less than specified turnover.
        /// </summary>
        OnLessThan = 2
    }
}
