/*
 * Turns the server's reply to a market order into an accept or reject decision and a reason the
 * user can read. IsAccepted asks GetRejectionReason for a reason and treats an empty one as
 * acceptance. It replaces funds-related rejections with a fixed message that includes the volume,
 * and can play a sound and show a toast.
 */
using System;

namespace GARVARIA.UI.Services;

public static class MarketOrderResponseGuard
{
    public static bool IsAccepted(
      BriveTra.Core.Models.Common.Responses.ApiResponse<BriveTra.Core.Models.Trading.Orders.NewMarketOrder>? response,
      string operation,
      out string rejectionReason,
      bool showToast = true,
      bool playSound = true,
      double? volume = null)
    {
        // rejectionReason is always assigned, and it is empty exactly when the method returns
        // true.
        rejectionReason = GetRejectionReason(response);
        if (string.IsNullOrWhiteSpace(rejectionReason))
            return true;

        if (IsInsufficientFunds(rejectionReason))
            rejectionReason = FormatInsufficientFundsMessage(operation, volume);

        if (playSound)
        {
            try { SoundService.Instance.PlaySound(SoundType.TradeRejected); }
            catch { }
        }
        if (showToast)
        {
            try { ToastService.Instance.ShowError(rejectionReason, $"{operation} Rejected"); }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// Checks in this order: no response, Success false, no order data, invalid order Id. A reply
    /// that passes all four gives an empty string, meaning accepted.
    /// </summary>
    private static string GetRejectionReason(
      BriveTra.Core.Models.Common.Responses.ApiResponse<BriveTra.Core.Models.Trading.Orders.NewMarketOrder>? response)
    {
        if (response == null)
            return "No response from trading server.";

        if (!response.Success)
            return NormalizeServerMessage(response.Message, "Trading server rejected the order.");

        if (response.Data == null)
            return NormalizeServerMessage(response.Message, "Trading server accepted the request but did not return order details.");

        if (!response.Data.Id.IsValid)
            return NormalizeServerMessage(response.Message, "Trading server did not assign a valid ticket number.");

        return string.Empty;
    }

    /// <summary>
    /// Case-insensitive substring test, so "Not enough money" and "INSUFFICIENT margin" both match.
    /// </summary>
    private static bool IsInsufficientFunds(string reason)
    {
        return reason.Contains("insufficient", StringComparison.OrdinalIgnoreCase)
          || reason.Contains("not enough money", StringComparison.OrdinalIgnoreCase)
          || reason.Contains("not enough funds", StringComparison.OrdinalIgnoreCase)
          || reason.Contains("no money", StringComparison.OrdinalIgnoreCase)
          || reason.Contains("no enough", StringComparison.OrdinalIgnoreCase);
    }

    private static string FormatInsufficientFundsMessage(string operation, double? volume)
    {
        // Volume appears only when it is positive, written with invariant culture and at most two
        // decimals: 1.50 becomes " with volume 1.5", while null or 0 leaves it out.
        string volumeInfo = volume.HasValue && volume.Value > 0
            ? $" with volume {volume.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}"
            : string.Empty;
        return $"{operation} request{volumeInfo} was rejected due to insufficient funds. Reduce the volume or deposit additional funds.";
    }

    private static string NormalizeServerMessage(string? serverMessage, string fallback)
    {
        if (string.IsNullOrWhiteSpace(serverMessage))
            return fallback;

        // A message containing "success" is replaced by the fallback. For example, Success true
        // with no Data and the message "Success" gives the missing-details text.
        if (serverMessage.Contains("success", StringComparison.OrdinalIgnoreCase))
            return fallback;

        return serverMessage;
    }
}
