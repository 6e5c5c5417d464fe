/*
 * Reads the account state, its open positions, and a named symbol's specification.
 */
using GARVARIA.Domain.Models.Trading;
namespace GARVARIA.Application.Trading;

public interface IAccountProvider
{
    AccountState GetAccount();
    IReadOnlyCollection<Position> GetOpenPositions();
    SymbolSpec GetSymbol(string symbol);
}
