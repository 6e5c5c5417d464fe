/*
 * Converts the broker client's account balance, cached positions and cached symbol data into the
 * domain's AccountState, Position and SymbolSpec values, casting the client's double fields to
 * decimal. Missing optional fields fall back to derived values or fixed defaults. Every call reads
 * the client again, and the only state kept is the client reference.
 */
using GARVARIA.Application.Trading;
using GARVARIA.Domain.Models.Trading;
using BriveTra.Client.TradeClient;

namespace GARVARIA.Infrastructure.Trading
{
    /// <summary>Adapts BriveTra account/position data (sync, cache-backed) to the strategy-layer surface.</summary>
    public sealed class BriveTraAccountProvider : IAccountProvider
    {
        private readonly BriveTraClient _client;

        public BriveTraAccountProvider(BriveTraClient client)
        {
            _client = client;
        }

        public AccountState GetAccount()
        {
            var summary = _client.Account.GetAccountBalance();
            var balance = (decimal)summary.Balance;
            // When equity is absent, the balance stands in for it.
            var equity = (decimal)(summary.Equity ?? summary.Balance);
            var used = (decimal)(summary.UsedMargin ?? 0);
            // A missing free margin is derived as equity minus used margin, for example 1000 - 200
            // = 800.
            var free = (decimal)(summary.FreeMargin ?? (double)(equity - used));
            var level = (decimal)(summary.MarginLevel ?? 0);
            return new AccountState(balance, equity, used, free, level);
        }

        public IReadOnlyCollection<Position> GetOpenPositions()
        {
            var list = new List<Position>();
            foreach (var p in _client.Trading.GetCachedPositions())
            {
                // The symbol cache's name wins, and the position's own name is used only when the
                // symbol is not cached.
                var symbolName = _client.MarketData.GetCachedSymbol(p.SymbolId)?.Name ?? p.SymbolName;
                var position = new Position
                {
                    Symbol = symbolName,
                    Side = p.Side == BriveTra.Core.Enums.EnSideType.Buy ? PositionSide.Buy : PositionSide.Sell,
                    Volume = (decimal)p.Amount,
                    EntryPrice = (decimal)p.OpenPrice,
                    StopLoss = p.StopLoss.HasValue ? (decimal)p.StopLoss.Value : null,
                    TakeProfit = p.TakeProfit.HasValue ? (decimal)p.TakeProfit.Value : null,
                    OpenedUtc = p.DateTime,
                };
                list.Add(position);
            }
            return list;
        }

        public SymbolSpec GetSymbol(string symbol)
        {
            var sym = _client.MarketData.GetCachedSymbolByName(symbol);
            if (sym is null)
            {
                // An unknown name gets a fixed five-digit spec under the requested name, so
                // callers never receive null.
                return new SymbolSpec(symbol, 0.00001m, 1m, 0.01m, 100m, 0.01m, 100000m, 5);
            }
            var @params = _client.Account.GetCachedSymbolParameters(sym.Id);
            var minVol = @params?.MinimumAmountPerDeal ?? 0.01;
            var maxVol = @params?.MaximumAmountPerDeal ?? 100;
            // The volume step is fixed and does not come from the symbol parameters.
            var step = (decimal)0.01;
            // A positive tick size is used as the point; otherwise it is 10^-Digits, so 3 digits
            // gives 0.001.
            var point = (decimal)(sym.TickSize > 0 ? sym.TickSize : Math.Pow(10, -sym.Digits));
            return new SymbolSpec(sym.Name, point, 1m, (decimal)minVol, (decimal)maxVol, step, (decimal)sym.ContractSize, sym.Digits);
        }
    }
}
