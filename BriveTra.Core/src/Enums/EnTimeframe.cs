namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the timeframe for formatting bars.
    /// </summary>
    public enum EnTimeframe
    {
        /// <summary>
        /// 1 minute.
        /// </summary>
        M1 = 1,

        /// <summary>
        /// 2 minutes.
        /// </summary>
        M2 = 2,

        /// <summary>
        /// 3 minutes.
        /// </summary>
        M3 = 3,

        /// <summary>
        /// 4 minutes.
        /// </summary>
        M4 = 4,

        /// <summary>
        /// 5 minutes.
        /// </summary>
        M5 = 5,

        /// <summary>
        /// 6 minutes.
        /// </summary>
        M6 = 6,

        /// <summary>
        /// 10 minutes.
        /// </summary>
        M10 = 7,

        /// <summary>
        /// 12 minutes.
        /// </summary>
        M12 = 8,

        /// <summary>
        /// 15 minutes.
        /// </summary>
        M15 = 9,

        /// <summary>
        /// 20 minutes.
        /// </summary>
        M20 = 10,

        /// <summary>
        /// 30 minutes.
        /// </summary>
        M30 = 11,

        /// <summary>
        /// 1 hour.
        /// </summary>
        H1 = 12,

        /// <summary>
        /// 2 hours.
        /// </summary>
        H2 = 13,

        /// <summary>
        /// 3 hours.
        /// </summary>
        H3 = 14,

        /// <summary>
        /// 4 hours.
        /// </summary>
        H4 = 15,

        /// <summary>
        /// 6 hours.
        /// </summary>
        H6 = 16,

        /// <summary>
        /// 8 hours.
        /// </summary>
        H8 = 17,

        /// <summary>
        /// 12 hours.
        /// </summary>
        H12 = 18,

        /// <summary>
        /// 15 hours.
        /// </summary>
        H15 = 19,

        /// <summary>
        /// 20 hours.
        /// </summary>
        H20 = 20,

        /// <summary>
        /// 1 day.
        /// </summary>
        D1 = 21,

        /// <summary>
        /// 1 week.
        /// </summary>
        W1 = 22,

        /// <summary>
        /// 1 month.
        /// </summary>
        MN = 23
    }
}
