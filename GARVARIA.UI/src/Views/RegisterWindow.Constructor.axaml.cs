/*
 * Builds the registration window: the constructor creates its view model, makes it the
 * DataContext, gives the company results list its card template, and wires the view model's events
 * and the window's Opened and Closed events to handlers. BuildEntryRow makes one horizontal row of
 * three text blocks bound to an item's Index, Title and Subtitle.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GARVARIA.UI.ViewModels;

namespace GARVARIA.UI.Views;

public partial class RegisterWindow : Window
{
    public RegisterWindow()
    {
        InitializeComponent();
        // The view model must exist before the event subscriptions below, which dereference it.
        ViewModel = new RegisterWindowModel();
        DataContext = ViewModel;

        // The company cards are the compiled item template of RegisterWindow.axaml.g.cs.
        var companyList = this.FindControl<ListBox>("CompanyResultsList");
        // If no control named CompanyResultsList is found, the list keeps its default item
        // template.
        if (companyList != null)
            companyList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)CompanyCardTemplate.Build(null), supportsRecycling: true);

        ViewModel.RegistrationCompleted += OnRegistrationCompleted;
        ViewModel.CloseRequested += OnCloseRequested;
        ViewModel.SaveTxtRequested += OnSaveTxtRequested;
        Opened += OnWindowOpened;
        Closed += OnWindowClosed;
    }

    private static Control BuildEntryRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };

        row.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Index"),
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        });

        row.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Title"),
            FontFamily = new FontFamily("Manrope"),
            FontSize = 10,
            FontWeight = FontWeight.ExtraBold,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("RegisterTitleTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 40
        });

        row.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Subtitle"),
            FontFamily = new FontFamily("Manrope"),
            FontSize = 10,
            FontWeight = FontWeight.Medium,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("RegisterSubTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        return row;
    }
}
