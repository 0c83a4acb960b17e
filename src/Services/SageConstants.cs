namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Codes, template tokens and texts the invoice builder writes into Sage documents
/// </summary>
public static class SageConstants
{
    #region Sage codes

    public const string CanadaTwoLetterIsoCode = SageAccountingDefaults.CanadaCountryCode;
    public const string UnitedKingdomTwoLetterIsoCode = "GB";
    public const string InvoiceStatusDraft = SageAccountingDefaults.StatusDraft;
    public const string DeliveryAddressTypeId = SageAccountingDefaults.DeliveryAddressType;
    public const string ContactTypeCustomer = SageAccountingDefaults.CustomerContactType;

    #endregion

    #region Reference and notes template tokens

    public const string OrderNumberToken = "{OrderNumber}";
    public const string OrderIdToken = "{OrderId}";
    public const string StoreNameToken = "{StoreName}";
    public const string CustomerEmailToken = "{CustomerEmail}";
    public const string TransactionIdToken = "{TransactionId}";
    public const string PaymentMethodToken = "{PaymentMethod}";

    #endregion

    #region References

    public const string ReferenceOrderLabel = "Order";

    /// <summary>
    /// Prefix of the keys redemption receipts are stored under
    /// </summary>
    public const string TransactionIdPrefix = "Nop.";
    public const string GiftCardFallbackReference = "Gift card";
    public const string GiftCardReferenceLabel = "Gift card";
    public const string RewardPointsReference = "Reward points";
    public const string RewardPointsUsed = "used";

    #endregion

    #region Line descriptions

    public const string LineOrderAttributes = "Order attributes";
    public const string LineShipping = "Shipping";
    public const string LinePaymentFee = "Payment fee";
    public const string LineRoundingAdjustment = "Rounding adjustment";
    public const string LineDifferenceAdjustment = "Difference adjustment";

    /// <summary>
    /// {0}: order number
    /// </summary>
    public const string PartialRefundDescription = "Refund for order {0}";

    #endregion

    #region Errors and warnings

    /// <summary>
    /// {0}: order item id, {1}: product id
    /// </summary>
    public const string ErrorProductNotFound = "The product of order item {0} (product id {1}) no longer exists.";

    /// <summary>
    /// {0}: product name
    /// </summary>
    public const string ErrorNoTaxMatch = "No Sage tax rate matches the tax charged on '{0}': add a tax mapping or a default tax rate.";
    public const string ErrorShippingNoTaxMatch = "No Sage tax rate matches the tax charged on shipping: add a tax mapping or a shipping tax rate.";
    public const string ErrorNoInvoiceLines = "The order has nothing to invoice.";

    /// <summary>
    /// {0}: product name, {1}: product key
    /// </summary>
    public const string WarningNoProductKey = "'{0}' has no {1}, so its line is not linked to a Sage item.";

    /// <summary>
    /// {0}: item code, {1}: product name, {2}: longest code
    /// </summary>
    public const string WarningProductKeyTooLong = "The item code '{0}' of '{1}' is longer than {2} characters, so its line is not linked to a Sage item.";

    /// <summary>
    /// {0}: amount, {1}: currency
    /// </summary>
    public const string WarningOrderAttributesNotFullyApplied = "{0} {1} of the order attributes could not be taken off the invoice lines.";

    /// <summary>
    /// {0}: amount, {1}: currency
    /// </summary>
    public const string WarningPaymentFeeNotFullyApplied = "{0} {1} of the payment fee could not be taken off the invoice lines.";

    /// <summary>
    /// {0}: amount, {1}: currency, {2}: tax, {3}: currency
    /// </summary>
    public const string WarningDiscountNotFullyApplied = "{0} {1} of the subtotal discount and {2} {3} of its tax could not be taken off the invoice lines.";

    /// <summary>
    /// {0}: amount, {1}: currency
    /// </summary>
    public const string WarningTotalDiscountNotFullyApplied = "{0} {1} of the order discount could not be taken off the invoice lines.";

    /// <summary>
    /// {0}: amount, {1}: currency
    /// </summary>
    public const string WarningRedemptionNotReceived = "no bank account is set for it, so {0} {1} is taken off the invoice lines instead of being received.";

    /// <summary>
    /// {0}: amount, {1}: currency
    /// </summary>
    public const string WarningRedemptionWhollyDiscounted = "{0} {1} of it could not be taken off the invoice lines.";

    /// <summary>
    /// {0}: order total, {1}: currency, {2}: lines total, {3}: difference
    /// </summary>
    public const string WarningTotalMismatch = "The order total {0} {1} differs from the invoice lines total {2} by {3}.";

    /// <summary>
    /// {0}: difference, {1}: currency, {2}: amount left, {3}: currency
    /// </summary>
    public const string WarningTotalDifferenceNotApplied = "The difference of {0} {1} to the order total could not be taken off the invoice lines; {2} {3} is left.";

    #endregion
}
