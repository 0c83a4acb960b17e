using MelveVo.Plugin.Misc.SageAccounting.Api;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Tells what a Sage business supports
/// </summary>
public static class SageFeature
{
    /// <summary>
    /// Gets whether invoices can be written in a currency: the business currency, or one of the business currencies when multi-currency is on
    /// </summary>
    public static bool Supported(string currencyCode, SageFinancialSettings? financialSettings, IList<SageRef> currencies)
    {
        if (string.IsNullOrWhiteSpace(currencyCode))
            return false;

        if (string.Equals(financialSettings?.BaseCurrency?.Id?.Trim(), currencyCode.Trim(), StringComparison.InvariantCultureIgnoreCase))
            return true;

        return financialSettings?.MultiCurrencyEnabled == true && currencies != null &&
               currencies.Any(currency => string.Equals(currency.Id?.Trim(), currencyCode.Trim(), StringComparison.InvariantCultureIgnoreCase));
    }
}
