using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// Quote details of the symbol picked in Market Watch (header, flags, bid/ask with the day's range,
/// daily change), shown by the Market Watch details panel, which listens to PropertyChanged.
/// </summary>
public partial class DetailsViewModel : ObservableObject
{
    [ObservableProperty] private string _symbolHeaderText = string.Empty;
    [ObservableProperty] private Bitmap? _baseFlagImage;
    [ObservableProperty] private Bitmap? _quoteFlagImage;
    [ObservableProperty] private double _bidPrice;
    [ObservableProperty] private double _bidHigh;
    [ObservableProperty] private double _bidLow;
    [ObservableProperty] private double _askPrice;
    [ObservableProperty] private double _askHigh;
    [ObservableProperty] private double _askLow;
    [ObservableProperty] private double _dailyChangePercent;

    /// <summary>
    /// Flags are shown only when both currency flags of the pair are known.
    /// </summary>
    public bool HasFlagImages => BaseFlagImage != null && QuoteFlagImage != null;

    partial void OnBaseFlagImageChanged(Bitmap? value) => OnPropertyChanged(nameof(HasFlagImages));
    partial void OnQuoteFlagImageChanged(Bitmap? value) => OnPropertyChanged(nameof(HasFlagImages));
}
