using System;
using BriveTra.Core.Interfaces.Services;

namespace BriveTra.Trading.Time
{
    /// <summary>
    /// Sistem vaxtı provayderi.
    /// UTC vaxtını DateTime.UtcNow-dan oxuyur və DST çevrilmələrindən
    /// təsirlənmir.
    /// </summary>
    public sealed class SystemTimeProvider : ITimeProvider
    {
        /// <inheritdoc/>
        public DateTime UtcNow => DateTime.UtcNow;
    }
}
