namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the symbol prices data periods.
    /// </summary>
    public enum EnPeriod
    {
        /// <summary>
        /// 1 minute.
        /// </summary>
        OneMinute = 1,

        /// <summary>
        /// 5 minutes.
        /// </summary>
        FiveMinutes = 2,

        /// <summary>
        /// 15 minutes.
        /// </summary>
        FifteenMinutes = 3,

        /// <summary>
        /// 30 minutes.
        /// </summary>
        ThirtyMinutes = 4,

        /// <summary>
        /// 1 hour.
        /// </summary>
        OneHour = 5,

        /// <summary>
        /// 4 hours.
        /// </summary>
        FourHours = 6,

        /// <summary>
        /// 1 day.
        /// </summary>
        Daily = 7,

        /// <summary>
        /// 1 week.
        /// </summary>
        Weekly = 8,

        /// <summary>
        /// 1 month.
        /// </summary>
        Monthly = 9
    }
}
