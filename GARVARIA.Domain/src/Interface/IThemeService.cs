using System;

namespace GARVARIA.Domain.Interface
{
    /// <summary>
    /// Služba pre správu tém Light/Dark s podporou Auto (Follow system)
    /// </summary>
    public interface IThemeService
    {
        /// <summary>
        /// True pokiaľ je aktuálny režim Dark
        /// </summary>
        bool IsDarkMode { get; }

        /// <summary>
        /// Aktuálne nastavený režim: Light | Dark | Auto
        /// </summary>
        ThemeMode CurrentMode { get; }

        /// <summary>
        /// Nastaví režim a vypočíta efektívny (Auto → podľa systému)
        /// </summary>
        void SetMode(ThemeMode mode);

        /// <summary>
        /// Vráti predvolenú farbu textu pre aktuálny režim
        /// </summary>
        string GetDefaultTextColor();

        /// <summary>
        /// Vráti zelenú farbu pre aktuálny režim
        /// </summary>
        string GetGreenColor();

        /// <summary>
        /// Vráti červenú farbu pre aktuálny režim
        /// </summary>
        string GetRedColor();

        /// <summary>
        /// Event vyvolaný pri zmene témy
        /// </summary>
        event Action ThemeChanged;
    }

    /// <summary>
    /// Declaration order gives Dark the value 0, so a default or uninitialised ThemeMode is Dark;
    /// reordering changes any stored numeric value.
    /// </summary>
    public enum ThemeMode
    {
        Dark,
        Light,
        /// <summary>
        /// Auto is a setting, not an effective look; IsDarkMode reports the result resolved from
        /// the system.
        /// </summary>
        Auto // Follow system setting
    }
}
