using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SageAccounting.Services;
using Nop.Core.Domain.Orders;
using Nop.Services.Events;

namespace MelveVo.Plugin.Misc.SageAccounting;

/// <summary>
/// Wires nopCommerce order events to the Sage export engine.
/// </summary>
public class OrderEventConsumer : IConsumer<OrderPlacedEvent>, IConsumer<OrderPaidEvent>,
    IConsumer<OrderRefundedEvent>, IConsumer<OrderStatusChangedEvent>
{
    #region Fields

    private readonly ISageAccountingService _sageAccountingService;

    #endregion

    #region Ctor

    public OrderEventConsumer(ISageAccountingService sageAccountingService)
    {
        _sageAccountingService = sageAccountingService;
    }

    #endregion

    #region Methods

    /// <summary>Passes a placed order to the Sage service.</summary>
    public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
    {
        await _sageAccountingService.HandleOrderPlacedAsync(eventMessage.Order);
    }

    /// <summary>Passes a paid order to the Sage service.</summary>
    public async Task HandleEventAsync(OrderPaidEvent eventMessage)
    {
        await _sageAccountingService.HandleOrderPaidAsync(eventMessage.Order);
    }

    /// <summary>Passes a refunded order and the refunded amount to the Sage service.</summary>
    public async Task HandleEventAsync(OrderRefundedEvent eventMessage)
    {
        await _sageAccountingService.HandleOrderRefundedAsync(eventMessage.Order, eventMessage.Amount);
    }

    /// <summary>Passes an order to the Sage service when it becomes cancelled.</summary>
    public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
    {
        if (eventMessage.Order?.OrderStatus == OrderStatus.Cancelled && eventMessage.PreviousOrderStatus != OrderStatus.Cancelled)
            await _sageAccountingService.HandleOrderCancelledAsync(eventMessage.Order);
    }

    #endregion
}
