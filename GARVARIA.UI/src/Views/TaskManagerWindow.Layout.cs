/*
 * Builds the task manager window in code. InitializeComponent sets the window's size and chrome,
 * docks the title bar and header at the top and the status line at the bottom, and fills the rest
 * with a TabControl. Section creates each value TextBlock and passes it to a lambda that stores it
 * in the matching field, so the fields hold real controls only after InitializeComponent has run.
 * The GPU loaders hand their result to ApplyGpuInfo, which writes it on the UI thread.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace GARVARIA.UI.Views;

/// <summary>
/// The task manager's view, built in code (its .axaml is lost): a title bar with Refresh, Export and
/// Close, the header figures, one tab per group of figures (the named TextBlocks the code behind
/// fills), the threads, modules and devices grids, and the status line.
/// </summary>
public partial class TaskManagerWindow
{
    /// <summary>
    /// These fields are declared with null! because InitializeComponent or BuildHeader assigns
    /// them; reading one earlier yields null.
    /// </summary>
    private TextBlock ProcessNameText = null!, CpuUsageText = null!, MemoryUsageText = null!, ThreadCountText = null!,
        HandleCountText = null!, NetworkSpeedText = null!, StatusText = null!;

    /// <summary>
    /// Each group of fields belongs to one tab and is filled by that tab's Section lambdas.
    /// </summary>
    private TextBlock PerfProcessNameText = null!, ProcessIdText = null!, ProcessStartTimeText = null!, UptimeText = null!,
        BasePriorityText = null!, RespondingText = null!, HandleCountDetailText = null!, PerfPlatformText = null!,
        PerfMachineNameText = null!, PerfOsVersionText = null!, PerfRuntimeText = null!, PerfArchText = null!,
        PerfProcessorCountText = null!, PerfSystemRamText = null!;

    private TextBlock CpuProcessorNameText = null!, CpuLogicalCoresText = null!, CpuArchitectureText = null!,
        CpuIs64BitText = null!, CpuIs64BitProcText = null!, CurrentCpuUsageText = null!, TotalCpuTimeText = null!,
        UserCpuTimeText = null!, PrivilegedCpuTimeText = null!, CpuPriorityClassText = null!, CpuThreadCountText = null!,
        CpuAffinityText = null!;

    private TextBlock WorkingSetText = null!, PeakWorkingSetText = null!, PrivateBytesText = null!,
        VirtualMemorySizeText = null!, PagedMemoryText = null!, NonpagedMemoryText = null!, PageFaultsText = null!,
        GCTotalMemoryText = null!, Gen0CollectionsText = null!, Gen1CollectionsText = null!, Gen2CollectionsText = null!,
        AllocatedMemoryText = null!, GCModeText = null!, MemSystemTotalText = null!, MemGcInfoText = null!;

    private TextBlock GpuNameText = null!, GpuVendorText = null!, GpuVramText = null!, GpuDriverText = null!,
        GpuApiText = null!, GpuResolutionText = null!, GpuUsageText = null!, GpuUtilizationText = null!,
        GpuMemoryUsedText = null!, GpuTemperatureText = null!;

    private TextBlock NetInterfaceNameText = null!, NetInterfaceTypeText = null!, NetIpAddressText = null!,
        NetSubnetText = null!, NetMacAddressText = null!, NetLinkSpeedText = null!, NetDownloadSpeedText = null!,
        NetUploadSpeedText = null!, NetPeakDownText = null!, NetPeakUpText = null!, NetTotalDownloadText = null!,
        NetTotalUploadText = null!, NetSessionDurationText = null!;

    private TextBlock DevCurrentDeviceText = null!, DevOsVersionText = null!, DevAccountIdText = null!,
        DevAccountHolderText = null!, DevServerText = null!, DevLoginTimeText = null!, DevAccountModeText = null!;

    /// <summary>
    /// The threads and modules columns bind by string path to ThreadDetailInfo and ModuleInfo
    /// property names, so renaming one of those properties leaves its column blank without raising
    /// an error.
    /// </summary>
    private DataGrid ThreadsDataGrid = null!, ModulesDataGrid = null!, DevicesDataGrid = null!;

    /// <summary>
    /// DockPanel docks children in the order they are added, and the last child, the tabs, fills
    /// what is left. The status line is therefore added before the tabs so that it claims the
    /// bottom edge first. SystemDecorations.BorderOnly removes the system title bar, so the custom
    /// bar supplies dragging and closing. SetDeviceInfo runs last because it needs the Dev fields
    /// that the Devices Section has just assigned.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Monitoring";
        Width = 900;
        Height = 640;
        MinWidth = 700;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SystemDecorations = SystemDecorations.BorderOnly;
        Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://GARVARIA.UI/Assets/avalonia-logo.ico")));

        var root = new DockPanel();

        var titleBar = BuildTitleBar();
        DockPanel.SetDock(titleBar, Avalonia.Controls.Dock.Top);
        root.Children.Add(titleBar);

        var header = BuildHeader();
        DockPanel.SetDock(header, Avalonia.Controls.Dock.Top);
        root.Children.Add(header);

        StatusText = new TextBlock { Text = "Loading...", FontSize = 11, Opacity = 0.75, Margin = new Thickness(12, 4) };
        DockPanel.SetDock(StatusText, Avalonia.Controls.Dock.Bottom);
        root.Children.Add(StatusText);

        ThreadsDataGrid = Grid(("ID", "Id"), ("State", "State"), ("Priority", "Priority"), ("Wait reason", "WaitReason"),
            ("CPU time", "CpuTime"), ("CPU", "CpuUsage"), ("Started", "StartTime"), ("Context switches", "ContextSwitches"));
        ModulesDataGrid = Grid(("Module", "ModuleName"), ("Size", "Size"), ("Version", "Version"), ("Base", "BaseAddress"),
            ("Entry point", "EntryPoint"), ("Path", "FilePath"));
        DevicesDataGrid = Grid();

        var tabs = new TabControl
        {
            Margin = new Thickness(8, 0),
            Items =
            {
                Tab("Performance", Section(
                    ("Process", t => PerfProcessNameText = t), ("Process ID", t => ProcessIdText = t),
                    ("Started", t => ProcessStartTimeText = t), ("Uptime", t => UptimeText = t),
                    ("Base priority", t => BasePriorityText = t), ("Responding", t => RespondingText = t),
                    ("Handles", t => HandleCountDetailText = t), ("Platform", t => PerfPlatformText = t),
                    ("Machine", t => PerfMachineNameText = t), ("OS", t => PerfOsVersionText = t),
                    ("Runtime", t => PerfRuntimeText = t), ("Architecture", t => PerfArchText = t),
                    ("Processors", t => PerfProcessorCountText = t), ("System RAM", t => PerfSystemRamText = t))),
                Tab("CPU", Section(
                    ("Processor", t => CpuProcessorNameText = t), ("Logical cores", t => CpuLogicalCoresText = t),
                    ("Architecture", t => CpuArchitectureText = t), ("64-bit OS", t => CpuIs64BitText = t),
                    ("64-bit process", t => CpuIs64BitProcText = t), ("CPU usage", t => CurrentCpuUsageText = t),
                    ("Total CPU time", t => TotalCpuTimeText = t), ("User CPU time", t => UserCpuTimeText = t),
                    ("Privileged CPU time", t => PrivilegedCpuTimeText = t), ("Priority class", t => CpuPriorityClassText = t),
                    ("Threads", t => CpuThreadCountText = t), ("Affinity", t => CpuAffinityText = t))),
                Tab("Memory", Section(
                    ("Working set", t => WorkingSetText = t), ("Peak working set", t => PeakWorkingSetText = t),
                    ("Private bytes", t => PrivateBytesText = t), ("Virtual memory", t => VirtualMemorySizeText = t),
                    ("Paged memory", t => PagedMemoryText = t), ("Nonpaged memory", t => NonpagedMemoryText = t),
                    ("Page faults", t => PageFaultsText = t), ("GC heap", t => GCTotalMemoryText = t),
                    ("Gen 0 collections", t => Gen0CollectionsText = t), ("Gen 1 collections", t => Gen1CollectionsText = t),
                    ("Gen 2 collections", t => Gen2CollectionsText = t), ("Allocated since open", t => AllocatedMemoryText = t),
                    ("GC mode", t => GCModeText = t), ("System memory", t => MemSystemTotalText = t),
                    ("GC info", t => MemGcInfoText = t))),
                Tab("GPU", Section(
                    ("Name", t => GpuNameText = t), ("Vendor", t => GpuVendorText = t), ("VRAM", t => GpuVramText = t),
                    ("Driver", t => GpuDriverText = t), ("API", t => GpuApiText = t), ("Resolution", t => GpuResolutionText = t),
                    ("Usage", t => GpuUsageText = t), ("Utilization", t => GpuUtilizationText = t),
                    ("Memory used", t => GpuMemoryUsedText = t), ("Temperature", t => GpuTemperatureText = t))),
                Tab("Network", Section(
                    ("Interface", t => NetInterfaceNameText = t), ("Type", t => NetInterfaceTypeText = t),
                    ("IP address", t => NetIpAddressText = t), ("Subnet", t => NetSubnetText = t),
                    ("MAC address", t => NetMacAddressText = t), ("Link speed", t => NetLinkSpeedText = t),
                    ("Download", t => NetDownloadSpeedText = t), ("Upload", t => NetUploadSpeedText = t),
                    ("Peak download", t => NetPeakDownText = t), ("Peak upload", t => NetPeakUpText = t),
                    ("Downloaded (session)", t => NetTotalDownloadText = t), ("Uploaded (session)", t => NetTotalUploadText = t),
                    ("Session", t => NetSessionDurationText = t))),
                Tab("Threads", ThreadsDataGrid),
                Tab("Modules", ModulesDataGrid),
                Tab("Devices", new DockPanel
                {
                    Children =
                    {
                        Docked(Section(
                            ("This device", t => DevCurrentDeviceText = t), ("OS", t => DevOsVersionText = t),
                            ("Account", t => DevAccountIdText = t), ("Account holder", t => DevAccountHolderText = t),
                            ("Server", t => DevServerText = t), ("Login time", t => DevLoginTimeText = t),
                            ("Account mode", t => DevAccountModeText = t))),
                        DevicesDataGrid
                    }
                }),
            }
        };
        root.Children.Add(tabs);

        Content = new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.Parse("#40808080")),
            Child = root
        };

        SetDeviceInfo();
    }

    /// <summary>
    /// Wires the Refresh, Export and Close handlers. With no system title bar, this is the window's
    /// only close button and drag area.
    /// </summary>
    private Control BuildTitleBar()
    {
        var refresh = new Button { Content = "Refresh", Padding = new Thickness(10, 3) };
        refresh.Click += RefreshButton_Click;
        var export = new Button { Content = "Export", Padding = new Thickness(10, 3) };
        export.Click += ExportButton_Click;
        var close = new Button { Content = "✕", Padding = new Thickness(8, 3) };
        close.Click += CloseButton_Click;

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { refresh, export, close } };
        // The buttons are added first and docked right, so the title, as the last child, fills the
        // remaining width.
        DockPanel.SetDock(buttons, Avalonia.Controls.Dock.Right);

        // A Transparent background, unlike a null one, makes the empty parts of the bar
        // hit-testable, so PointerPressed fires anywhere on it for dragging.
        var bar = new DockPanel
        {
            Background = Brushes.Transparent,
            Margin = new Thickness(12, 8),
            Children =
            {
                buttons,
                new TextBlock { Text = "Monitoring", FontSize = 15, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center }
            }
        };
        bar.PointerPressed += OnTitleBarPointerPressed;
        return bar;
    }

    /// <summary>
    /// Assigns the header fields inline through assignment expressions. The five columns hold one
    /// figure each.
    /// </summary>
    private Control BuildHeader()
    {
        ProcessNameText = new TextBlock { FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        var figures = new UniformGrid { Columns = 5 };
        figures.Children.Add(Figure("CPU", CpuUsageText = Value()));
        figures.Children.Add(Figure("Memory", MemoryUsageText = Value()));
        figures.Children.Add(Figure("Threads", ThreadCountText = Value()));
        figures.Children.Add(Figure("Handles", HandleCountText = Value()));
        figures.Children.Add(Figure("Network", NetworkSpeedText = Value()));
        return new StackPanel { Margin = new Thickness(12, 0, 12, 8), Children = { ProcessNameText, figures } };
    }

    private static Control Figure(string label, TextBlock value) => new StackPanel
    {
        Children = { new TextBlock { Text = label, FontSize = 11, Opacity = 0.7 }, value }
    };

    /// <summary>
    /// Each value shows the "—" placeholder until code elsewhere writes a figure into it.
    /// </summary>
    private static TextBlock Value() => new() { Text = "—", FontSize = 16, FontWeight = FontWeight.SemiBold };

    private static TabItem Tab(string header, Control content) => new() { Header = header, Content = content, FontSize = 14 };

    /// <summary>
    /// Docking the Devices section to the top lets DevicesDataGrid, the DockPanel's last child,
    /// fill the space below it.
    /// </summary>
    private static Control Docked(Control control)
    {
        DockPanel.SetDock(control, Avalonia.Controls.Dock.Top);
        return control;
    }

    /// <summary>A two-column list of labelled values; each value TextBlock is handed to its setter.</summary>
    private static Control Section(params (string Label, Action<TextBlock> Assign)[] rows)
    {
        // Labels get a fixed 200-pixel column and values take the rest, wrapping when they are
        // long.
        var grid = new Grid { Margin = new Thickness(8), ColumnDefinitions = new ColumnDefinitions("200,*") };
        // Creates one auto-height row per pair. For example, the Performance tab's 14 pairs give
        // rows 0 to 13.
        for (int i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var label = new TextBlock { Text = rows[i].Label, Opacity = 0.75, Margin = new Thickness(0, 3) };
            var value = new TextBlock { Text = "—", Margin = new Thickness(0, 3), TextWrapping = TextWrapping.Wrap };
            // The class's own Grid method hides the Avalonia type's name here, hence the fully
            // qualified Avalonia.Controls.Grid calls.
            Avalonia.Controls.Grid.SetRow(label, i);
            Avalonia.Controls.Grid.SetRow(value, i);
            Avalonia.Controls.Grid.SetColumn(value, 1);
            grid.Children.Add(label);
            grid.Children.Add(value);
            // The setter receives the same TextBlock that was placed in the grid, so writing to
            // the field updates the visible row.
            rows[i].Assign(value);
        }
        // The ScrollViewer keeps long sections reachable when the window is small.
        return new ScrollViewer { Content = grid };
    }

    /// <summary>
    /// Builds a read-only grid with exactly the given columns, since auto-generation is off. Called
    /// with no arguments, it returns a grid with no columns.
    /// </summary>
    private static DataGrid Grid(params (string Header, string Path)[] columns)
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserResizeColumns = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Margin = new Thickness(0, 4)
        };
        foreach (var (header, path) in columns)
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });
        return grid;
    }

    // ── GPU loaders (run on the thread pool by LoadGpuInfoAsync) ──

    private void LoadMacOSGpuInfo() => ApplyGpuInfo(GetGpuInfo());

    /// <summary>
    /// Each of the three platform loaders calls the same GetGpuInfo and passes its result to
    /// ApplyGpuInfo.
    /// </summary>
    private void LoadWindowsGpuInfo() => ApplyGpuInfo(GetGpuInfo());

    private void LoadLinuxGpuInfo() => ApplyGpuInfo(GetGpuInfo());

    /// <summary>
    /// Post queues the update on the UI thread without waiting, so the calling loader returns at
    /// once.
    /// </summary>
    private void ApplyGpuInfo(GpuInfoData data) => Dispatcher.UIThread.Post(() =>
    {
        // Only when both Name and Vendor are still "N/A" are the fields handed to SetGpuNA. If
        // just one of them was read, every field is written as read, with "N/A" left for the
        // unread ones.
        if (data.Name == "N/A" && data.Vendor == "N/A")
        {
            SetGpuNA();
            return;
        }
        GpuNameText.Text = data.Name;
        GpuVendorText.Text = data.Vendor;
        GpuVramText.Text = data.Vram;
        GpuDriverText.Text = data.Driver;
        GpuApiText.Text = data.Api;
        GpuResolutionText.Text = data.Resolution;
        GpuUsageText.Text = data.Utilization;
        GpuUtilizationText.Text = data.Utilization;
        GpuMemoryUsedText.Text = data.MemoryUsed;
        GpuTemperatureText.Text = data.Temperature;
    });

    /// <summary>The session's user name as the holder line shows it ("—" without a session).</summary>
    private static string FormatSessionUser(string? identity) =>
        string.IsNullOrWhiteSpace(identity) ? "—" : identity.Trim();
}
