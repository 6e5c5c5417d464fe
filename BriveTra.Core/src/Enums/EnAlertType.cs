namespace BriveTra.Core.Enums
{
    /// <summary>
    /// Defines the alert types.
    /// </summary>
    public enum EnAlertType
    {
        /// <summary>
        /// A sound alert.
        /// </summary>
        SoundAlertType = 1,

        /// <summary>
        /// An SMS alert.
        /// </summary>
        SMSAlertType = 2
    }
}
