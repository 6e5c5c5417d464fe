/*
 * Drives one toolbar button and, recursively, its visible dropdown children from a
 * ToolbarItemModel, and can turn itself back into a model through ToModel. A click raises OnClick
 * and is then dispatched on CommandName. Commands such as Sync, NewOrder or RemoveReadings are
 * handled here by opening windows, launching URLs, showing a confirmation dialog or running a
 * platform refresh. Any other command is mapped to a ChartToolbarAction name and sent through the
 * shared ChartToolbarBridge singleton. The same bridge feeds OnChartStateChanged back in: it dims
 * zoom buttons at their limits and keeps selection consistent across chart-type, period, sticky
 * and drawing-mode buttons. Id decides how a button is classified (timeframe or independent
 * toggle), while CommandName decides what it does and which events it reacts to.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using GARVARIA.Domain.Models.Toolbar;
using GARVARIA.Infrastructure.Services;
using GARVARIA.UI.Services;
using GARVARIA.UI.Views.ToolWindow.Chart;

namespace GARVARIA.UI.ViewModels
{
    public partial class ToolbarItemViewModel : ObservableObject
    {
        /// <summary>
        /// Both constructors take this from ChartToolbarBridge.Instance, so every button shares one
        /// bridge. It is used to send actions out and to receive OnChartStateChanged. Every
        /// instance built from a model subscribes, children included, so one chart event reaches
        /// every button in the tree.
        /// </summary>
        private readonly IChartToolbarBridge _bridge;
        /// <summary>
        /// Null for design-time instances. Only the order windows read it, as their first source of
        /// a ChartDataService, and they fall back to the application service provider when it or
        /// its service is null.
        /// </summary>
        private readonly ChartViewModel _chartViewModel;
        /// <summary>
        /// Backing fields for the notifying properties below; they raise PropertyChanged through
        /// SetProperty only when the stored value actually changes.
        /// </summary>
        private bool _isLastClicked;
        private bool _isSelected;
        private bool _isDimmed;
        /// <summary>
        /// Re-entry guard for ExecuteSyncRefresh: a second Sync click while a refresh is running
        /// returns at once. The finally block clears it, so an exception cannot leave Sync stuck.
        /// It is volatile so that each read sees the latest write, whichever thread wrote it.
        /// </summary>
        private volatile bool _syncRefreshInProgress;

        // Default constructor for design-time instantiation (Avalonia designer)
        public ToolbarItemViewModel()
        {
            // With this constructor _chartViewModel stays null and nothing subscribes to the
            // bridge. ItemCommand does nothing, so a designer instance never dispatches a command.
            // TextColor, IconColor and CommandName keep their default values.
            _bridge = ChartToolbarBridge.Instance;
            Id = string.Empty;
            Title = string.Empty;
            Description = string.Empty;
            ItemCommand = new RelayCommand(() => { });
        }
        
        public ToolbarItemViewModel(ToolbarItemModel model, ChartViewModel chartViewModel)
        {
            _chartViewModel = chartViewModel;
            _bridge = ChartToolbarBridge.Instance;
            // Id must be set before the IsIndependentToggle check further down, because that
            // property switches on Id.
            Id = model.Id;
            Title = model.Title;
            Description = model.Description;
            Icon = model.Icon;

            // Rename "Invite Friends" tooltip to "AI Chat Assistant"
            if (string.Equals(model.CommandName, "UserGroup", StringComparison.Ordinal))
            {
                // The override keys on CommandName, not Id, so any item with that command gets
                // this description. ToModel later writes the overridden text back into the model
                // it produces.
                Description = "AI Chat Assistant";
            }
            TextColor = model.TextColor;
            IconColor = model.IconColor;
            TextVisible = model.TextVisible;
            IconVisible = model.IconVisible;
            Type = model.Type;
            CommandName = model.CommandName;
            IsEnabled = model.IsEnabled;
            IsVisible = model.IsVisible;
            // The independent-toggle branch below may overwrite this copy of model.Selectable.
            IsSelectable = model.Selectable;
            Order = model.Order;
            
            // Independent toggles can be ON independently of each other and of Chart Type / Period buttons.
            if (IsIndependentToggle)
            {
                // Worked cases for Id "autoScroll": with model Selectable=false and
                // IsSelected=false, the button becomes selectable and starts selected; with
                // Selectable=true and IsSelected=false, it starts unselected. Because IsSelectable
                // is forced to true, ToModel writes Selectable=true, so a reloaded model then
                // follows its own IsSelected value.
                IsSelectable = true;
                // If the model marks the button as not selectable, it's permanently 'on'.
                // Otherwise, follow the model's toggle state.
                IsSelected = model.IsSelected || !model.Selectable;
            }
            else
            {
                // Every other button, including timeframe and chart-type buttons, takes the
                // model's selection as-is.
                IsSelected = model.IsSelected;
            }
            
            // Create child items
            if (model.Children != null && model.Children.Count > 0)
            {
                // Hidden children are dropped before they are wrapped. Each kept child receives
                // the same ChartViewModel, builds its own children recursively and subscribes to
                // the bridge in its own constructor.
                var visibleChildren = model.Children
                    .Where(c => c.IsVisible)
                    .Select(c => new ToolbarItemViewModel(c, chartViewModel))
                    .ToList();
                    
                // If every child is hidden, Children stays null. HasChildren is then false, and
                // the item renders as a regular or toggle button instead of a dropdown.
                if (visibleChildren.Count > 0)
                {
                    Children = new ObservableCollection<ToolbarItemViewModel>(visibleChildren);
                }
            }
            
            // No CanExecute predicate is given, so the command itself is always executable.
            // IsEnabled and IsDimmed stop clicks only if the view binds IsInteractable to the
            // button.
            ItemCommand = new RelayCommand(ExecuteCommand);
            
            // Subscribe to chart state changes for Zoom button dimming
            _bridge.OnChartStateChanged += OnChartStateChanged;
        }
        
        /// <summary>
        /// These plain auto-properties raise no change notification. Changing one after
        /// construction does not refresh the bindings, nor the computed visibility flags that read
        /// them.
        /// </summary>
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string? Icon { get; set; }
        public string TextColor { get; set; }
        public string IconColor { get; set; }
        public bool TextVisible { get; set; }
        public bool IconVisible { get; set; }
        /// <summary>
        /// Type is copied to and from the model only; no logic in this class branches on it.
        /// </summary>
        public ToolbarItemType Type { get; set; }
        /// <summary>
        /// CommandName selects the handler in ExecuteCommand and is matched against the Action of
        /// ModeChanged events. It is different from Id, which drives the timeframe and
        /// independent-toggle classification.
        /// </summary>
        public string CommandName { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsVisible { get; set; }
        /// <summary>
        /// Together with HasChildren and IsTimeframeItem, this decides which of the four visibility
        /// flags is true.
        /// </summary>
        public bool IsSelectable { get; set; }
        
        /// <summary>
        /// Set in the constructor and by ModeChanged handling. It is also read by ExecuteCommand,
        /// which sends it as the toggle state for independent toggles.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>
        /// Nothing in this class writes it. It is a notifying flag for whoever handles OnClick, and
        /// ToModel does not save it.
        /// </summary>
        public bool IsLastClicked
        {
            get => _isLastClicked;
            set => SetProperty(ref _isLastClicked, value);
        }
        
        public bool IsDimmed
        {
            get => _isDimmed;
            set
            {
                // SetProperty returns true only on a real change. ButtonOpacity and IsInteractable
                // are computed from _isDimmed and have no setters, so their notifications must be
                // raised here by hand or bound views would stay stale.
                if (SetProperty(ref _isDimmed, value))
                {
                    OnPropertyChanged(nameof(ButtonOpacity));
                    OnPropertyChanged(nameof(IsInteractable));
                }
            }
        }
        
        /// <summary>
        /// Opacity value for button (1.0 = full, 0.4 = dimmed)
        /// </summary>
        public double ButtonOpacity => _isDimmed ? 0.4 : 1.0;
        
        /// <summary>
        /// Whether the button is clickable (enabled and not dimmed)
        /// </summary>
        public bool IsInteractable => IsEnabled && !_isDimmed;
        
        /// <summary>
        /// Copied to and from the model; nothing here sorts by it.
        /// </summary>
        public int Order { get; set; }
        /// <summary>
        /// Stays null when the model has no visible children. Replacing the collection later raises
        /// no notification for it or for HasChildren.
        /// </summary>
        public ObservableCollection<ToolbarItemViewModel>? Children { get; set; }
        /// <summary>
        /// For a visible item, exactly one of the four visibility flags is true. HasChildren gives
        /// the dropdown. Otherwise IsSelectable false gives the regular button, and IsSelectable
        /// true splits on IsTimeframeItem into the toggle or the timeframe toggle. For a hidden
        /// item all four are false.
        /// </summary>
        public bool HasChildren => Children != null && Children.Count > 0;
        
        // Visibility properties for button type detection
        public bool IsTimeframeItem => Id switch
        {
            "oneMinute" or "fourHours" or "twoMinutes" or "sixMinutes" or "tenMinutes" or
            "threeHours" or "eightHours" or "threeMinutes" or "fifteenHours" or "fourMinutes" or
            "fiveMinutes" or "twelveHours" or "twentyHours" or "twelveMinutes" or "twentyMinutes" or
            "thirtyMinutes" or "fifteenMinutes" or "oneHour" or "monthly" or "twoHours" or
            "sixHours" or "daily" or "weekly" => true,
            _ => false
        };
        
        /// <summary>
        /// Buttons that are independent toggles
        /// and are NOT part of the mutually exclusive Chart Type / Period group.
        /// </summary>
        public bool IsIndependentToggle => Id switch
        {
            "chartShift" or "autoScroll" => true,
            _ => false
        };
        
        /// <summary>
        /// Show as regular button (not selectable, no children)
        /// </summary>
        public bool IsRegularButtonVisible => IsVisible && !IsSelectable && !HasChildren;
        
        /// <summary>
        /// Show as 3D toggle button (selectable, no children, not timeframe)
        /// </summary>
        public bool IsToggleButtonVisible => IsVisible && IsSelectable && !HasChildren && !IsTimeframeItem;
        
        /// <summary>
        /// Show as timeframe toggle button (selectable, no children, is timeframe)
        /// </summary>
        public bool IsTimeframeToggleVisible => IsVisible && IsSelectable && !HasChildren && IsTimeframeItem;
        
        /// <summary>
        /// Show as dropdown button (has children)
        /// </summary>
        public bool IsDropdownButtonVisible => IsVisible && HasChildren;
        
        // ICommand property for binding
        public ICommand ItemCommand { get; }
        
        /// <summary>
        /// Handles chart state changes to update button states
        /// </summary>
        private void OnChartStateChanged(object? sender, ChartStateEventArgs e)
        {
            // Handle zoom limit changes for Plus/Minus buttons
            if (e.State == ChartState.ZoomLimitChanged && e.Data != null)
            {
                // The payload is read through dynamic, so any object with CanZoomIn and CanZoomOut
                // members works. A missing member or a non-bool value throws a runtime binder
                // exception, which the catch absorbs, leaving IsDimmed unchanged. Every button
                // gets this event, but only those with the commands below react.
                try
                {
                    dynamic data = e.Data;
                    bool canZoomIn = data.CanZoomIn;
                    bool canZoomOut = data.CanZoomOut;
                    
                    // Update IsDimmed for Plus and Minus buttons
                    if (CommandName == "ZoomIn" || CommandName == "Plus")
                    {
                        // Example: a payload with CanZoomIn=false and CanZoomOut=true dims a Plus
                        // or ZoomIn button (ButtonOpacity 0.4, IsInteractable false) and undims a
                        // ZoomOut button.
                        IsDimmed = !canZoomIn;
                    }
                    else if (CommandName == "ZoomOut")
                    {
                        // ZoomOut reads only CanZoomOut, so reaching the zoom-in limit never dims
                        // it.
                        IsDimmed = !canZoomOut;
                    }
                }
                catch (Exception ex)
                {
                }
            }
            // Handle Chart Type and Period selection changes
            else if (e.State == ChartState.ModeChanged && e.Data != null && IsSelectable)
            {
                try
                {
                    // ModeChanged is handled only for selectable buttons. The payload must expose
                    // Action (a string, compared with CommandName) and Enabled (a bool). A missing
                    // member lands in the catch and leaves selection unchanged.
                    dynamic data = e.Data;
                    string? action = data.Action;
                    bool enabled = data.Enabled;

                    // Independent toggles ignore mode changes
                    // except for responses to their own action.
                    if (IsIndependentToggle)
                    {
                        // An independent toggle reacts only to its own action, and the return
                        // stops it from being cleared by the sticky or drawing-mode rules below.
                        if (CommandName == action)
                        {
                            IsSelected = enabled;
                        }
                        return;
                    }

                    // Mutual exclusivity for Chart Types and Timeframes
                    if (CommandName == action)
                    {
                        // Only the button whose CommandName equals the action takes the reported
                        // Enabled value. A non-matching chart-type or period button is left
                        // unchanged unless one of the branches below applies, so it changes only
                        // when an event names its own command.
                        IsSelected = enabled;
                    }
                    // Special case: StickyTick and StickyCandle (Mark) are mutually exclusive
                    else if ((CommandName == "StickyTick" && action == "StickyCandle") ||
                             (CommandName == "StickyCandle" && action == "StickyTick"))
                    {
                        // Only enabling the partner clears this button. Example: StickyCandle
                        // enabled deselects StickyTick, but StickyCandle disabled leaves
                        // StickyTick as it was.
                        if (enabled)
                        {
                            IsSelected = false;
                        }
                    }
                    // Another drawing mode was enabled: clear this drawing mode toggle
                    else if (IsSelectable && enabled && IsDrawingMode(action) && IsDrawingMode(CommandName))
                    {
                        // Example: a ModeChanged with Action "TrendLineRequested" and Enabled=true
                        // reaches a selected "Rectangle" button; both names are drawing modes, so
                        // the rectangle is deselected. The TrendLine button itself took the
                        // earlier branch because its CommandName equals the action. EditMode
                        // counts as a drawing mode, so enabling any tool clears it and the
                        // reverse.
                        IsSelected = false;
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }
        
        private bool IsDrawingMode(string? commandName)
        {
            // A null or empty action from the payload is never treated as a drawing mode, so such
            // events clear nothing here.
            if (string.IsNullOrEmpty(commandName)) return false;
            
            // Both the toolbar's command names and the mapped action names are listed, for example
            // "AddCircle", "Ellipse" and "AddEllipse". A button's CommandName and an event's
            // Action then match whichever form each side uses.
            return commandName switch
            {
                "TrendLine" or "TrendLineRequested" => true,
                "HorizontalLine" or "HorizontalLineRequested" => true,
                "VerticalLine" or "VerticalLineRequested" => true,
                "ArrowedLine" or "ArrowedLineRequested" => true,
                "Ray" => true,
                "FibonacciRetracement" or "FibonacciRetracementRequested" => true,
                "FibonacciProjection" or "FibonacciProjectionRequested" => true,
                "FibonacciChannel" or "FibonacciChannelRequested" => true,
                "FibonacciFan" or "FibonacciFanRequested" => true,
                "FreeHand" => true,
                "AddText" => true,
                "AddLabel" => true,
                "ChartMarker" => true,
                "EditMode" => true,
                "CycleLine" => true,
                "AndrewsPitchfork" => true,
                "AddCircle" or "Ellipse" or "AddEllipse" => true,
                "AddTriangle" or "Triangle" => true,
                "Rectangle" or "AddRectangle" => true,
                "ElliottCorrectiveWave" => true,
                "ElliottMotive" => true,
                "FibonacciArcs" => true,
                "FibonacciTimeZone" => true,
                "GannFan" => true,
                "GannGrid" => true,
                "GannLine" => true,
                "StandardDeviationChannel" => true,
                "LinearRegressionChannel" => true,
                "TrendlineByAngle" => true,
                _ => false
            };
        }
        
        
        // Event for when button is clicked (used by toolbar to clear last clicked state)
        public event Action<ToolbarItemViewModel>? OnClick;
        
        /// <summary>
        /// OnClick fires before the CommandName check, so even an item with no command, such as a
        /// dropdown parent, tells the toolbar about the click. Special commands are then handled in
        /// place, and each one returns before the mapping step, so none of them reaches the bridge
        /// through the generic path.
        /// </summary>
        private void ExecuteCommand()
        {
            // Notify the toolbar of the click
            OnClick?.Invoke(this);
            
            // A null or empty CommandName does nothing beyond the OnClick notification.
            if (string.IsNullOrEmpty(CommandName))
                return;

            // Handle AI Chat Assistant — toggles the chat panel
            if (CommandName == "UserGroup")
            {
                try
                {
                    // Exceptions from the panel toggle are absorbed here, so a failure never
                    // reaches the command binding.
                    GARVARIA.UI.Services.AiAssistant.AiChatPanelService.Instance.Toggle();
                }
                catch (System.Exception ex)
                {
                }
                return;
            }
            
            // Handle Mail Command to open About window
            if (CommandName == "Mail")
            {
                OpenAboutWindow();
                return;
            }

            // Handle Visit Website command
            if (CommandName == "VisitWebsite")
            {
                OpenWebsiteInBrowser();
                return;
            }

            // Handle Contact Us command -> open email compose window
            if (CommandName == "ContactUs")
            {
                // ContactUs does not launch a mail client; it switches the trade panel tab and
                // opens the in-app compose window.
                OpenMailboxTab();
                return;
            }

            // Handle Web Terminal command
            if (CommandName == "OpenWebTrader")
            {
                OpenWebTraderInBrowser();
                return;
            }

            // NewOrder and PendingOrder try to prefill the order window with the active chart's
            // symbol and prices before opening it.
            if (CommandName == "NewOrder")
            {
                OpenNewTradeWindow();
                return;
            }

            if (CommandName == "PendingOrder")
            {
                OpenPendingOrderWindow();
                return;
            }
            
            if (CommandName == "UserProfile")
            {
                OpenUserProfileWindow();
                return;
            }
            
            if (CommandName == "ForexCalculator")
            {
                OpenForexCalculatorWindow();
                return;
            }

            if (CommandName == "Calculator")
            {
                OpenCalculatorWindow();
                return;
            }
            
            if (CommandName == "UserSearch")
            {
                OpenUserSearchWindow();
                return;
            }
            
            if (CommandName == "Volume")
            {
                OpenSoundSettingsWindow();
                return;
            }
            
            if (CommandName == "Templates")
            {
                OpenTemplateManagerWindow();
                return;
            }
            
            if (CommandName == "RemoveReadings")
            {
                // RemoveReadings is handled before the mapping step, so the RemoveReadings action
                // is sent only after the user confirms. The helper is async void, so this method
                // returns before the user answers.
                ShowRemoveReadingsConfirmation();
                return;
            }
            
            if (CommandName == "Monitoring")
            {
                OpenMonitoringWindow();
                return;
            }
            
            if (CommandName == "Welcome")
            {
                OpenWelcomeWindow();
                return;
            }
            
            if (CommandName == "Sync")
            {
                // ExecuteSyncRefresh is async void. This call returns at its first await, and the
                // guard flag blocks overlapping runs.
                ExecuteSyncRefresh();
                return;
            }
            
            // Map CommandNames to ChartToolbarAction enum names
            // Most CommandNames already match the enum names directly
            // Only special cases need mapping
            try
            {
                // Build the mapped action name
                var actionName = CommandName switch
                {
                    "CandleStick" => "CandlestickChart",
                    "BarChart" => "BarChart", // match directly
                    "LineChart" => "LineChart", // match directly
                    "MouseCrossHair" => "Crosshair",
                    "MouseCursor" => "Mouse", // MouseCursor -> Mouse
                    "Cursor" => "Mouse",  // alias
                    "HorizontalLineRequested" => "HorizontalLine",
                    "VerticalLineRequested" => "VerticalLine",
                    "TrendLineRequested" => "TrendLine",
                    "ArrowedLineRequested" => "ArrowedLine",
                    "FibonacciRetracementRequested" => "FibonacciRetracement",
                    "FibonacciProjectionRequested" => "FibonacciProjection",
                    "FibonacciChannelRequested" => "FibonacciChannel",
                    "FibonacciFanRequested" => "FibonacciFan",
                    "AddTriangle" => "Triangle",
                    "AddRectangle" => "Rectangle",
                    "AddCircle" => "Ellipse",
                    "AddEllipse" => "Ellipse", // alias for safety
                    "AddRSI" => "AddRelativeStrengthIndex",
                    "AddCCI" => "AddCommodityChannelIndex",
                    "AddAMA" => "AddAdaptiveMovingAverage",
                    "AddADXW" => "AddAverageDirectionalMovementIndexWilder",
                    "AddSAR" => "AddParabolicSAR",
                    "AddWPR" => "AddWilliamsPercentRange",
                    "AddVIDYA" => "AddVariableIndexDynamicAverage",
                    "AddTEMA" => "AddTripleExponentialMovingAverage",
                    "AddTRIX" => "AddTripleExponentialAverage",
                    "AddDEMA" => "AddDoubleExponentialMovingAverage",
                    "AddFrAMA" => "AddFractalAdaptiveMovingAverage",
                    "AddIchimoku" => "AddIchimokuKinkoHyo",
                    "AddStdDev" => "AddStandardDeviation",
                    "AddATR" => "AddAverageTrueRange",
                    "AddOsMA" => "AddMovingAverageOfOscillator",
                    "AddStochastic" => "AddStochasticOscillator",
                    "AddVolume" => "AddVolumes",
                    "AddAverageDirectionalMovementIndex" => "AddADX",
                    "AppearanceRequested" => "ToggleAppearance",   // theme toggle
                    // Indicators
                    "AddPriceROC" => "AddPriceROC",
                    "AddAroon" => "AddAroon",
                    "AddAroonOscillator" => "AddAroonOscillator",
                    "AddChaikinVolatility" => "AddChaikinVolatility",
                    "AddTrueRange" => "AddTrueRange",
                    "AddWilliamsAccumulationDistribution" => "AddWilliamsAccumulationDistribution",
                    _ => CommandName  // Default: use CommandName directly
                };

                // The switch above turns the command name into an enum name. For example, "AddRSI"
                // becomes "AddRelativeStrengthIndex" and "Cursor" becomes "Mouse"; any unlisted
                // name passes through unchanged. This TryParse overload is case-sensitive, and a
                // name matching no member does nothing and raises no error. Like any enum parse,
                // it also accepts a numeric string as an underlying value.
                if (Enum.TryParse<ChartToolbarAction>(actionName, out var action))
                {
                    // Special case: handle ToggleAppearance directly for instant theme switching
                    if (action == ChartToolbarAction.ToggleAppearance)
                    {
                        // The theme switch bypasses the bridge and is applied directly, so no
                        // chart view receives ToggleAppearance.
                        GARVARIA.Infrastructure.Services.ThemeService.Instance.ToggleTheme();
                        return;
                    }

                    // Timeframe actions are never sent through the bridge.
                    if (!IsTimeframeAction(action))
                    {
                        // Timeframe buttons therefore send nothing through this path, even though
                        // they parse to a valid action.
                        if (IsIndependentToggle)
                        {
                            // Independent toggles - send toggle state with the action
                            _bridge.SendToolbarAction(action, IsSelected);
                        }
                        else
                        {
                            // All other actions carry no state value.
                            _bridge.SendToolbarAction(action, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// This lists the same 23 periods that IsTimeframeItem lists by Id, except that this check
        /// works on the parsed action. A timeframe button is therefore recognized by its command
        /// and filtered out even if its Id is not in the Id list.
        /// </summary>
        private static bool IsTimeframeAction(ChartToolbarAction action)
        {
            return action is ChartToolbarAction.OneMinute
                or ChartToolbarAction.TwoMinutes
                or ChartToolbarAction.ThreeMinutes
                or ChartToolbarAction.FourMinutes
                or ChartToolbarAction.FiveMinutes
                or ChartToolbarAction.SixMinutes
                or ChartToolbarAction.TenMinutes
                or ChartToolbarAction.TwelveMinutes
                or ChartToolbarAction.FifteenMinutes
                or ChartToolbarAction.TwentyMinutes
                or ChartToolbarAction.ThirtyMinutes
                or ChartToolbarAction.OneHour
                or ChartToolbarAction.TwoHours
                or ChartToolbarAction.ThreeHours
                or ChartToolbarAction.FourHours
                or ChartToolbarAction.SixHours
                or ChartToolbarAction.EightHours
                or ChartToolbarAction.TwelveHours
                or ChartToolbarAction.FifteenHours
                or ChartToolbarAction.TwentyHours
                or ChartToolbarAction.Daily
                or ChartToolbarAction.Weekly
                or ChartToolbarAction.Monthly;
        }

        private void OpenNewTradeWindow()
        {
            try
            {
                // The symbol comes from the active MDI chart first. If there is no chart info,
                // symbolName is null, symbolId is the default SymbolId and the timeframe defaults
                // to 1.
                var activeSymbolInfo = MdiChartService.Instance.GetActiveChartSymbolInfo();
                string? symbolName = activeSymbolInfo?.SymbolName;
                var symbolId = activeSymbolInfo?.SymbolId ?? default;
                var timeframe = activeSymbolInfo?.Timeframe ?? 1;
                
                // The active chart tab is used only when its id is valid and its name is
                // non-empty. Otherwise the partial MDI values are kept, and the check below
                // decides whether a blank window opens.
                if (string.IsNullOrEmpty(symbolName) || !symbolId.IsValid)
                {
                    var activeTab = ChartTabService.Instance.GetActiveChartTab();
                    if (activeTab != null && activeTab.SymbolId.IsValid && !string.IsNullOrEmpty(activeTab.SymbolName))
                    {
                        symbolName = activeTab.SymbolName;
                        symbolId = activeTab.SymbolId;
                        timeframe = activeTab.Timeframe;
                    }
                }
                
                // Fetch live bid/ask — try symbol cache first, then fall back to
                // latest candle close (may be stale when market is closed)
                double bid = 0, ask = 0;
                // Both a name and a valid id are required. Without them, no price lookup happens
                // and the parameterless window overload opens.
                if (!string.IsNullOrEmpty(symbolName) && symbolId.IsValid)
                {
                    // Try symbol cache for live prices
                    var cachedSymbol = BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbol(symbolId);
                    if (cachedSymbol != null)
                    {
                        // Each side is taken from the cache only if it is positive, independently
                        // of the other. A cache with Bid=1.1012 and Ask=0 sets bid and leaves ask
                        // for the candle fallback below.
                        if (cachedSymbol.Bid > 0) bid = cachedSymbol.Bid;
                        if (cachedSymbol.Ask > 0) ask = cachedSymbol.Ask;
                    }

                    // Fallback to last candle close (only if market data cache unavailable)
                    // WARNING: Candle close may be stale or outside order limits.
                    if (bid <= 0 || ask <= 0)
                    {
                        // The chart view model's service is preferred; the application service
                        // provider is the fallback, and both can be null, in which case the prices
                        // stay as they are.
                        var chartDataService = _chartViewModel?.ChartDataService
                            ?? App.Services?.GetService<GARVARIA.Infrastructure.Services.ChartDataService>();
                        if (chartDataService != null)
                        {
                            var candles = chartDataService.GetChartData(symbolName, timeframe);
                            if (candles != null && candles.Count > 0)
                            {
                                // The last candle's close fills only the sides still at 0 or
                                // below. Example: cache bid 1.2345 with no cache ask and a last
                                // close of 1.2340 opens the window with bid 1.2345 and ask 1.2340.
                                var lastCandle = candles[candles.Count - 1];
                                if (bid <= 0) bid = lastCandle.Close;
                                if (ask <= 0) ask = lastCandle.Close;
                            }
                        }
                    }
                    
                    // Either price may still be 0 here if neither the cache nor the candles gave a
                    // value; the window receives it as is.
                    TradingWindowManager.Instance.ShowNewTradeWindow(symbolName, symbolId, bid, ask);
                }
                else
                {
                    TradingWindowManager.Instance.ShowNewTradeWindow();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Any failure during lookup still opens the order window, just without a
                    // prefilled symbol. A second failure is absorbed.
                    TradingWindowManager.Instance.ShowNewTradeWindow();
                }
                catch (Exception ex2)
                {
                }
            }
        }

        private void OpenPendingOrderWindow()
        {
            try
            {
                // Resolves the symbol and prices exactly as OpenNewTradeWindow does, then opens
                // the pending-order window instead.
                var activeSymbolInfo = MdiChartService.Instance.GetActiveChartSymbolInfo();
                string? symbolName = activeSymbolInfo?.SymbolName;
                var symbolId = activeSymbolInfo?.SymbolId ?? default;
                var timeframe = activeSymbolInfo?.Timeframe ?? 1;
                
                if (string.IsNullOrEmpty(symbolName) || !symbolId.IsValid)
                {
                    var activeTab = ChartTabService.Instance.GetActiveChartTab();
                    if (activeTab != null && activeTab.SymbolId.IsValid && !string.IsNullOrEmpty(activeTab.SymbolName))
                    {
                        symbolName = activeTab.SymbolName;
                        symbolId = activeTab.SymbolId;
                        timeframe = activeTab.Timeframe;
                    }
                }
                
                // Fetch live bid/ask — try symbol cache first, then fall back to
                // latest candle close.
                double bid = 0, ask = 0;
                if (!string.IsNullOrEmpty(symbolName) && symbolId.IsValid)
                {
                    // Symbol cache for latest prices.
                    var cachedSymbol = BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbol(symbolId);
                    if (cachedSymbol != null)
                    {
                        if (cachedSymbol.Bid > 0) bid = cachedSymbol.Bid;
                        if (cachedSymbol.Ask > 0) ask = cachedSymbol.Ask;
                    }

                    // Last-resort fallback: candle close (marked as stale risk)
                    if (bid <= 0 || ask <= 0)
                    {
                        var chartDataService = _chartViewModel?.ChartDataService
                            ?? App.Services?.GetService<GARVARIA.Infrastructure.Services.ChartDataService>();
                        if (chartDataService != null)
                        {
                            var candles = chartDataService.GetChartData(symbolName, timeframe);
                            if (candles != null && candles.Count > 0)
                            {
                                var lastCandle = candles[candles.Count - 1];
                                if (bid <= 0) bid = lastCandle.Close;
                                if (ask <= 0) ask = lastCandle.Close;
                            }
                        }
                    }
                    
                    // As with new orders, bid or ask may be 0 when neither the cache nor the
                    // candles supplied a price.
                    TradingWindowManager.Instance.ShowPendingOrderWindow(symbolName, symbolId, bid, ask);
                }
                else
                {
                    TradingWindowManager.Instance.ShowPendingOrderWindow();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    TradingWindowManager.Instance.ShowPendingOrderWindow();
                }
                catch (Exception ex2)
                {
                }
            }
        }

        private void OpenUserProfileWindow()
        {
            try
            {
                // This and the window openers below each make one TradingWindowManager call and
                // absorb its exceptions, so a failed window never reaches the command binding.
                TradingWindowManager.Instance.ShowUserProfileWindow();
            }
            catch (Exception ex)
            {
            }
        }
        
        private void OpenForexCalculatorWindow()
        {
            try
            {
                TradingWindowManager.Instance.ShowForexCalculatorWindow();
            }
            catch (Exception ex)
            {
            }
        }

        private void OpenCalculatorWindow()
        {
            try
            {
                TradingWindowManager.Instance.ShowCalculatorWindow();
            }
            catch (Exception ex)
            {
            }
        }
        
        private void OpenUserSearchWindow()
        {
            try
            {
                TradingWindowManager.Instance.ShowUserSearchWindow();
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Opens the Sound Settings window (Volume button in left chart toolbar)
        /// </summary>
        private void OpenSoundSettingsWindow()
        {
            try
            {
                TradingWindowManager.Instance.ShowSoundSettingsWindow();
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Opens the Template Manager window (Templates button)
        /// </summary>
        private void OpenTemplateManagerWindow()
        {
            try
            {
                TradingWindowManager.Instance.ShowTemplateManagerWindow();
            }
            catch (Exception ex)
            {
            }
        }

        private void OpenMonitoringWindow()
        {
            try
            {
                // The Monitoring command opens the window that TradingWindowManager exposes as
                // ShowTaskManagerWindow.
                TradingWindowManager.Instance.ShowTaskManagerWindow();
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Opens the Welcome panel in the chart area.
        /// </summary>
        private void OpenWelcomeWindow()
        {
            try
            {
                // The Welcome command shows the welcome view through WelcomeViewService rather
                // than TradingWindowManager.
                GARVARIA.UI.Services.WelcomeViewService.Instance.ShowWelcome();
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Performs a full platform refresh:
        /// - Re-arranges and redraws all MDI/external chart windows and refreshes indicators.
        /// - Sends a Refresh action to all chart views.
        /// - Runs the platform refresh service (or a garbage collection if it is unavailable).
        /// </summary>
        private async void ExecuteSyncRefresh()
        {
            // A click while a refresh is running returns at once, with no effect and no queuing.
            if (_syncRefreshInProgress) return;
            _syncRefreshInProgress = true;
            
            // The refresh service is resolved once, before any step runs. It is null when the
            // provider is null or the service is not registered, which selects the
            // garbage-collection branch in step 3.
            try
            {
                // Resolve the central PlatformRefreshService
                var refreshService = App.Services?.GetService<GARVARIA.Application.Services.PlatformRefreshService>();
                
                // 0. Exit tiled mode if active, otherwise arrange windows in a grid
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        var mdiService = MdiChartService.Instance;
                        // When the charts are tiled, Sync only leaves tile mode and does no grid
                        // arrangement.
                        if (mdiService.IsTiled)
                        {
                            mdiService.ExitTileMode();
                        }
                        else
                        {
                            int winCount = mdiService.GetMdiWindows().Count;
                            if (winCount > 0)
                            {
                                // The grid is near-square. With 5 windows, the square root is
                                // about 2.24, giving 3 columns and ceil(5/3) = 2 rows. With 4
                                // windows it gives 2 by 2, and with 1 window 1 by 1.
                                int cols = (int)Math.Ceiling(Math.Sqrt(winCount));
                                int rows = (int)Math.Ceiling((double)winCount / cols);
                                mdiService.ArrangeGrid(cols, rows);
                                // Multi-chart mode is switched on only for two or more windows;
                                // one window turns it off.
                                mdiService.SetMultiChartMode(winCount > 1);
                            }
                            else
                            {
                                // With no MDI windows there is nothing to arrange; multi-chart
                                // mode is just turned off.
                                mdiService.SetMultiChartMode(false);
                            }
                        }
                    }
                    catch (Exception ie)
                    {
                    }
                });
                
                // 1. Redraw all previously opened charts
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        var service = MdiChartService.Instance;
                        var windows = service.GetMdiWindows();
                        int refreshedCount = 0;
                        foreach (var window in windows)
                        {
                            bool refreshedLegacy = false;
                            // refreshedLegacy starts false and only RefreshLegacyChartView can set
                            // it. When it stays false, a StockChartView content is invalidated
                            // directly instead, and any other content is left to the window-level
                            // invalidation below.
                            RefreshLegacyChartView(window.Content, ref refreshedLegacy);
                            if (refreshedLegacy)
                            {
                                refreshedCount++;
                            }
                            else if (window.Content is GARVARIA.UI.Chart.StockChartView scv)
                            {
                                scv.InvalidateVisual();
                                scv.InvalidateMeasure();
                                scv.InvalidateArrange();
                                refreshedCount++;
                            }
                            // The hosting window is invalidated whatever its content type, so even
                            // unrecognized content gets a new layout and render pass.
                            window.InvalidateVisual();
                            window.InvalidateMeasure();
                            window.InvalidateArrange();
                        }

                        // External chart windows only get the window-level invalidation; their
                        // content is not inspected.
                        var externalWindows = service.GetExternalWindows();
                        foreach (var window in externalWindows)
                        {
                            window.InvalidateVisual();
                            window.InvalidateMeasure();
                            window.InvalidateArrange();
                            refreshedCount++;
                        }

                        // The main window is redrawn too, when running under a classic desktop
                        // lifetime.
                        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop &&
                            desktop.MainWindow != null)
                        {
                            desktop.MainWindow.InvalidateVisual();
                            desktop.MainWindow.InvalidateMeasure();
                            desktop.MainWindow.InvalidateArrange();
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                });
                
                // 2. Send a Refresh action through the bridge to all chart views
                try
                {
                    // This is its own try block, so a bridge failure still lets step 3 and the
                    // final redraw run.
                    _bridge.SendToolbarAction(ChartToolbarAction.Refresh, null);
                }
                catch (Exception ex)
                {
                }
                
                // 3. Call the central PlatformRefreshService.
                //    Fallback to GC-only if the service isn't registered.
                if (refreshService != null)
                {
                    // Awaited, so the final redraw in step 4 happens only after the service's
                    // refresh completes.
                    await refreshService.RefreshPlatformAsync();
                }
                else
                {
                    // The collection runs on a thread-pool thread so the UI thread stays free. The
                    // first pass is a blocking, compacting full collection; Aggressive mode
                    // requires blocking and compacting to be true. Waiting for pending finalizers
                    // and collecting again reclaims objects that only became unreachable after
                    // their finalizers ran.
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
                        GC.WaitForPendingFinalizers();
                        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                    });
                }
                
                // 4. Final redraw on UI thread after all data has been refreshed
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        // A last visual invalidation of the main window only; no measure or
                        // arrange is requested here.
                        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                        {
                            desktop.MainWindow?.InvalidateVisual();
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                });
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // Cleared on every exit path, including exceptions absorbed above, so Sync can run
                // again.
                _syncRefreshInProgress = false;
            }
        }
        
        /// <summary>
        /// Opens the website URL in the default browser
        /// </summary>
        private void OpenWebsiteInBrowser()
        {
            try
            {
                string? url = GARVARIA.Domain.Branding.Brand.Website;
                // An empty or whitespace branding URL makes the button do nothing.
                if (string.IsNullOrWhiteSpace(url)) return;

                LaunchUrl(url);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Switches the Trade panel to its Mailbox tab and opens the email compose window.
        /// </summary>
        private void OpenMailboxTab()
        {
            try
            {
                // The Mailbox tab is selected only when the trade panel view model is registered.
                // The compose window opens either way.
                var tradePanelVm = App.Services?.GetService<TradePanelViewModel>();
                if (tradePanelVm != null)
                {
                    tradePanelVm.ActiveTab = TerminalTab.Mailbox;
                }

                // The compose window is built and shown later on the UI thread, so this method
                // returns before it exists, and its errors are absorbed inside the callback.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        Avalonia.Controls.Window? dialog = null;
                        // The window is produced through the ref parameter with the subject "Check
                        // Account". If it comes back null, nothing is shown.
                        CreateComposeEmailWindow(ref dialog, "Check Account");
                        if (dialog == null)
                            return;
                        var owner = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
                        // The window is owned by the main window when one exists; otherwise the
                        // pinning helper shows it.
                        if (owner != null)
                            dialog.Show(owner);
                        else
                            GARVARIA.UI.Helpers.WindowPinningHelper.ShowPinnedToMain(dialog);
                    }
                    catch (Exception ex)
                    {
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// UseShellExecute lets the operating system hand the URL to its default handler on Windows
        /// and on unrecognized platforms. macOS uses the open command and Linux uses xdg-open, each
        /// given the URL as its argument.
        /// </summary>
        private static void LaunchUrl(string url)
        {
            if (OperatingSystem.IsWindows())
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            else if (OperatingSystem.IsMacOS())
                System.Diagnostics.Process.Start("open", url);
            else if (OperatingSystem.IsLinux())
                System.Diagnostics.Process.Start("xdg-open", url);
            else
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
        }

        /// <summary>
        /// Opens the Web Terminal URL in the default browser
        /// </summary>
        private void OpenWebTraderInBrowser()
        {
            try
            {
                string? url = GARVARIA.Domain.Branding.Brand.WebTraderUrl;
                // A null or whitespace URL does nothing. The branching that follows matches
                // LaunchUrl's.
                if (string.IsNullOrWhiteSpace(url)) return;

                if (OperatingSystem.IsWindows())
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                else if (OperatingSystem.IsMacOS())
                    System.Diagnostics.Process.Start("open", url);
                else if (OperatingSystem.IsLinux())
                    System.Diagnostics.Process.Start("xdg-open", url);
                else
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Opens the About window when Mail button is clicked
        /// </summary>
        private void OpenAboutWindow()
        {
            try
            {
                // The About window is created inside the posted callback, so it is built on the UI
                // thread. It is modal over the main window when one exists, and modeless
                // otherwise. The dialog task is not awaited, so the callback returns at once.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    var aboutWindow = new GARVARIA.UI.Views.AboutWindow();

                    if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                        && desktop.MainWindow != null)
                    {
                        aboutWindow.ShowDialog(desktop.MainWindow);
                    }
                    else
                    {
                        aboutWindow.Show();
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Shows a native Avalonia confirmation dialog for remove readings
        /// </summary>
        private async void ShowRemoveReadingsConfirmation()
        {


            try
            {
                // The whole dialog is built and shown on the UI thread. InvokeAsync with an async
                // lambda yields the lambda's bool once the dialog has closed, and only then does
                // this method go on.
                var confirmed = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    // The window has no system title bar (BorderOnly) and a transparent background
                    // with an acrylic hint. Its look comes entirely from the layered content built
                    // below, and the header provides dragging.
                    var dialog = new Avalonia.Controls.Window
                    {
                        Title = "Remove Readings",
                        Width = 440,
                        Height = 230,
                        WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                        CanResize = false,
                        SystemDecorations = Avalonia.Controls.SystemDecorations.BorderOnly,
                        Background = Avalonia.Media.Brushes.Transparent,
                        TransparencyLevelHint = new[] { Avalonia.Controls.WindowTransparencyLevel.AcrylicBlur },
                        ExtendClientAreaToDecorationsHint = true
                    };
                    
                    // Captured by the three button handlers. It stays false when the dialog closes
                    // in any way other than the Remove button.
                    var result = false;
                    
                    // The Panel stacks its children in the order they are added: acrylic backdrop,
                    // then the main framed content, then the rim highlight on top. The two
                    // decorative layers ignore hit testing so clicks reach the buttons.
                    var root = new Avalonia.Controls.Panel();
                    
                    // 1. Acrylic backdrop
                    var backdrop = new Avalonia.Controls.ExperimentalAcrylicBorder
                    {
                        CornerRadius = new Avalonia.CornerRadius(18),
                        Margin = new Avalonia.Thickness(4),
                        IsHitTestVisible = false, // Let mouse clicks pass through to the border above
                        Material = new Avalonia.Media.ExperimentalAcrylicMaterial
                        {
                            BackgroundSource = Avalonia.Media.AcrylicBackgroundSource.Digger,
                            TintColor = Avalonia.Media.Color.Parse("#E8EDF5"),
                            TintOpacity = 0.88,
                            MaterialOpacity = 0.78
                        }
                    };
                    // All three layers share the 4-pixel margin and 18 corner radius, so they line
                    // up on the same rounded rectangle.
                    root.Children.Add(backdrop);
                    
                    // 2. Crisp polished white border frame
                    var mainBorder = new Avalonia.Controls.Border
                    {
                        Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#E8F0F4F8")),
                        BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#88FFFFFF")),
                        BorderThickness = new Avalonia.Thickness(1.2),
                        CornerRadius = new Avalonia.CornerRadius(18),
                        Margin = new Avalonia.Thickness(4),
                        Effect = new Avalonia.Media.DropShadowEffect
                        {
                            Color = Avalonia.Media.Color.Parse("#2A3A5C"),
                            OffsetX = 0,
                            OffsetY = 16,
                            BlurRadius = 48,
                            Opacity = 0.28
                        }
                    };
                    
                    // The header row sizes to its content, and the body row takes the rest of the
                    // height.
                    var grid = new Avalonia.Controls.Grid();
                    grid.RowDefinitions.Add(new Avalonia.Controls.RowDefinition(Avalonia.Controls.GridLength.Auto));
                    grid.RowDefinitions.Add(new Avalonia.Controls.RowDefinition(Avalonia.Controls.GridLength.Star));
                    
                    // Header row
                    var header = new Avalonia.Controls.Border
                    {
                        CornerRadius = new Avalonia.CornerRadius(18, 18, 0, 0),
                        Padding = new Avalonia.Thickness(18, 14),
                        Background = new Avalonia.Media.LinearGradientBrush
                        {
                            StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Absolute),
                            EndPoint = new Avalonia.RelativePoint(1, 1, Avalonia.RelativeUnit.Absolute),
                            GradientStops = new Avalonia.Media.GradientStops
                            {
                                new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#E0EAF6"), 0.0),
                                new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#D4DEF0"), 0.4),
                                new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#C8D4EC"), 0.7),
                                new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#BCC8E4"), 1.0)
                            }
                        }
                    };
                    
                    // With no system title bar, a left-button press on the header starts a window
                    // move drag.
                    header.PointerPressed += (sender, e) =>
                    {
                        if (e.GetCurrentPoint(header).Properties.IsLeftButtonPressed)
                        {
                            dialog.BeginMoveDrag(e);
                        }
                    };
                    
                    // The header grid has three columns: the icon and close button size to their
                    // content, and the title takes the space between them.
                    var headerGrid = new Avalonia.Controls.Grid();
                    headerGrid.ColumnDefinitions.Add(new Avalonia.Controls.ColumnDefinition(Avalonia.Controls.GridLength.Auto));
                    headerGrid.ColumnDefinitions.Add(new Avalonia.Controls.ColumnDefinition(Avalonia.Controls.GridLength.Star));
                    headerGrid.ColumnDefinitions.Add(new Avalonia.Controls.ColumnDefinition(Avalonia.Controls.GridLength.Auto));
                    
                    // Icon Block
                    var iconBlock = new Avalonia.Controls.Border
                    {
                        Width = 40,
                        Height = 40,
                        CornerRadius = new Avalonia.CornerRadius(12),
                        Margin = new Avalonia.Thickness(0, 0, 14, 0),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#55FFFFFF")),
                        BorderThickness = new Avalonia.Thickness(1.2),
                        Background = new Avalonia.Media.LinearGradientBrush
                        {
                            StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Absolute),
                            EndPoint = new Avalonia.RelativePoint(1, 1, Avalonia.RelativeUnit.Absolute),
                            GradientStops = new Avalonia.Media.GradientStops
                            {
                                new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#E53935"), 0.0),
                                new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#C62828"), 1.0)
                            }
                        },
                        Effect = new Avalonia.Media.DropShadowEffect
                        {
                            Color = Avalonia.Media.Color.Parse("#C62828"),
                            OffsetX = 0,
                            OffsetY = 4,
                            BlurRadius = 12,
                            Opacity = 0.35
                        },
                        Child = new Avalonia.Controls.TextBlock
                        {
                            Text = "🗑️",
                            FontSize = 18,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                        }
                    };
                    // The icon block sits in column 0, left of the title.
                    Avalonia.Controls.Grid.SetColumn(iconBlock, 0);
                    
                    // Title & Subtitle
                    var titlePanel = new Avalonia.Controls.StackPanel
                    {
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        Spacing = 2,
                        Children =
                        {
                            new Avalonia.Controls.TextBlock
                            {
                                Text = "Remove Readings",
                                FontFamily = new Avalonia.Media.FontFamily("Manrope"),
                                FontSize = 16,
                                FontWeight = Avalonia.Media.FontWeight.Bold,
                                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1C1C2E"))
                            },
                            new Avalonia.Controls.TextBlock
                            {
                                Text = "Clear all analysis tools from your chart",
                                FontFamily = new Avalonia.Media.FontFamily("Manrope"),
                                FontSize = 9,
                                Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#6B7A99"))
                            }
                        }
                    };
                    // The title panel takes the star column, so long text pushes against the close
                    // button rather than past it.
                    Avalonia.Controls.Grid.SetColumn(titlePanel, 1);
                    
                    // Close Button ✕
                    var closeButton = new Avalonia.Controls.Button
                    {
                        Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#22000000")),
                        Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#555555")),
                        Width = 26,
                        Height = 26,
                        CornerRadius = new Avalonia.CornerRadius(13),
                        Padding = new Avalonia.Thickness(0),
                        HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                        VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                        BorderThickness = new Avalonia.Thickness(0),
                        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                        Content = new Avalonia.Controls.TextBlock
                        {
                            Text = "✕",
                            FontSize = 11,
                            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#555555")),
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                        }
                    };
                    // The close button counts as a refusal, like Cancel.
                    closeButton.Click += (s, e) =>
                    {
                        result = false;
                        dialog.Close();
                    };
                    // The close button goes in the last column, aligned to the top of the header.
                    Avalonia.Controls.Grid.SetColumn(closeButton, 2);
                    
                    // Clean Assembly
                    headerGrid.Children.Add(iconBlock);
                    headerGrid.Children.Add(titlePanel);
                    headerGrid.Children.Add(closeButton);
                    // The header holds the three-column grid; SetRow below places it in the top
                    // row of the main grid.
                    header.Child = headerGrid;
                    
                    Avalonia.Controls.Grid.SetRow(header, 0);
                    
                    // Action buttons
                    var removeButton = new Avalonia.Controls.Button
                    {
                        Width = 110,
                        Padding = new Avalonia.Thickness(0, 10),
                        CornerRadius = new Avalonia.CornerRadius(10),
                        BorderThickness = new Avalonia.Thickness(0),
                        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                        Background = new Avalonia.Media.LinearGradientBrush
                        {
                            StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Absolute),
                            EndPoint = new Avalonia.RelativePoint(1, 1, Avalonia.RelativeUnit.Absolute),
                            GradientStops = new Avalonia.Media.GradientStops
                            {
                                new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#E53935"), 0.0),
                                new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#C62828"), 1.0)
                            }
                        },
                        Effect = new Avalonia.Media.DropShadowEffect
                        {
                            Color = Avalonia.Media.Color.Parse("#C62828"),
                            OffsetX = 0,
                            OffsetY = 3,
                            BlurRadius = 10,
                            Opacity = 0.25
                        },
                        Content = new Avalonia.Controls.TextBlock
                        {
                            Text = "Yes, Remove",
                            FontFamily = new Avalonia.Media.FontFamily("Manrope"),
                            FontSize = 11,
                            FontWeight = Avalonia.Media.FontWeight.Bold,
                            Foreground = Avalonia.Media.Brushes.White,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                        }
                    };
                    // This is the only handler that sets the result to true.
                    removeButton.Click += (s, e) =>
                    {
                        result = true;
                        dialog.Close();
                    };
                    
                    // Cancel is added before Remove in the right-aligned row, so Remove ends up at
                    // the far right.
                    var cancelButton = new Avalonia.Controls.Button
                    {
                        Width = 90,
                        Padding = new Avalonia.Thickness(0, 10),
                        CornerRadius = new Avalonia.CornerRadius(10),
                        BorderThickness = new Avalonia.Thickness(1.0),
                        BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#40B0C0D0")),
                        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                        Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#C0FFFFFF")),
                        Effect = new Avalonia.Media.DropShadowEffect
                        {
                            Color = Avalonia.Media.Color.Parse("#304060"),
                            OffsetX = 0,
                            OffsetY = 2,
                            BlurRadius = 8,
                            Opacity = 0.08
                        },
                        Content = new Avalonia.Controls.TextBlock
                        {
                            Text = "Cancel",
                            FontFamily = new Avalonia.Media.FontFamily("Manrope"),
                            FontSize = 11,
                            FontWeight = Avalonia.Media.FontWeight.Bold,
                            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#3A4A6C")),
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                        }
                    };
                    // Cancel sets the result to false explicitly before closing, as the close
                    // button does.
                    cancelButton.Click += (s, e) =>
                    {
                        result = false;
                        dialog.Close();
                    };
                    
                    // Body row
                    var body = new Avalonia.Controls.Border
                    {
                        Child = new Avalonia.Controls.StackPanel
                        {
                            Margin = new Avalonia.Thickness(24, 20, 24, 20),
                            Spacing = 20,
                            Children =
                            {
                                new Avalonia.Controls.TextBlock
                                {
                                    Text = "Are you sure you want to remove all analysis tools from your chart?",
                                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                    FontFamily = new Avalonia.Media.FontFamily("Manrope"),
                                    FontSize = 12.5,
                                    FontWeight = Avalonia.Media.FontWeight.Medium,
                                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#2A3A5C")),
                                    LineHeight = 20
                                },
                                new Avalonia.Controls.StackPanel
                                {
                                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                                    Spacing = 10,
                                    Children =
                                    {
                                        cancelButton,
                                        removeButton
                                    }
                                }
                            }
                        }
                    };
                    
                    // The body takes the star row, under the header.
                    Avalonia.Controls.Grid.SetRow(body, 1);
                    
                    grid.Children.Add(header);
                    grid.Children.Add(body);
                    
                    mainBorder.Child = grid;
                    // The main border is added after the backdrop, so it draws over the acrylic
                    // layer.
                    root.Children.Add(mainBorder);
                    
                    // Overlay a bright top rim highlight
                    var rimBorder = new Avalonia.Controls.Border
                    {
                        Background = Avalonia.Media.Brushes.Transparent,
                        BorderThickness = new Avalonia.Thickness(0, 1.5, 0, 0),
                        BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#60FFFFFF")),
                        CornerRadius = new Avalonia.CornerRadius(18),
                        Margin = new Avalonia.Thickness(4),
                        IsHitTestVisible = false
                    };
                    // Added last, so the rim line draws over everything else but never takes
                    // clicks.
                    root.Children.Add(rimBorder);
                    
                    dialog.Content = root;
                    
                    // The owner is the main window under a classic desktop lifetime.
                    var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
                    if (mainWindow != null)
                    {
                        await dialog.ShowDialog(mainWindow);
                    }
                    else
                    {
                        // Without a main window, a newly created Window is passed as the owner.
                        await dialog.ShowDialog(new Avalonia.Controls.Window());
                    }
                    // This is reached only after ShowDialog's task completes, that is after the
                    // dialog has closed, so it returns the final choice.
                    return result;
                });
                
                if (confirmed)
                {
                    // Only a confirmed dialog sends RemoveReadings; cancelling or closing sends
                    // nothing.
                    _bridge.SendToolbarAction(ChartToolbarAction.RemoveReadings, null);
                }
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Creates a clean model for saving (without runtime properties)
        /// </summary>
        /// <summary>
        /// Makes the e-mail compose window with its subject (ToolbarItemViewModel.Mail.cs).
        /// </summary>
        partial void CreateComposeEmailWindow(ref Avalonia.Controls.Window? window, string subject);

        /// <summary>
        /// Redraws a chart window of the ChartView kind and recalculates its indicators
        /// (ToolbarItemViewModel.ChartView.cs); sets <paramref name="refreshed"/> when it was one.
        /// </summary>
        partial void RefreshLegacyChartView(object? content, ref bool refreshed);

        /// <summary>
        /// Builds a new model tree recursively; a null Children list stays null. Hidden children
        /// were dropped at construction, so they are missing from the result. The overridden
        /// Description and a forced Selectable are written back. IsDimmed and IsLastClicked are
        /// runtime state and are not saved.
        /// </summary>
        public ToolbarItemModel ToModel()
        {
            return new ToolbarItemModel
            {
                Id = Id,
                Title = Title,
                Description = Description,
                Icon = Icon,
                TextColor = TextColor,
                IconColor = IconColor,
                TextVisible = TextVisible,
                IconVisible = IconVisible,
                Type = Type,
                CommandName = CommandName,
                IsEnabled = IsEnabled,
                IsVisible = IsVisible,
                Selectable = IsSelectable,
                IsSelected = IsSelected,
                Order = Order,
                Children = Children?.Select(c => c.ToModel()).ToList()
            };
        }
    }
}
