using System;
using System.Globalization;

namespace GARVARIA.UI.Services;

/// <summary>
/// The time format of the trade panel's rows; the panel menu's "Show Milliseconds" switches it.
/// </summary>
public static class TimeFormatService
{
    public static event Action? FormatChanged;

    private static bool _showMilliseconds;

    public static bool ShowMilliseconds
    {
        get => _showMilliseconds;
        set
        {
            if (_showMilliseconds == value) return;
            _showMilliseconds = value;
            FormatChanged?.Invoke();
        }
    }

    public static string CurrentFormat => ShowMilliseconds ? "dd.MM.yyyy HH:mm:ss.fff" : "dd.MM.yyyy HH:mm:ss";

    public static string Format(DateTime dateTime) => dateTime.ToString(CurrentFormat, CultureInfo.InvariantCulture);
}
