/*
 * Holds one signed-in session's device, app, network place, login kind and timing as plain
 * settable properties; the string fields start empty rather than null, and the two times start at
 * DateTime's default until something sets them.
 */
using System;

namespace GARVARIA.Domain.DTOs
{
    /// <summary>
    /// One signed-in session of the client: the device, where it is and when it logged in.
    /// </summary>
    public class DeviceSessionDto
    {
        public string SessionId { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public string OperatingSystem { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string LoginType { get; set; } = string.Empty;
        /// <summary>
        /// No time zone or DateTime kind is enforced here, so LoginTime and LastActiveTime keep
        /// whatever value the filler assigns.
        /// </summary>
        public DateTime LoginTime { get; set; }
        public DateTime LastActiveTime { get; set; }
        /// <summary>
        /// IsCurrentDevice and IsOnline are independent; nothing here ties one to the other.
        /// </summary>
        public bool IsCurrentDevice { get; set; }
        public bool IsOnline { get; set; }
        public string ClientApp { get; set; } = string.Empty;
        public string DeviceIcon { get; set; } = string.Empty;
    }
}
