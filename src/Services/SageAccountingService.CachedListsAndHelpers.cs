/*
 * Supplies the export with Sage reference data and shared rules. The list getters go through
 * GetCachedListAsync with keys from SageCacheKeys, and ClearCacheAsync drops them all by prefix.
 * The static helpers decide whether an order may be exported, match an existing Sage invoice to a
 * draft, book failed attempts on a retry schedule and keep redemption payment ids as a key=id
 * string. The async helpers choose the invoice rate, pending redemptions, bank account and payment
 * method, check addresses against Sage's lists and resolve the Canadian tax region.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Infrastructure.Cache;
using MelveVo.Plugin.Misc.SageAccounting.Logger;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Cached Sage reference lists, and the helpers shared by the export
/// </summary>
public partial class SageAccountingService : ISageAccountingService
{
    #region Cached references

    /// <summary>
    /// Both ledger getters call the same endpoint with a different salesOnly flag under separate
    /// cache keys, so the filtered and the full lists are cached apart.
    /// </summary>
    public virtual async Task<(IList<SageLedgerAccount> Accounts, string Message)> GetSalesLedgerAccountsAsync(
        SageAccountingSettings settings, int storeId)
    {
        var (accounts, error, _) = await GetCachedListAsync(settings, storeId,
            SageCacheKeys.SalesLedgerAccountsCacheKey, c => _sageHttpClient.GetLedgerAccountsAsync(c, salesOnly: true));
        return (accounts, error);
    }

    public virtual async Task<(IList<SageLedgerAccount> Accounts, string Message)> GetLedgerAccountsAsync(
        SageAccountingSettings settings, int storeId)
    {
        var (accounts, error, _) = await GetCachedListAsync(settings, storeId,
            SageCacheKeys.LedgerAccountsCacheKey, c => _sageHttpClient.GetLedgerAccountsAsync(c, salesOnly: false));
        return (accounts, error);
    }

    public virtual async Task<(IList<SageBankAccount> Accounts, string Message)> GetBankAccountsAsync(
        SageAccountingSettings settings, int storeId)
    {
        var (accounts, error, _) = await GetCachedListAsync(settings, storeId,
            SageCacheKeys.BankAccountsCacheKey, c => _sageHttpClient.GetBankAccountsAsync(c));
        return (accounts, error);
    }

    public virtual async Task<(IList<SageTaxRate> Rates, string Message)> GetTaxRatesAsync(
        SageAccountingSettings settings, int storeId)
    {
        var (taxRates, error, _) = await GetCachedListAsync(settings, storeId,
            SageCacheKeys.TaxRatesCacheKey, c => _sageHttpClient.GetTaxRatesAsync(c));
        return (taxRates, error);
    }

    /// <summary>
    /// Removes every key built from SageCacheKeys.Prefix, for all businesses and not just the
    /// current one.
    /// </summary>
    public virtual async Task ClearCacheAsync()
    {
        await _staticCacheManager.RemoveByPrefixAsync(SageCacheKeys.Prefix);
    }

    #endregion

    #region Helpers

    protected static bool IsPaid(Order order)
    {
        return order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded;
    }

    protected static string GetOrderNumber(Order order, SageOrderSync record)
    {
        // Falls back to '#' plus the record's order id when the order is null or has no custom
        // number; if both are null the result is a bare '#'.
        return order?.CustomOrderNumber ?? $"#{record?.OrderId}";
    }

    protected static DateTime GetPostponeUntilUtc(DateTime? retryAtUtc)
    {
        // A future retry time is pushed one minute past itself; a past or missing one gives now
        // plus 30 minutes. E.g. at 10:00, a retry time of 10:05 gives 10:06 and a retry time of
        // 9:55 gives 10:30.
        return retryAtUtc.HasValue && retryAtUtc.Value > DateTime.UtcNow
            ? retryAtUtc.Value.AddMinutes(1)
            : DateTime.UtcNow.AddMinutes(30);
    }

    protected static bool BelongsToOrder(SageSalesInvoice invoice, SageInvoiceDraft draft)
    {
        // Void invoices and invoices of another contact do not match, and an empty draft reference
        // matches nothing. Contact ids are compared ignoring case; references are trimmed and
        // compared with case.
        if (invoice == null || invoice.StatusId == SageAccountingDefaults.StatusVoid ||
            !string.Equals(invoice.Contact?.Id, draft.Invoice.ContactId, StringComparison.InvariantCultureIgnoreCase))
            return false;

        return !string.IsNullOrWhiteSpace(draft.Invoice.Reference) &&
               string.Equals(invoice.Reference?.Trim(), draft.Invoice.Reference.Trim(), StringComparison.InvariantCulture);
    }

    /// <summary>
    /// Reason an order cannot be exported right now; null when export can go ahead.
    /// </summary>
    protected static string GetExportBlocker(Order order, SageAccountingSettings settings, UploadSource source)
    {
        // The checks run in this order, so a cancelled order is reported as cancelled even when it
        // is paid.
        if (order == null || order.Deleted)
            return "the order could not be found";

        if (order.OrderStatus == OrderStatus.Cancelled)
            return $"order #{order.CustomOrderNumber} has been cancelled";

        switch (order.PaymentStatus)
        {
            case PaymentStatus.Paid:
            case PaymentStatus.PartiallyRefunded:
                return null;
            case PaymentStatus.Refunded:
                return $"order #{order.CustomOrderNumber} has been refunded";
            case PaymentStatus.Voided:
                return $"order #{order.CustomOrderNumber} has been voided";
        }

        // Other payment statuses, such as pending or authorized, block the export only when it
        // waits for payment and the run is neither manual nor bulk.
        if (settings.ExportTrigger == ExportTrigger.OrderPlaced || source == UploadSource.Manual ||
            source == UploadSource.Bulk)
            return null;

        return $"order #{order.CustomOrderNumber} is not paid yet (payment status: {order.PaymentStatus})";
    }

    /// <summary>
    /// Books a failed attempt and returns true when no further attempt is due.
    /// </summary>
    protected static bool RegisterFailedAttempt(SageOrderSync record, SageAccountingSettings settings, string error,
        bool retryable)
    {
        // At least one attempt is allowed even when the setting is zero or negative.
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);

        // The counter rises before the limit check, so with MaxUploadAttempts 3 the third failure
        // ends retrying; the error is cut to 4000 characters.
        record.Attempts++;
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

        if (!retryable || record.Attempts >= maxAttempts)
        {
            record.NextAttemptOnUtc = null;
            return true;
        }

        var delays = SageAccountingDefaults.RetryDelays;
        // The delay follows the attempt number: delays[0] after the first failure, delays[1] after
        // the second, and any later attempt reuses the last entry.
        record.NextAttemptOnUtc = DateTime.UtcNow.Add(delays[Math.Min(record.Attempts, delays.Length) - 1]);

        return false;
    }

    protected static SageUploadResult GetExistingResult(SageOrderSync record)
    {
        // Rebuilds the result of an earlier upload from the stored record, without a Sage call.
        return new SageUploadResult
        {
            Outcome = SageUploadResult.UploadOutcome.AlreadyUploaded,
            InvoiceId = record.InvoiceId,
            InvoiceNumber = record.InvoiceNumber,
            InvoiceStatus = record.InvoiceStatus,
            InvoiceTotal = record.InvoiceTotal,
            CurrencyCode = record.CurrencyCode,
            ContactId = record.ContactId,
            PaymentId = record.PaymentId,
            PaymentStatus = record.PaymentStatus
        };
    }

    protected static SageUploadResult ErrorResult(string message)
    {
        return new SageUploadResult
        {
            Outcome = SageUploadResult.UploadOutcome.Failed,
            ErrorMessage = message,
            Retryable = false
        };
    }

    protected static Dictionary<string, string> ParseRedemptionIds(string text)
    {
        var ids = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        // Entries are split on ';', trimmed and emptied out, then split on the first '=' only, so
        // 'gift=abc; card = x=y' gives gift→abc and card→'x=y'. Entries without '=' or with an
        // empty key are skipped; a repeated key keeps its last id, and keys ignore case.
        foreach (var pair in (text ?? string.Empty).Split(';',
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = pair.Split('=', 2, StringSplitOptions.TrimEntries);

            if (parts.Length == 2 && !string.IsNullOrEmpty(parts[0]))
                ids[parts[0]] = parts[1];
        }

        return ids;
    }

    protected static string FormatRedemptionIds(Dictionary<string, string> ids)
    {
        // An empty map gives null rather than an empty string.
        return ids.Any() ? string.Join(";", ids.Select(pair => pair.Key + "=" + pair.Value)) : null;
    }

    protected virtual async Task<decimal> GetInvoiceRateAsync(Order order, string invoiceCurrencyCode)
    {
        var primaryCurrency = await _sageInvoiceBuilder.GetPrimaryCurrencyCodeAsync();

        // CurrencyRate is used only when the invoice currency is set, differs from the primary
        // currency and equals the customer currency, and the rate is positive; otherwise the rate
        // is 1. E.g. invoice EUR, primary USD, customer EUR, rate 0.92 gives 0.92.
        return !string.IsNullOrWhiteSpace(invoiceCurrencyCode) &&
               !string.Equals(invoiceCurrencyCode, primaryCurrency, StringComparison.InvariantCultureIgnoreCase) &&
               string.Equals(invoiceCurrencyCode, order.CustomerCurrencyCode, StringComparison.InvariantCultureIgnoreCase) &&
               order.CurrencyRate > 0
            ? order.CurrencyRate
            : 1m;
    }

    protected virtual async Task<IList<SageRedemption>> GetPendingRedemptionsAsync(Order order,
        SageAccountingSettings settings, SageOrderSync record)
    {
        var done = ParseRedemptionIds(record.RedemptionPaymentIds);
        var rate = await GetInvoiceRateAsync(order, record.CurrencyCode);

        // Redemptions without a bank account, and those whose key is already in
        // RedemptionPaymentIds, are left out, so a rerun returns only the remaining ones.
        return (await _sageInvoiceBuilder.GetRedemptionsAsync(order, settings, rate))
            .Where(redemption => !string.IsNullOrWhiteSpace(redemption.BankAccountId) &&
                                 !done.ContainsKey(redemption.Key)).ToList();
    }

    protected virtual async Task<string> GetPaymentBankAccountIdAsync(Order order, SageAccountingSettings settings)
    {
        // The per-method setting key is the prefix plus the payment method system name, read for
        // the order's store with the shared value as fallback.
        var settingName = string.IsNullOrWhiteSpace(order.PaymentMethodSystemName)
            ? null
            : SageSettingsDefaults.PaymentBankAccountIdSettingPrefix + order.PaymentMethodSystemName;
        var bankAccountId = string.IsNullOrWhiteSpace(settingName)
            ? null
            : await _settingService.GetSettingByKeyAsync(settingName, string.Empty, order.StoreId,
                loadSharedValueIfNotFound: true);

        // A blank or NoPaymentBankAccountId per-method value falls back to the default account; if
        // that is also blank or that marker, null is returned.
        if (string.IsNullOrWhiteSpace(bankAccountId) || bankAccountId == SageSettingsDefaults.NoPaymentBankAccountId)
            bankAccountId = settings.DefaultPaymentBankAccountId;

        return string.IsNullOrWhiteSpace(bankAccountId) || bankAccountId == SageSettingsDefaults.NoPaymentBankAccountId
            ? null
            : bankAccountId.Trim();
    }

    protected virtual async Task<string> GetPaymentMethodIdAsync(SageAccountingSettings settings, int storeId)
    {
        var (methods, _, _) = await GetPaymentMethodsAsync(settings, storeId);

        // Returns the first id in PreferredPaymentMethods that Sage lists, compared ignoring case,
        // so the preference order decides the result; null when none matches.
        return SageAccountingDefaults.PreferredPaymentMethods.FirstOrDefault(preferred =>
            methods.Any(method => string.Equals(method.Id, preferred, StringComparison.InvariantCultureIgnoreCase)));
    }

    protected virtual async Task<SageAddressRequest> SanitizeAddressAsync(SageAccountingSettings settings, int storeId,
        SageAddressRequest address)
    {
        if (address == null || (string.IsNullOrWhiteSpace(address.AddressLine1) &&
                                string.IsNullOrWhiteSpace(address.City) && string.IsNullOrWhiteSpace(address.PostalCode)))
            return null;

        if (!string.IsNullOrWhiteSpace(address.CountryId))
        {
            var (countries, countriesError, _) = await GetCountriesAsync(settings, storeId);

            // Ids are checked only when the list read succeeds and is non-empty. An unknown
            // country is cleared but the address is kept, whereas an unknown address type drops
            // the whole address.
            if (string.IsNullOrEmpty(countriesError) && countries.Any() &&
                !countries.Any(country => string.Equals(country.Id, address.CountryId, StringComparison.InvariantCultureIgnoreCase)))
                address.CountryId = null;
        }

        if (!string.IsNullOrWhiteSpace(address.AddressTypeId))
        {
            var (types, typesError, _) = await GetAddressTypesAsync(settings, storeId);

            if (string.IsNullOrEmpty(typesError) && types.Any() &&
                !types.Any(type => string.Equals(type.Id, address.AddressTypeId, StringComparison.InvariantCultureIgnoreCase)))
                return null;
        }

        return address;
    }

    /// <summary>
    /// Finds the Sage region id behind the tax address state.
    /// </summary>
    protected virtual async Task ResolveTaxRegionAsync(SageInvoiceDraft draft, SageAccountingSettings settings, int storeId)
    {
        // Runs only for a Canadian Sage business with a Canadian tax address.
        if (!SageInvoiceBuilder.IsCanada(settings) ||
            !string.Equals(draft.TaxAddressCountryCode, SageAccountingDefaults.CanadaCountryCode, StringComparison.InvariantCultureIgnoreCase))
            return;

        var (code, stateName) = draft.TaxAddressState;

        if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(stateName))
            return;

        var (regions, error, _) = await GetAddressRegionsAsync(settings, storeId, SageAccountingDefaults.CanadaCountryCode);

        // A failed region read adds a warning and leaves the region unset, rather than failing the
        // draft.
        if (!string.IsNullOrEmpty(error))
        {
            draft.Warnings.Add("Canadian tax regions could not be read: " + error);
            return;
        }

        // A region matches if its Id or Code equals 'CA-' plus the code or the bare code, or its
        // Name or DisplayedAs equals the state name; e.g. code ON matches Id CA-ON. Regions are
        // checked in list order and the first match wins, so these conditions have no priority
        // among themselves.
        var storeCode = string.IsNullOrWhiteSpace(code) ? null : "CA-" + code;

        var region = regions.FirstOrDefault(item =>
            (storeCode != null &&
             (string.Equals(item.Id, storeCode, StringComparison.InvariantCultureIgnoreCase) ||
              string.Equals(item.Code, storeCode, StringComparison.InvariantCultureIgnoreCase))) ||
            (!string.IsNullOrWhiteSpace(code) &&
             (string.Equals(item.Id, code, StringComparison.InvariantCultureIgnoreCase) ||
              string.Equals(item.Code, code, StringComparison.InvariantCultureIgnoreCase))) ||
            (!string.IsNullOrWhiteSpace(stateName) &&
             (string.Equals(item.Name, stateName, StringComparison.InvariantCultureIgnoreCase) ||
              string.Equals(item.DisplayedAs, stateName, StringComparison.InvariantCultureIgnoreCase))));

        if (region == null)
        {
            // An unmatched state only adds a warning, naming the state name if there is one and
            // otherwise the code.
            draft.Warnings.Add($"Sage has no tax region for '{stateName ?? code}'; the invoice is dated " +
                               "against the default region instead.");
            return;
        }

        draft.Invoice.TaxAddressRegionId = region.Id;
    }

    #endregion
}
