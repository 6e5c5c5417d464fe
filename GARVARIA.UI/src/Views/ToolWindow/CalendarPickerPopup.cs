using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace GARVARIA.UI.Views.ToolWindow;

/// <summary>
/// A small dialog with a month calendar; PickedDate holds the day chosen with OK, or null when
/// the dialog was cancelled.
/// </summary>
public class CalendarPickerPopup : Window
{
    public CalendarPickerPopup(DateTime? initialDate)
    {
        Title = "Select date";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var calendar = new Calendar
        {
            SelectionMode = CalendarSelectionMode.SingleDate,
            SelectedDate = initialDate?.Date,
            DisplayDate = initialDate?.Date ?? DateTime.Today
        };
        var ok = new Button { Content = "OK", MinWidth = 70 };
        var cancel = new Button { Content = "Cancel", MinWidth = 70 };
        ok.Click += (_, _) =>
        {
            // OK with no day selected leaves PickedDate null, the same result as Cancel.
            PickedDate = calendar.SelectedDate;
            Close();
        };
        cancel.Click += (_, _) => Close();
        // A double-tap accepts the selection just like OK.
        calendar.DoubleTapped += (_, _) =>
        {
            PickedDate = calendar.SelectedDate;
            Close();
        };

        Content = new StackPanel
        {
            Margin = new Thickness(8),
            Spacing = 8,
            Children =
            {
                calendar,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } }
            }
        };
    }

    public DateTime? PickedDate { get; private set; }
}
