/*
 * Sends orders asynchronously, and cancels or modifies by order id, with optional sl and tp
 * values.
 */
using GARVARIA.Domain.Models.Trading;

namespace GARVARIA.Application.Trading;

public interface IOrderSender
{
    Task<Order> SendAsync(Order order, CancellationToken ct = default);
    Task<bool> CancelAsync(Guid orderId, CancellationToken ct = default);
    Task<bool>  ModifyAsync(Guid orderId, decimal? sl, decimal? tp, CancellationToken ct = default);
}
