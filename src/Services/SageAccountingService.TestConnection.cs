/*
 * Tests the saved Sage connection for a store by reading the business and its financial settings,
 * and suggests a default zero tax rate. TestConnectionAsync logs each failure and returns it as
 * the message with no business. On success it derives the business currency and refreshes the
 * stored business details when any of them changed. SuggestZeroTaxRateAsync acts only when no zero
 * tax rate is set yet and the plugin is connected.
 */
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Nop.Core;
using Nop.Services.Configuration;
using System.Linq.Expressions;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Represents the Sage accounting service implementation
/// </summary>
public partial class SageAccountingService : ISageAccountingService
{
    public async Task<(SageBusiness Business, string Currency, string Message)> TestConnectionAsync(int storeScope)
    {
        var settings = await LoadSettingsAsync(storeScope);
        // Returns before any Sage request when the settings show no connection.
        if (!IsConnected(settings))
            return (null, null, Tbc._("Plugins.MelveVo.SageAccounting.Error.PluginNotConfigured"));

        var connection = CreateConnection(settings, storeScope);
        var businessResponse = await _sageHttpClient.GetBusinessAsync(connection);
        var business = businessResponse.Data;
        // A successful response whose business has no id is treated as a failure, with the empty
        // business summary text as the error.
        if (!businessResponse.IsSuccess || string.IsNullOrWhiteSpace(business?.Id))
        {
            var error = businessResponse.IsSuccess ? Tbc._("MelveVo.SageAccounting.Sync.BusinessSummary.Empty") : businessResponse.Error;
            await _logService.LogAsync(settings, storeScope, SageLogType.Connection, SageLogLevel.Error, $"Sage API error: {error}",
                businessResponse.FormatDetails());

            return (null, null, error);
        }

        var financialSettingsResponse = await _sageHttpClient.GetFinancialSettingsAsync(connection);
        if (!financialSettingsResponse.IsSuccess)
        {
            await _logService.LogAsync(settings, storeScope, SageLogType.Connection, SageLogLevel.Error, $"Sage API error: {financialSettingsResponse.Error}",
                financialSettingsResponse.FormatDetails());

            return (null, null, financialSettingsResponse.Error);
        }

        // The base currency id is trimmed and upper-cased, so " gbp " becomes "GBP"; when Sage
        // gives none, the stored currency is kept.
        var businessCurrency = financialSettingsResponse.Data?.BaseCurrency?.Id?.Trim().ToUpperInvariant() ?? settings.BusinessCurrency;

        // The name and currency are compared exactly and the country ignoring case; a missing demo
        // flag counts as false. Only a difference triggers a save.
        if (business.DisplayName != settings.BusinessName
            || businessCurrency != settings.BusinessCurrency
            || !string.Equals(business.Country?.Id, settings.BusinessCountryCode, StringComparison.InvariantCultureIgnoreCase)
            || (business.IsDemo ?? false) != settings.IsDemoBusiness)
        {
            await SaveBusinessAsync(storeScope, business, businessCurrency, false);
        }

        // The details hold the request id of the financial settings call when Sage returned one.
        await _logService.LogAsync(settings, storeScope, SageLogType.Connection, SageLogLevel.Success,
            $"Business '{business.DisplayName}' ({business.Country?.Id?.ToUpperInvariant()}), currency: {businessCurrency}" +
            $"{(business.IsDemo == true ? ", Sample business" : string.Empty)}" +
            $"{(financialSettingsResponse.Data?.MultiCurrencyEnabled == true ? ", Multi-currency enabled" : string.Empty)}.",
            (financialSettingsResponse.RequestId == null ? null : $"Request ID: {financialSettingsResponse.RequestId}"));

        return (business, businessCurrency, null);
    }


    public async Task SuggestZeroTaxRateAsync(int storeScope)
    {
        var settings = await LoadSettingsAsync(storeScope);
        if (!string.IsNullOrWhiteSpace(settings.ZeroTaxRateId) || !IsConnected(settings))
            return;

        var (taxRates, _) = await GetTaxRatesAsync(settings, storeScope);

        // Zero-percent rates with an id that are not marked hidden qualify; ids ending in "-EC"
        // sort first, so one of them is picked over the others.
        var taxRate = taxRates.Where(taxRate => !string.IsNullOrWhiteSpace(taxRate.Id) && taxRate.Percentage == 0 && taxRate.IsVisible != false)
            .OrderBy(taxRate => !taxRate.Id.EndsWith("-EC", StringComparison.InvariantCultureIgnoreCase) ? 1 : 0)
            .FirstOrDefault();

        if (taxRate == null)
            return;

        // The rate is saved for the same store the business id setting is stored for, not
        // necessarily the requested scope.
        var businessIdStore = await GetSettingStoreAsync(settings, x => x.BusinessId, storeScope);

        settings.ZeroTaxRateId = taxRate.Id;
        await _settingService.SaveSettingAsync(settings, x => x.ZeroTaxRateId, businessIdStore, false);
        await _settingService.ClearCacheAsync();

        await _logService.LogAsync(settings, storeScope, SageLogType.Tax, SageLogLevel.Success,
            $"Zero tax rate '{taxRate.ListText}' ({taxRate.Id}) saved as default.");
    }
}
