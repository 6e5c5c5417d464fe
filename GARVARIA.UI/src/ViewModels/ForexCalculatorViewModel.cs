using System.Globalization;
using BriveTra.Core.Enums;
using BriveTra.Core.Models.Trading.Positions;
using BriveTra.Trading.Calculations;
using BriveTra.Trading.Positions;
using BriveTra.Trading.Symbols;
using BriveTra.Utilities.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GARVARIA.UI.ViewModels;

/// <summary>
/// The Forex Calculator behind ForexCalculatorWindow: for a symbol, side, volume, open and close
/// price, the margin (MarginCalculator), the profit (ProfitCalculator) and the value of one pip
/// (MathHelper.CalculatePipValue), from the symbol's data and the client's terms for it; the margin
/// through the trade panel's PositionCalculator, the profit's prices taken the way it takes them.
/// </summary>
public partial class ForexCalculatorViewModel : ObservableObject
{
    private static readonly CultureInfo Cult = CultureInfo.InvariantCulture;

    public ForexCalculatorViewModel()
    {
        SymbolNames = SymbolRepository.Instance.GetAll().Select(s => s.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        CalculateCommand = new RelayCommand(Calculate);
    }

    public IReadOnlyList<string> SymbolNames { get; }
    public IReadOnlyList<string> Sides { get; } = new[] { "Buy", "Sell" };
    public IRelayCommand CalculateCommand { get; }

    [ObservableProperty] private string? _symbolName;
    [ObservableProperty] private string _side = "Buy";
    [ObservableProperty] private string _volume = "1";
    [ObservableProperty] private string _openPrice = string.Empty;
    [ObservableProperty] private string _closePrice = string.Empty;
    [ObservableProperty] private string _margin = string.Empty;
    [ObservableProperty] private string _profit = string.Empty;
    [ObservableProperty] private string _pipValue = string.Empty;
    [ObservableProperty] private string _message = string.Empty;

    /// <summary>A chosen symbol fills in its current prices: open at the side's price, close at the other.</summary>
    partial void OnSymbolNameChanged(string? value)
    {
        var symbol = SymbolRepository.Instance.GetByName(value ?? string.Empty);
        if (symbol == null)
            return;
        var buy = Side == "Buy";
        OpenPrice = (buy ? symbol.Ask : symbol.Bid).ToString("F" + symbol.Digits, Cult);
        ClosePrice = (buy ? symbol.Bid : symbol.Ask).ToString("F" + symbol.Digits, Cult);
    }

    public void Calculate()
    {
        Margin = Profit = PipValue = Message = string.Empty;
        var symbol = SymbolRepository.Instance.GetByName(SymbolName ?? string.Empty);
        if (symbol == null)
        {
            Message = "Choose a symbol.";
            return;
        }
        if (!double.TryParse(Volume, NumberStyles.Float, Cult, out var volume) || volume <= 0)
        {
            Message = "Enter a volume above zero.";
            return;
        }
        if (!double.TryParse(OpenPrice, NumberStyles.Float, Cult, out var open) || open <= 0
            || !double.TryParse(ClosePrice, NumberStyles.Float, Cult, out var close) || close <= 0)
        {
            Message = "Enter the open and close prices.";
            return;
        }

        var side = Side == "Sell" ? EnSideType.Sell : EnSideType.Buy;
        var terms = SymbolParametersCache.Instance.Get(symbol.Id);
        var reference = SymbolRepository.Instance.Get(symbol.ReferenceSymbolId);
        var referenceTerms = SymbolParametersCache.Instance.Get(symbol.ReferenceSymbolId);
        var profitCalculator = new ProfitCalculator();

        // Profit: the reference prices are neutral (1) without a reference symbol and its terms;
        // the estimated close commission is taken off, as on the trade panel.
        double referenceBid = 1, referenceAsk = 1;
        if (reference != null && referenceTerms != null)
        {
            referenceBid = reference.Bid;
            referenceAsk = profitCalculator.CalculateAskWithSpread(referenceTerms.SpreadType, referenceTerms.SpreadValue, reference.Digits, reference.Bid, reference.Ask);
        }
        var commission = terms == null ? 0 : profitCalculator.CalculateCloseCommission(terms.CloseCommissionType, terms.CloseCommissionValue ?? 0,
            symbol.ContractSize, volume, close, side == EnSideType.Buy ? referenceBid : referenceAsk, symbol.ReferenceSymbolCalculationType);
        Profit = profitCalculator.CalculateProfitLoss(side, open, close, volume, symbol.ContractSize, commission, 0,
            symbol.CalculationType, symbol.ReferenceSymbolCalculationType, referenceBid, referenceAsk).ToString("F2", Cult);

        // Pip value: the profit of a one-pip move in the trade's favour.
        var pip = MathHelper.CalculatePipValue(symbol.Digits);
        PipValue = Math.Abs(profitCalculator.CalculateProfitLoss(side, open, side == EnSideType.Buy ? open + pip : open - pip, volume, symbol.ContractSize, 0, 0,
            symbol.CalculationType, symbol.ReferenceSymbolCalculationType, referenceBid, referenceAsk)).ToString("F2", Cult);

        // Margin: the trade panel's own calculation for a position of this side, volume and open price.
        if (terms == null)
        {
            Message = "No margin terms for this symbol.";
            return;
        }
        var position = new Position { Side = side, Amount = volume, OpenPrice = open };
        new PositionCalculator(profitCalculator, new MarginCalculator(), SymbolRepository.Instance)
            .CalculatePositionMargin(position, symbol, terms, reference, referenceTerms);
        Margin = position.UsedMargin.ToString("F2", Cult);
    }
}
