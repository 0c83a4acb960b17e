// Stands in for the nopCommerce host: Nop.Core.Domain.Orders and .Payments (orders, items, notes, gift cards, events).
using System.ComponentModel.DataAnnotations.Schema;
using Nop.Core.Domain.Payments;

namespace Nop.Core.Domain.Orders
{
    public enum OrderStatus
    {
        Pending = 10,
        Processing = 20,
        Complete = 30,
        Cancelled = 40
    }

    public partial class Order : BaseEntity
    {
        /// <summary>
        /// Order and payment status are kept but shipping status is not; nopCommerce's Order also
        /// has ShippingStatusId, CustomerLanguageId and many more columns.
        /// </summary>
        public Guid OrderGuid { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public int? PickupAddressId { get; set; }
        public bool PickupInStore { get; set; }
        public int OrderStatusId { get; set; }
        public int PaymentStatusId { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; }
        public string VatNumber { get; set; }
        public decimal OrderSubtotalInclTax { get; set; }
        public decimal OrderSubtotalExclTax { get; set; }
        public decimal OrderSubTotalDiscountInclTax { get; set; }
        public decimal OrderSubTotalDiscountExclTax { get; set; }
        public decimal OrderShippingInclTax { get; set; }
        public decimal OrderShippingExclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
        public decimal PaymentMethodAdditionalFeeExclTax { get; set; }
        public decimal OrderTax { get; set; }
        public decimal OrderDiscount { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public int? RedeemedRewardPointsEntryId { get; set; }
        public string CheckoutAttributeDescription { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string CaptureTransactionId { get; set; }
        public string ShippingMethod { get; set; }
        public DateTime? PaidDateUtc { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public string CustomOrderNumber { get; set; }

        [NotMapped]
        public OrderStatus OrderStatus
        {
            get => (OrderStatus)OrderStatusId;
            set => OrderStatusId = (int)value;
        }

        [NotMapped]
        public PaymentStatus PaymentStatus
        {
            get => (PaymentStatus)PaymentStatusId;
            set => PaymentStatusId = (int)value;
        }
    }

    public partial class OrderItem : BaseEntity
    {
        public Guid OrderItemGuid { get; set; }
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceInclTax { get; set; }
        public decimal UnitPriceExclTax { get; set; }
        public decimal PriceInclTax { get; set; }
        public decimal PriceExclTax { get; set; }
        public string AttributesXml { get; set; }
        public string AttributeDescription { get; set; }
    }

    public partial class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public partial class GiftCard : BaseEntity
    {
        /// <summary>
        /// nopCommerce's GiftCard also records GiftCardTypeId and recipient and sender details,
        /// which this one lacks.
        /// </summary>
        public string GiftCardCouponCode { get; set; }
        public decimal Amount { get; set; }
        public bool IsGiftCardActivated { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public partial class GiftCardUsageHistory : BaseEntity
    {
        public int GiftCardId { get; set; }
        public int UsedWithOrderId { get; set; }
        public decimal UsedValue { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public partial class OrderPlacedEvent(Order order)
    {
        public Order Order { get; } = order;
    }

    public partial class OrderPaidEvent(Order order)
    {
        public Order Order { get; } = order;
    }

    public partial class OrderRefundedEvent(Order order, decimal amount)
    {
        public Order Order { get; } = order;
        public decimal Amount { get; } = amount;
    }

    public partial class OrderStatusChangedEvent(Order order, OrderStatus previousOrderStatus)
    {
        public Order Order { get; } = order;
        public OrderStatus PreviousOrderStatus { get; } = previousOrderStatus;
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus
    {
        Pending = 10,
        Authorized = 20,
        Paid = 30,
        PartiallyRefunded = 35,
        Refunded = 40,
        Voided = 50
    }
}
