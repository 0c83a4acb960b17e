using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SageAccounting.Api;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Implementation of Sage Accounting service
/// </summary>
public partial class SageAccountingService : ISageAccountingService
{
    #region Private methods

    private async Task<CurrencyOutcome> ResolveCurrencyAsync(Order order, SageAccountingSettings settings, int storeId)
    {
        var outcome = new CurrencyOutcome();

        //the store primary currency is mandatory for resolving the invoice currency
        var primaryCurrency = await _sageInvoiceBuilder.GetPrimaryCurrencyCodeAsync();
        if (string.IsNullOrWhiteSpace(primaryCurrency))
        {
            outcome.Error = "The primary store currency is not configured.";
            outcome.Retryable = false;
            return outcome;
        }

        var (orderCurrency, orderRate) = await _sageInvoiceBuilder.GetCurrencyAsync(order, settings);

        var businessCurrency = settings.BusinessCurrency?.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(businessCurrency) || string.Equals(orderCurrency, businessCurrency, StringComparison.InvariantCultureIgnoreCase))
        {
            outcome.Currency = new SageInvoiceCurrency
            {
                Code = orderCurrency,
                Rate = orderRate
            };

            return outcome;
        }

        //all the Sage calls and their results below are shared by both the fallback check and the foreign currency check,
        //so the records are loaded by one request set and the check only decides afterwards
        var (financialSettings, financialSettingsError, financialSettingsResponse) =
            await GetFinancialSettingsAsync(settings, storeId);
        var (currencies, currenciesError, currenciesResponse) = await GetCurrenciesAsync(settings, storeId);

        (string Error, bool StopRun, DateTime? RetryAtUtc, string Details) sageIssue = financialSettingsResponse != null
            ? (financialSettingsError, financialSettingsResponse.IsConnectionProblem, financialSettingsResponse.RetryAtUtc, financialSettingsResponse.FormatDetails())
            : currenciesResponse != null
                ? (currenciesError, currenciesResponse.IsConnectionProblem, currenciesResponse.RetryAtUtc, currenciesResponse.FormatDetails())
                : default;
        if (!string.IsNullOrEmpty(sageIssue.Error))
        {
            outcome.Error = "Problem loading the Sage currency settings: " + sageIssue.Error;
            outcome.StopRun = sageIssue.StopRun;
            outcome.RetryAtUtc = sageIssue.RetryAtUtc;
            outcome.Details = sageIssue.Details;

            return outcome;
        }

        //the customer currency is not available, so the store primary currency is used instead
        if (!SageFeature.Supported(orderCurrency, financialSettings, currencies) &&
            !string.Equals(orderCurrency, primaryCurrency, StringComparison.InvariantCultureIgnoreCase))
        {
            outcome.Warning = $"The primary store currency {primaryCurrency} is used because the customer currency {orderCurrency} is not available in Sage. " +
                (financialSettings?.MultiCurrencyEnabled == true ? orderCurrency + " can be added to the Sage currencies." : "Multi-currency is not enabled in Sage.");

            orderCurrency = primaryCurrency;
            orderRate = 1m;
        }

        if (string.Equals(orderCurrency, businessCurrency, StringComparison.InvariantCultureIgnoreCase))
        {
            outcome.Currency = new SageInvoiceCurrency
            {
                Code = orderCurrency,
                Rate = orderRate
            };

            return outcome;
        }

        //the foreign currency must be enabled for the business before the invoice can carry it
        if (!SageFeature.Supported(orderCurrency, financialSettings, currencies))
        {
            outcome.Error = $"The order currency {orderCurrency} differs from the business currency {businessCurrency} and the currency {orderCurrency} is not available in Sage; " +
                "enable it in the Sage currency settings.";

            outcome.Retryable = false;
            return outcome;
        }

        decimal? exchangeRate = null;

        //the exchange rate between the order currency and the business currency, the rates table holds it against the store primary currency
        var businessPerPrimary = await _sageInvoiceBuilder.GetRateToPrimaryAsync(businessCurrency);
        if (businessPerPrimary != null && businessPerPrimary.Value > 0)
            exchangeRate = Math.Round(orderRate / businessPerPrimary.Value, 6);
        else
            outcome.Warning = string.Join("; ", new[] { outcome.Warning, $"Problem getting the {businessCurrency} to {orderCurrency} exchange rate." }.Where(text => !string.IsNullOrEmpty(text)));

        outcome.Currency = new SageInvoiceCurrency
        {
            Code = orderCurrency,
            Rate = orderRate,
            IsForeign = true,
            ExchangeRate = exchangeRate,
            InverseExchangeRate = exchangeRate is > 0 ? Math.Round(1m / exchangeRate.Value, 6) : null
        };

        return outcome;
    }

    #endregion
}
