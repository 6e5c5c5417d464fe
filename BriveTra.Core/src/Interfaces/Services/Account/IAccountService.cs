using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BriveTra.Core.Models.Account.Balance;
using BriveTra.Core.Models.Account.Parameters;
using BriveTra.Core.Models.Account.Profile;
using BriveTra.Core.Models.Common.Responses;
using BriveTra.Core.Models.Market.Symbols;
using BriveTra.Core.Models.ValueObject;

namespace BriveTra.Core.Interfaces.Services.Account;

/// <summary>
/// Defines operations for querying account-related information such as balance, general parameters, symbol parameters.
/// </summary>
public interface IAccountService
{
    /// <summary>
    /// Retrieves the current account balance information from the server.
    /// </summary>
    Task<ApiResponse<AccountBalance>> GetBalanceAsync(
        AccountId accountId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the account-wide general trading parameters.
    /// </summary>
    Task<ApiResponse<GeneralParameters>> GetGeneralParametersAsync(
        ClientId clientId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the account-specific symbol trading parameters for all available symbols.
    /// </summary>
    Task<ApiResponse<IEnumerable<BriveTra.Core.Models.Account.Parameters.SymbolParameters>>> GetSymbolParametersAsync(
        ClientId clientId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes the authenticated user's password by verifying the current password and applying the new password.
    /// </summary>
    Task<ApiResponse<bool>> ChangePasswordAsync(
        string oldPassword,
        string newPassword,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Initiates a password reset for the specified user account using their email address.
    /// </summary>
    Task<ApiResponse<bool>> ResetPasswordAsync(string email, CancellationToken cancellationToken = default);
}
