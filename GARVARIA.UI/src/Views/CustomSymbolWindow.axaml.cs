/*
 * Wires the window's buttons in code. The constructor hooks a control named CloseButton. After
 * load, the code walks the visual tree to find the header Border: the first button inside the
 * header toggles Topmost and the third closes the window.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views;

public partial class CustomSymbolWindow : Window
{
    public CustomSymbolWindow()
    {
        InitializeComponent();
        
        // Set up close button handler
        var closeBtn = this.FindControl<Button>("CloseButton");
        if (closeBtn != null)
        {
            closeBtn.Click += (s, e) => Close();
        }
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        
        if (e.Source is Control root)
        {
            // Traverse visual tree to set up header buttons
            var header = root.FindDescendantOfType<Border>()?.Parent as Border;
            if (header != null)
            {
                // The first Button in visual-tree order is treated as the pin button.
                var pinButton = header.FindDescendantOfType<Button>();
                if (pinButton != null)
                {
                    pinButton.Click += OnPinClicked;
                }
                
                // Close button
                var buttons = header.GetVisualDescendants().OfType<Button>().ToList();
                // With fewer than three buttons in the header, no close handler is attached here.
                if (buttons.Count >= 3)
                {
                    buttons[2].Click += (s, e2) => Close();
                }
            }
        }
    }
    
    private void OnPinClicked(object? sender, RoutedEventArgs e)
    {
        // Flips whether the window stays above other windows; each click reverses the previous
        // state.
        this.Topmost = !this.Topmost;
    }
}
