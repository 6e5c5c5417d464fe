using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// One Market Watch column that the user can show or hide (column menu, saved column settings).
/// </summary>
public partial class ColumnOption : ObservableObject
{
    [ObservableProperty]
    private bool _isChecked;

    public ColumnOption(MarketWatchColumn key, string header)
    {
        Key = key;
        Header = header;
    }

    public MarketWatchColumn Key { get; }
    public string Header { get; }
}

public partial class SymbolsViewModel
{
    /// <summary>
    /// The dock proportions Market Watch had before it was floated, restored when it docks again.
    /// </summary>
    public class MarketWatchState
    {
        public double MarketWatchDockProportion { get; set; }
        public double LeftColumnProportion { get; set; }
        public double NavigatorDockProportion { get; set; }
    }

    public static string GetMarketWatchStateFilePath() => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        GARVARIA.Domain.Branding.Brand.AppDataFolder, "Config", "market-watch-state.json");
}
