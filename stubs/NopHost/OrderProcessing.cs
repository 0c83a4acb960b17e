// Stands in for the nopCommerce host's order processing: place an order, mark it paid, refund it, cancel it, each
// changing the order as the host does and publishing the host's order events.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Events;

namespace NopHost;

public class PlaceOrderRequest
{
    public int StoreId { get; set; } = 1;
    public int CustomerId { get; set; }
    public int ProductId { get; set; }
    public int? CombinationId { get; set; }
    public int Quantity { get; set; } = 1;
    public string CurrencyCode { get; set; }
    public string PaymentMethodSystemName { get; set; }
    public decimal Discount { get; set; }
    public decimal Shipping { get; set; }
    public string GiftCardCode { get; set; }
}

public class OrderProcessing(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository,
    IRepository<OrderNote> orderNoteRepository, IRepository<Product> productRepository,
    IRepository<ProductAttributeCombination> combinationRepository, IRepository<Customer> customerRepository,
    IRepository<Currency> currencyRepository, IRepository<GiftCard> giftCardRepository,
    IRepository<GiftCardUsageHistory> giftCardUsageRepository, IEventPublisher eventPublisher)
{
    /// <summary>The one tax rate of the demo shop, on products with a tax category and on shipping.</summary>
    public const decimal TaxRate = 0.20m;

    public async Task<Order> PlaceOrderAsync(PlaceOrderRequest request, bool publishEvent = true)
    {
        var customer = await customerRepository.GetByIdAsync(request.CustomerId)
            ?? throw new ArgumentException($"No customer {request.CustomerId}");
        var combination = request.CombinationId is > 0
            ? await combinationRepository.GetByIdAsync(request.CombinationId) : null;
        var product = await productRepository.GetByIdAsync(combination?.ProductId ?? request.ProductId)
            ?? throw new ArgumentException($"No product {request.ProductId}");
        var currency = currencyRepository.Table.FirstOrDefault(c => c.CurrencyCode == request.CurrencyCode)
            ?? currencyRepository.Table.OrderBy(c => c.DisplayOrder).First();

        // Tax here is a fixed 20% on taxable items and on all shipping, rounded to cents, so 10.00
        // becomes 12.00; nopCommerce instead takes each rate from its tax provider.
        decimal WithTax(decimal amount, bool taxable) => taxable ? Math.Round(amount * (1 + TaxRate), 2) : amount;
        var taxable = product.TaxCategoryId > 0;
        var quantity = Math.Max(1, request.Quantity);
        var unitPrice = combination?.OverriddenPrice ?? product.Price;
        var itemExclTax = unitPrice * quantity;
        var itemInclTax = WithTax(itemExclTax, taxable);
        var discountInclTax = Math.Min(Math.Max(0, request.Discount), itemInclTax);
        var discountExclTax = taxable ? Math.Round(discountInclTax / (1 + TaxRate), 2) : discountInclTax;
        var shippingExclTax = Math.Max(0, request.Shipping);
        var shippingInclTax = WithTax(shippingExclTax, true);
        var totalExclTax = itemExclTax - discountExclTax + shippingExclTax;
        var total = itemInclTax - discountInclTax + shippingInclTax;

        var giftCard = string.IsNullOrWhiteSpace(request.GiftCardCode) ? null
            : giftCardRepository.Table.FirstOrDefault(card => card.GiftCardCouponCode == request.GiftCardCode.Trim());
        var giftCardUsed = giftCard == null ? 0
            : Math.Min(total, giftCard.Amount - giftCardUsageRepository.Table
                .Where(usage => usage.GiftCardId == giftCard.Id).Select(usage => usage.UsedValue).ToList().Sum());

        // The shipping method is the fixed value "Ground" whenever there is shipping, while
        // nopCommerce stores the option the customer chose.
        var order = new Order
        {
            OrderGuid = Guid.NewGuid(),
            StoreId = request.StoreId,
            CustomerId = customer.Id,
            BillingAddressId = customer.BillingAddressId ?? 0,
            ShippingAddressId = shippingExclTax > 0 ? customer.ShippingAddressId ?? customer.BillingAddressId : null,
            ShippingMethod = shippingExclTax > 0 ? "Ground" : null,
            OrderStatusId = (int)OrderStatus.Pending,
            PaymentStatusId = (int)PaymentStatus.Pending,
            PaymentMethodSystemName = request.PaymentMethodSystemName,
            CustomerCurrencyCode = currency.CurrencyCode,
            CurrencyRate = currency.Rate,
            OrderSubtotalExclTax = itemExclTax,
            OrderSubtotalInclTax = itemInclTax,
            OrderSubTotalDiscountExclTax = discountExclTax,
            OrderSubTotalDiscountInclTax = discountInclTax,
            OrderShippingExclTax = shippingExclTax,
            OrderShippingInclTax = shippingInclTax,
            OrderTax = total - totalExclTax,
            OrderTotal = total - Math.Max(0, giftCardUsed),
            CreatedOnUtc = DateTime.UtcNow
        };
        await orderRepository.InsertAsync(order, false);
        order.CustomOrderNumber = order.Id.ToString();
        await orderRepository.UpdateAsync(order, false);

        await orderItemRepository.InsertAsync(new OrderItem
        {
            OrderItemGuid = Guid.NewGuid(),
            OrderId = order.Id,
            ProductId = product.Id,
            Quantity = quantity,
            UnitPriceExclTax = unitPrice,
            UnitPriceInclTax = WithTax(unitPrice, taxable),
            PriceExclTax = itemExclTax,
            PriceInclTax = itemInclTax,
            AttributesXml = combination?.AttributesXml,
            AttributeDescription = combination == null ? null : DemoShop.DescribeCombination(combination)
        }, false);

        if (giftCardUsed > 0)
            await giftCardUsageRepository.InsertAsync(new GiftCardUsageHistory
            {
                GiftCardId = giftCard!.Id,
                UsedWithOrderId = order.Id,
                UsedValue = giftCardUsed,
                CreatedOnUtc = DateTime.UtcNow
            }, false);

        await AddNoteAsync(order, "Order placed");
        if (publishEvent)
            await eventPublisher.PublishAsync(new OrderPlacedEvent(order));

        return order;
    }

    /// <returns>null when done, else why it can't be done</returns>
    public async Task<string> MarkAsPaidAsync(Order order)
    {
        if (order.OrderStatus == OrderStatus.Cancelled
            || order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.PartiallyRefunded or PaymentStatus.Voided)
            return "The order can't be marked as paid";

        order.PaymentStatus = PaymentStatus.Paid;
        order.PaidDateUtc = DateTime.UtcNow;
        await orderRepository.UpdateAsync(order, false);
        await AddNoteAsync(order, "Order has been marked as paid");

        await CheckOrderStatusAsync(order);
        await eventPublisher.PublishAsync(new OrderPaidEvent(order));
        return null;
    }

    /// <param name="amount">the amount to refund; null refunds the whole order</param>
    public async Task<string> RefundAsync(Order order, decimal? amount)
    {
        // No payment method is asked to move money here; nopCommerce's online refund first has the
        // order's payment plug-in make the refund.
        var refundable = order.OrderTotal - order.RefundedAmount;
        if (amount == null && (order.PaymentStatus != PaymentStatus.Paid || order.RefundedAmount > 0 || order.OrderTotal == 0))
            return "The order can't be refunded";
        if (amount != null && (order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.PartiallyRefunded)
                               || amount <= 0 || amount > refundable))
            return $"The order can't be partially refunded by {amount} (refundable {refundable})";

        var amountToRefund = amount ?? order.OrderTotal;
        order.RefundedAmount += amountToRefund;
        order.PaymentStatus = amount == null || order.RefundedAmount >= order.OrderTotal
            ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
        await orderRepository.UpdateAsync(order, false);
        await AddNoteAsync(order, amount == null
            ? $"Order has been marked as refunded. Amount = {amountToRefund:0.00}"
            : $"Order has been marked as partially refunded. Amount = {amountToRefund:0.00}");

        await CheckOrderStatusAsync(order);
        await eventPublisher.PublishAsync(new OrderRefundedEvent(order, amountToRefund));
        return null;
    }

    /// <summary>
    /// Only the status changes here. nopCommerce's cancel also puts stock back and returns redeemed
    /// reward points.
    /// </summary>
    public async Task<string> CancelAsync(Order order)
    {
        if (order.OrderStatus == OrderStatus.Cancelled)
            return "The order is already cancelled";

        await SetOrderStatusAsync(order, OrderStatus.Cancelled);
        return null;
    }

    private async Task CheckOrderStatusAsync(Order order)
    {
        if (order.OrderStatus == OrderStatus.Pending && order.PaymentStatus is PaymentStatus.Authorized or PaymentStatus.Paid)
            await SetOrderStatusAsync(order, OrderStatus.Processing);
    }

    private async Task SetOrderStatusAsync(Order order, OrderStatus status)
    {
        var previous = order.OrderStatus;
        if (previous == status)
            return;

        order.OrderStatus = status;
        await orderRepository.UpdateAsync(order, false);
        await AddNoteAsync(order, $"Order status has been changed to {status}");
        await eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, previous));
    }

    private Task AddNoteAsync(Order order, string note) => orderNoteRepository.InsertAsync(new OrderNote
    {
        OrderId = order.Id,
        Note = note,
        DisplayToCustomer = false,
        CreatedOnUtc = DateTime.UtcNow
    }, false);
}
