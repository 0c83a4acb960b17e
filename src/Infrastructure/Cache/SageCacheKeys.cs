/*
 * Cache keys for the reference lists read from Sage, each formatted with the business id so the
 * lists of different businesses are kept apart. Every key carries Prefix as its removal prefix, so
 * ClearCacheAsync drops all of them with one RemoveByPrefixAsync call.
 */
using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.SageAccounting.Infrastructure.Cache;

/// <summary>
/// Cache keys of the Sage lists; {0} is the Sage business id
/// </summary>
public static class SageCacheKeys
{
    /// <summary>
    /// Keep this unique to the plug-in: removing by prefix clears every cached entry whose key
    /// starts with it.
    /// </summary>
    public const string Prefix = "MelveVo.SageAccounting.";

    /// <summary>
    /// Each property returns a new CacheKey instance, so a caller filling in the placeholders does
    /// not alter a shared key.
    /// </summary>
    public static CacheKey CurrenciesCacheKey => new(Prefix + "currencies.{0}", Prefix);
    public static CacheKey CountriesCacheKey => new(Prefix + "countries.{0}", Prefix);
    public static CacheKey AddressTypesCacheKey => new(Prefix + "addresstypes.{0}", Prefix);
    public static CacheKey PaymentMethodsCacheKey => new(Prefix + "paymentmethods.{0}", Prefix);
    public static CacheKey PriceTypesCacheKey => new(Prefix + "pricetypes.{0}", Prefix);
    public static CacheKey FinancialSettingsCacheKey => new(Prefix + "financialsettings.{0}", Prefix);
    public static CacheKey BusinessSettingsCacheKey => new(Prefix + "businesssettings.{0}", Prefix);
    public static CacheKey SalesLedgerAccountsCacheKey => new(Prefix + "salesledgeraccounts.{0}", Prefix);
    public static CacheKey LedgerAccountsCacheKey => new(Prefix + "ledgeraccounts.{0}", Prefix);
    public static CacheKey BankAccountsCacheKey => new(Prefix + "bankaccounts.{0}", Prefix);
    public static CacheKey TaxRatesCacheKey => new(Prefix + "taxrates.{0}", Prefix);
    public static CacheKey ItemsCacheKey => new(Prefix + "items.{0}", Prefix);

    /// <summary>
    /// {1} is the country id
    /// </summary>
    public static CacheKey AddressRegionsCacheKey => new(Prefix + "addressregions.{0}-{1}", Prefix);

    /// <summary>
    /// {1} is "email:..." or "name:..." of the contact
    /// </summary>
    public static CacheKey ContactIdCacheKey => new(Prefix + "contactid.{0}-{1}", Prefix);
}
