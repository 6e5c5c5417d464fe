/*
 * Builds the main view's whole visual tree in code instead of markup: a five-row grid holding the
 * main menu, a configurable toolbar, a thin separator, a three-column host grid and a status bar.
 * The host grid puts a dock layout, a resize splitter and a hidden AI chat panel side by side.
 * Every element created through Named goes into one NameScope, which is attached to the view and
 * completed only at the end. That scope is what lets the element-name bindings find "MainLayout"
 * and "AiChatPanel", even though both are created after the bindings that refer to them.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media.Immutable;
using Dock.Model.Avalonia.Controls;
using Dock.Model.Avalonia.Core;
using GARVARIA.UI.Views.ToolsMenu;
using GARVARIA.UI.Views.ToolWindow;
using DockAlignment = Dock.Model.Core.Alignment;
using DockControl = Dock.Avalonia.Controls.DockControl;
using DockOrientation = Dock.Model.Core.Orientation;

namespace GARVARIA.UI.Views;

public partial class MainView : UserControl
{
	private static void PopulateLayout(IServiceProvider serviceProvider, MainView view)
	{
		var nameScope = new NameScope();

		// Rows are menu, toolbar, separator, dock area (the only star row, which takes the
		// leftover height) and status bar.
		var rootGrid = new Grid
		{
			RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto")
		};
		rootGrid.Classes.Add("MainRoot");
		view.Content = rootGrid;

		var toolbar = Named(nameScope, "Toolbar", new MainMenuView());
		Grid.SetRow(toolbar, 0);
		rootGrid.Children.Add(toolbar);

		var configurableToolbar = Named(nameScope, "ConfigurableToolbar", new ConfigurableToolbarView());
		Grid.SetRow(configurableToolbar, 1);
		// The toolbar gets its DataContext from the ToolbarViewModel property of the view's own
		// DataContext, not from the main view model itself.
		configurableToolbar.Bind(DataContextProperty, new Avalonia.Data.Binding(nameof(GARVARIA.UI.ViewModels.MainViewModel.ToolbarViewModel)));
		rootGrid.Children.Add(configurableToolbar);

		var separator = new Border
		{
			Height = 0.7,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Background = new ImmutableSolidColorBrush(0xFFA0A0A0)
		};
		Grid.SetRow(separator, 2);
		rootGrid.Children.Add(separator);

		// Column 0 holds the dock area, column 1 the splitter and column 2 the chat panel.
		var aiPanelHostGrid = Named(nameScope, "AiPanelHostGrid", new Grid());
		Grid.SetRow(aiPanelHostGrid, 3);
		aiPanelHostGrid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, GridUnitType.Star),
			MinWidth = 200.0
		});
		aiPanelHostGrid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(0.0, GridUnitType.Auto)
		});
		// The chat column starts at zero pixels, so it takes no space until the splitter widens
		// it. Its width stays between 0 and AiPanelMaxWidth.
		aiPanelHostGrid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(0.0, GridUnitType.Pixel),
			MinWidth = 0.0,
			MaxWidth = AiPanelMaxWidth
		});
		rootGrid.Children.Add(aiPanelHostGrid);

		var dockControl = Named(nameScope, "DockControl", new DockControl
		{
			InitializeFactory = true,
			InitializeLayout = true,
			Factory = new HidingDockFactory
			{
				HideDocumentsOnClose = true,
				HideToolsOnClose = true
			}
		});
		Grid.SetColumn(dockControl, 0);

		var root = Named(nameScope, "Root", new RootDock
		{
			Id = "Root",
			IsCollapsable = false
		});
		// The DefaultDockable binding names "MainLayout" before that dock is registered. It relies
		// on the shared scope resolving the name once it is registered.
		root.Bind(DockBase.DefaultDockableProperty, new CompiledBindingExtension(
			new CompiledBindingPathBuilder()
				.ElementName(nameScope, "MainLayout")
				.Build()));

		var mainLayout = Named(nameScope, "MainLayout", new ProportionalDock
		{
			Id = "MainLayout",
			Orientation = DockOrientation.Vertical
		});

		// The top row takes a 0.7 share of the vertical layout, and the bottom pane takes 0.3.
		var topRow = new ProportionalDock
		{
			Orientation = DockOrientation.Horizontal,
			Proportion = 0.7
		};

		var leftColumnDock = Named(nameScope, "LeftColumnDock", new ProportionalDock
		{
			Id = "LeftColumnDock",
			Orientation = DockOrientation.Vertical,
			Proportion = 0.05
		});

		var marketWatchDock = Named(nameScope, "MarketWatchDock", new ToolDock
		{
			Id = "MarketWatchDock",
			Proportion = 0.2
		});
		marketWatchDock.VisibleDockables.Add(Named(nameScope, "MarketWatch", new Tool
		{
			Title = "Market Watch",
			Id = "MarketWatch",
			Content = new Func<IServiceProvider, object>(ToolContent.CreateMarketWatch)
		}));
		leftColumnDock.VisibleDockables.Add(marketWatchDock);

		// The splitter between the two tool docks lets the user resize Market Watch against
		// Navigator.
		leftColumnDock.VisibleDockables.Add(Named(nameScope, "LeftTopSplitter", new ProportionalDockSplitter
		{
			Id = "LeftTopSplitter"
		}));

		var navigatorBottomDock = Named(nameScope, "NavigatorBottomDock", new ToolDock
		{
			Id = "NavigatorBottomDock",
			Proportion = 0.2
		});
		navigatorBottomDock.VisibleDockables.Add(Named(nameScope, "Navigator", new Tool
		{
			Title = "Navigator",
			Id = "Navigator",
			Content = new Func<IServiceProvider, object>(ToolContent.CreateNavigator)
		}));
		leftColumnDock.VisibleDockables.Add(navigatorBottomDock);

		topRow.VisibleDockables.Add(leftColumnDock);
		topRow.VisibleDockables.Add(new ProportionalDockSplitter());

		// The chart area can't be closed, pinned or floated, at either the dock or the tool level.
		var mdiDock = Named(nameScope, "MdiDock", new ToolDock
		{
			Id = "MdiDock",
			Alignment = DockAlignment.Left,
			Proportion = 0.3,
			CanClose = false,
			CanPin = false,
			CanFloat = false
		});
		mdiDock.VisibleDockables.Add(CreateLockedTool(nameScope, "TradeWindow", "Charts", ToolContent.CreateChartArea));
		topRow.VisibleDockables.Add(mdiDock);

		mainLayout.VisibleDockables.Add(topRow);

		mainLayout.VisibleDockables.Add(Named(nameScope, "CenterBottomSplitter", new ProportionalDockSplitter
		{
			Id = "CenterBottomSplitter"
		}));

		// IsCollapsable is false here, so the bottom pane stays in the layout even when it has no
		// tools.
		var bottomPane = Named(nameScope, "BottomPane", new ToolDock
		{
			Alignment = DockAlignment.Left,
			Id = "BottomPane",
			Proportion = 0.3,
			IsCollapsable = false,
			CanClose = false,
			CanPin = false,
			CanFloat = false
		});
		bottomPane.VisibleDockables.Add(CreateLockedTool(nameScope, "Terminal", "Trade Panel", ToolContent.CreateTerminal));
		bottomPane.VisibleDockables.Add(CreateLockedTool(nameScope, "HistoryTool", "History", ToolContent.CreateHistory));
		bottomPane.VisibleDockables.Add(CreateLockedTool(nameScope, "JournalTool", "Journal", ToolContent.CreateJournal));
		bottomPane.VisibleDockables.Add(CreateLockedTool(nameScope, "AlertsTool", "Alerts", ToolContent.CreateAlerts));
		bottomPane.VisibleDockables.Add(CreateLockedTool(nameScope, "NewsTool", "News", ToolContent.CreateNews));
		bottomPane.VisibleDockables.Add(CreateLockedTool(nameScope, "MailboxTool", "Mailbox", ToolContent.CreateMailbox));
		mainLayout.VisibleDockables.Add(bottomPane);

		root.VisibleDockables.Add(mainLayout);
		dockControl.Layout = root;
		aiPanelHostGrid.Children.Add(dockControl);

		// With PreviousAndNext, dragging the splitter trades width between the dock column and the
		// chat column.
		var aiPanelSplitter = new GridSplitter
		{
			Width = 6.0,
			MinWidth = 6.0,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Stretch,
			ResizeDirection = GridResizeDirection.Columns,
			ResizeBehavior = GridResizeBehavior.PreviousAndNext,
			Cursor = new Cursor(StandardCursorType.SizeWestEast)
		};
		Grid.SetColumn(aiPanelSplitter, 1);
		aiPanelSplitter.Bind(TemplatedControl.BackgroundProperty, aiPanelSplitter.GetResourceObservable("ChatBorder"));
		// The splitter shows and hides together with the chat panel, so no drag handle appears
		// while the chat column is empty.
		aiPanelSplitter.Bind(IsVisibleProperty, new CompiledBindingExtension(
			new CompiledBindingPathBuilder()
				.ElementName(nameScope, "AiChatPanel")
				.Property(IsVisibleProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
				.Build()));
		aiPanelHostGrid.Children.Add(aiPanelSplitter);

		var aiChatPanel = Named(nameScope, "AiChatPanel", new AiChatPanel
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			MinWidth = AiPanelMinWidth,
			IsVisible = false
		});
		Grid.SetColumn(aiChatPanel, 2);
		aiPanelHostGrid.Children.Add(aiChatPanel);

		var statusBarView = Named(nameScope, "StatusBarView", new StatusBarView());
		Grid.SetRow(statusBarView, 4);
		rootGrid.Children.Add(statusBarView);

		// The scope is attached to the view before it is completed, so lookups that go through the
		// view find every registered name.
		NameScope.SetNameScope(view, nameScope);
		nameScope.Complete();
	}

	/// <summary>
	/// Creates a tool with a fixed Id and title that the user can't close, pin or float. The tool
	/// is registered under the same string as its Id, so it can be looked up by name. The content
	/// is a factory delegate that takes the service provider, not a ready-made control.
	/// </summary>
	private static Tool CreateLockedTool(INameScope nameScope, string id, string title, Func<IServiceProvider, object> content)
	{
		return Named(nameScope, id, new Tool
		{
			Title = title,
			Id = id,
			CanClose = false,
			CanPin = false,
			CanFloat = false,
			Content = content
		});
	}

	/// <summary>
	/// Gives the element a name and registers it under that name in the shared scope, then returns
	/// the same element so the call can wrap an object initializer inline. Names must be unique
	/// within the scope.
	/// </summary>
	private static T Named<T>(INameScope nameScope, string name, T element) where T : StyledElement
	{
		element.Name = name;
		nameScope.Register(name, element);
		return element;
	}
}
