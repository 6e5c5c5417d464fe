using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace GARVARIA.UI.Converters;

/// <summary>
/// Converts a step completion state to a brush color.
/// The bound value is the current step; the converter parameter is this step's index.
///   - If this index equals currentStep → active (blue)
///   - If this index is less than currentStep → completed (green)
///   - Otherwise → inactive (dark gray)
/// </summary>
public class StepIndicatorConverter : IValueConverter
{
    private static readonly SolidColorBrush ActiveBrush = new(Avalonia.Media.Color.Parse("#0078D4"));
    private static readonly SolidColorBrush CompletedBrush = new(Avalonia.Media.Color.Parse("#3FB950"));
    private static readonly SolidColorBrush InactiveBrush = new(Avalonia.Media.Color.Parse("#2A2A2A"));

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The step index arrives as a string because XAML converter parameters are usually text; a
        // non-int value or a missing parameter gives the inactive brush.
        if (value is not int currentStep || parameter is not string param)
            return InactiveBrush;

        // Parsing uses the current thread culture.
        if (!int.TryParse(param, out var stepIndex))
            return InactiveBrush;

        // Example: with currentStep 2, parameter "1" is completed, "2" is active and "3" is
        // inactive.
        if (stepIndex < currentStep) return CompletedBrush;
        if (stepIndex == currentStep) return ActiveBrush;
        return InactiveBrush;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
