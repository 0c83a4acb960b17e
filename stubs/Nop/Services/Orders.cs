// Stands in for the nopCommerce host: Nop.Services.Orders (orders, items, notes, gift cards, reward points).
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace Nop.Services.Orders;

public partial interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);

    /// <returns>the orders (not deleted) with the ids, in the order of the ids</returns>
    Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);

    Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);

    Task InsertOrderNoteAsync(OrderNote orderNote);

    /// <summary>Orders (not deleted), newest first; 0 / null filters are not applied</summary>
    Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0, int productId = 0,
        string paymentMethodSystemName = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        List<int> osIds = null, List<int> psIds = null, int pageIndex = 0, int pageSize = int.MaxValue);
}

public partial class OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository,
    IRepository<OrderNote> orderNoteRepository) : IOrderService
{
    public virtual Task<Order> GetOrderByIdAsync(int orderId) => orderRepository.GetByIdAsync(orderId);

    public virtual async Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds) =>
        (await orderRepository.GetByIdsAsync(orderIds ?? [])).Where(o => !o.Deleted).ToList();

    public virtual async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
        await orderItemRepository.Table.Where(i => i.OrderId == orderId).OrderBy(i => i.Id).ToListAsync();

    public virtual Task InsertOrderNoteAsync(OrderNote orderNote)
    {
        ArgumentNullException.ThrowIfNull(orderNote);
        return orderNoteRepository.InsertAsync(orderNote);
    }

    /// <summary>
    /// Only these filters exist here; nopCommerce's search also filters by vendor, warehouse,
    /// billing country, shipping status and billing details.
    /// </summary>
    public virtual async Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0, int productId = 0,
        string paymentMethodSystemName = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        List<int> osIds = null, List<int> psIds = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = orderRepository.Table.Where(o => !o.Deleted);
        if (storeId > 0)
            query = query.Where(o => o.StoreId == storeId);
        if (customerId > 0)
            query = query.Where(o => o.CustomerId == customerId);
        if (productId > 0)
            query = query.Where(o => orderItemRepository.Table.Any(i => i.OrderId == o.Id && i.ProductId == productId));
        if (!string.IsNullOrEmpty(paymentMethodSystemName))
            query = query.Where(o => o.PaymentMethodSystemName == paymentMethodSystemName);
        if (createdFromUtc.HasValue)
            query = query.Where(o => createdFromUtc.Value <= o.CreatedOnUtc);
        if (createdToUtc.HasValue)
            query = query.Where(o => createdToUtc.Value >= o.CreatedOnUtc);
        if (osIds != null && osIds.Any())
            query = query.Where(o => osIds.Contains(o.OrderStatusId));
        if (psIds != null && psIds.Any())
            query = query.Where(o => psIds.Contains(o.PaymentStatusId));

        // Orders created at the same time come out newest id first here; nopCommerce sorts by
        // creation time alone.
        return await query.OrderByDescending(o => o.CreatedOnUtc).ThenByDescending(o => o.Id).ToPagedListAsync(pageIndex, pageSize);
    }
}

public partial interface IGiftCardService
{
    Task<GiftCard> GetGiftCardByIdAsync(int giftCardId);

    /// <returns>the gift card amounts used with the order</returns>
    Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order);
}

public partial class GiftCardService(IRepository<GiftCard> giftCardRepository, IRepository<GiftCardUsageHistory> usageRepository)
    : IGiftCardService
{
    public virtual Task<GiftCard> GetGiftCardByIdAsync(int giftCardId) => giftCardRepository.GetByIdAsync(giftCardId);

    public virtual async Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        return await usageRepository.Table.Where(u => u.UsedWithOrderId == order.Id).OrderBy(u => u.Id).ToListAsync();
    }
}

public partial interface IRewardPointService
{
    Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryEntryId);
}

public partial class RewardPointService(IRepository<RewardPointsHistory> rewardPointsHistoryRepository) : IRewardPointService
{
    public virtual Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryEntryId) =>
        rewardPointsHistoryRepository.GetByIdAsync(rewardPointsHistoryEntryId);
}
