namespace MelveVo.Plugin.Misc.SageAccounting;

/// <summary>
/// System names of payment plug-ins
/// </summary>
public static class StripePaymentPlugin
{
    public const string SystemName = "Payments.Stripe";
}

public static class PayPalPlugin
{
    public const string SystemName = "Payments.PayPalCommerce";
}

public static class SafeCashCounterPaymentPlugin
{
    public const string SystemName = "Payments.SafeCashCounter";
}
