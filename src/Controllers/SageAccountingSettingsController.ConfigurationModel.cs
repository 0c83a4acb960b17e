/*
 * Builds the model for the plugin's admin configuration page from stored settings and live data
 * from Sage. Settings are loaded for the chosen store scope, but five fields are read from the
 * global settings instead, because they are saved only globally. Enum drop-downs are filled first.
 * Businesses are then fetched when credentials exist, and ledger accounts, bank accounts and tax
 * rates when the service reports a connection. A failed remote call only adds its message to a
 * shared error list and never stops the model being built. Saved ids are then passed to
 * EnsureSelectedOption against their lists, each list gets a placeholder entry, per-payment-method
 * bank accounts are read by setting key, and per-store override flags are filled when a store is
 * chosen.
 */
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Models;
using MelveVo.Plugin.Misc.SageAccounting.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System.Linq.Expressions;

namespace MelveVo.Plugin.Misc.SageAccounting.Controllers;

/// <summary>
/// Represents plugin controller
/// </summary>
public partial class SageAccountingSettingsController : BaseAdminController
{
    #region Methods

    /// <summary>
    /// Prepare the configuration model
    /// </summary>
    /// <param name="storeScope">Store ID</param>
    /// <param name="store">Current store</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    protected async Task<ConfigurationModel> PrepareConfigurationModelAsync(int storeScope, Store store)
    {
        //load settings for a chosen store scope
        var settings = await sageAccountingService.LoadSettingsAsync(storeScope);
        // At store scope 0 the scoped settings already are the global ones, so they are reused.
        // For a specific store, a second load with no store id gives the global values.
        // DownloadStock, DownloadPrices, LogRetentionDays, showDebugInfo and SerialNumber are read
        // from here, which matches SaveSettingsAsync saving them without a store id.
        var globalSettings = storeScope > 0 ? await settingService.LoadSettingAsync<SageAccountingSettings>() : settings;

        // This resource text is passed to PrependPleaseSelect for every account, tax rate and bank
        // account drop-down built further down.
        var selectPlaceholder = await localizationService.GetResourceAsync("Plugins.MelveVo.SageAccounting.Config.ListsError");

        //prepare model
        var model = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            Enabled = settings.Enabled,
            ClientId = settings.ClientId,
            ClientSecret = settings.ClientSecret,
            AuthorizationCountry = SageHttpClient.NormalizeCountry(settings.AuthorizationCountry),
            RedirectUri = sageAccountingService.GetRedirectUri(store),
            Scopes = "auth openid email profile user offline_access",
            IsConnected = sageAccountingService.IsConnected(settings),
            HasAuthorization = !string.IsNullOrWhiteSpace(settings.ClientId) &&
                !string.IsNullOrWhiteSpace(settings.ClientSecret) && !string.IsNullOrWhiteSpace(settings.RefreshToken),
            BusinessId = settings.BusinessId,
            BusinessName = settings.BusinessName,
            BusinessCountryCode = settings.BusinessCountryCode,
            BusinessCurrency = settings.BusinessCurrency,
            IsDemoBusiness = settings.IsDemoBusiness,
            ExportTriggerId = (int)settings.ExportTrigger,
            ExportFromDateUtc = settings.ExportFromDateUtc,
            InvoiceStatusId = (int)settings.InvoiceStatus,
            InvoiceReferenceTemplate = settings.InvoiceReferenceTemplate,
            InvoiceNotesTemplate = settings.InvoiceNotesTemplate,
            InvoiceDateSourceId = (int)settings.InvoiceDateSource,
            DueDays = settings.DueDays,
            LineAmountModeId = (int)settings.LineAmountMode,
            UseOrderCurrency = settings.UseOrderCurrency,
            MaxUploadAttempts = settings.MaxUploadAttempts,
            ContactModeId = (int)settings.ContactMode,
            SingleContactName = settings.SingleContactName,
            UseCompanyAsContactName = settings.UseCompanyAsContactName,
            ItemSyncModeId = (int)settings.ItemSyncMode,
            ProductKeyId = (int)settings.ProductKey,
            SalesAccountId = settings.SalesAccountId,
            ShippingAccountId = settings.ShippingAccountId,
            PaymentFeeAccountId = settings.PaymentFeeAccountId,
            RoundingAccountId = settings.RoundingAccountId,
            RefundAccountId = settings.RefundAccountId,
            ProductPurchaseAccountId = settings.ProductPurchaseAccountId,
            DefaultTaxRateId = settings.DefaultTaxRateId,
            ShippingTaxRateId = settings.ShippingTaxRateId,
            ZeroTaxRateId = settings.ZeroTaxRateId,
            CreatePayments = settings.CreatePayments,
            DefaultPaymentBankAccountId = settings.DefaultPaymentBankAccountId,
            GiftCardBankAccountId = settings.GiftCardBankAccountId,
            RewardPointsBankAccountId = settings.RewardPointsBankAccountId,
            SyncRefunds = settings.SyncRefunds,
            VoidCancelledOrders = settings.VoidCancelledOrders,
            DownloadStock = globalSettings.DownloadStock,
            DownloadPrices = globalSettings.DownloadPrices,
            LogRetentionDays = globalSettings.LogRetentionDays,
            showDebugInfo = globalSettings.showDebugInfo,
            SerialNumber = globalSettings.SerialNumber,
            LogModeId = (int)settings.LogMode,
            LicenseStatus = await vsn.GetLicenseStatusAsync(),
            StoreUrl = await vsn.GetStoreUrlAsync(),
            TrialPeriodEnd = vsn.GetTrialPeriodEnd()
        };

        // Country options come from a static list rather than from Sage, so they are available
        // before any authorization. Each item shows the country name and posts the country code.
        model.AvailableAuthorizationCountries = SageAccountingDefaults.AuthorizationCountries
            .Select(country => new SelectListItem(country.Name, country.Code)).ToList();

        // Each enum drop-down is built from its enum type and is given the currently saved value
        // of the matching setting.
        model.AvailableExportTriggers = await GetEnumSelectListAsync<ExportTrigger>(settings.ExportTrigger);
        model.AvailableInvoiceStatuses = await GetEnumSelectListAsync<SageInvoiceStatus>(settings.InvoiceStatus);
        model.AvailableInvoiceDateSources = await GetEnumSelectListAsync<InvoiceDateSource>(settings.InvoiceDateSource);
        model.AvailableLineAmountModes = await GetEnumSelectListAsync<LineAmountMode>(settings.LineAmountMode);
        model.AvailableContactModes = await GetEnumSelectListAsync<ContactMode>(settings.ContactMode);
        model.AvailableItemSyncModes = await GetEnumSelectListAsync<ItemSyncMode>(settings.ItemSyncMode);
        model.AvailableProductKeys = await GetEnumSelectListAsync<ProductKey>(settings.ProductKey);
        model.AvailableLogModes = await GetEnumSelectListAsync<IntegrationLogMode>(settings.LogMode);

        // Every remote call below adds its error text here and still uses whatever list it
        // returned. The messages are deduplicated and joined into ListsError at the end.
        var loadErrors = new List<string>();
        
        //load remote lists only when Sage already authorized
        if (model.HasAuthorization)
        {
            // This runs only when HasAuthorization is true, which the initializer sets only when
            // ClientId, ClientSecret and RefreshToken are all non-blank. The returned list is
            // projected even when an error comes back, so the service is expected to return a
            // usable collection alongside the error.
            var (businesses, error) = await sageAccountingService.GetBusinessesAsync(storeScope);
            
            if (!string.IsNullOrEmpty(error))
                loadErrors.Add(error);
            
            // Each business is shown by its display name and posted by its id.
            model.AvailableBusinesses = businesses.Select(business => new SelectListItem(business.DisplayName, business.Id)).ToList();
        }

        //keep selected business even if Sage API is temporarily unavailable
        if (!string.IsNullOrWhiteSpace(settings.BusinessId) && !model.AvailableBusinesses.Any(business => business.Value == settings.BusinessId))
            model.AvailableBusinesses.Insert(0, new SelectListItem(string.IsNullOrWhiteSpace(settings.BusinessName) ? settings.BusinessId : settings.BusinessName, settings.BusinessId));

        // Both account lists stay local because each one later feeds more than one model list.
        // They stay empty when the service reports no connection.
        List<SelectListItem> availableLedgerAccounts = [];
        List<SelectListItem> availableAccounts = [];
        if (model.IsConnected)
        {
            // These sales ledger accounts back the sales, shipping and payment fee drop-downs.
            var (ledgerAccounts, ledgerAccountsError) = await sageAccountingService.GetSalesLedgerAccountsAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(ledgerAccountsError))
                loadErrors.Add(ledgerAccountsError);
            
            // Accounts with a blank id are dropped, since they could not be posted back. The rest
            // are sorted by nominal code, then by list text for equal codes.
            availableLedgerAccounts = ledgerAccounts.Where(account => !string.IsNullOrWhiteSpace(account.Id))
                .OrderBy(account => account.NominalCode).ThenBy(account => account.ListText).Select(account => new SelectListItem(account.ListText, account.Id)).ToList();

            // The full ledger account list backs the rounding, refund and product purchase
            // drop-downs.
            var (ledgers, ledgerError) = await sageAccountingService.GetLedgerAccountsAsync(settings, storeScope);
            
            if (!string.IsNullOrEmpty(ledgerError))
                loadErrors.Add(ledgerError);
            
            // This uses the same filtering and ordering as the sales ledger list.
            availableAccounts = ledgers.Where(account => !string.IsNullOrWhiteSpace(account.Id))
                .OrderBy(account => account.NominalCode).ThenBy(account => account.ListText).Select(account => new SelectListItem(account.ListText, account.Id)).ToList();
            
            // Bank accounts are used for the three default payment accounts and for every payment
            // method row.
            var (bankAccounts, bankError) = await sageAccountingService.GetBankAccountsAsync(settings, storeScope);
            
            if (!string.IsNullOrEmpty(bankError))
                loadErrors.Add(bankError);
            
            // An account is hidden only when IsActive is explicitly false. An unknown (null)
            // status keeps the account in the list.
            model.AvailableBankAccounts = bankAccounts.Where(account => !string.IsNullOrWhiteSpace(account.Id) && account.IsActive != false)
                .OrderBy(account => account.DisplayedAs).Select(account =>
                {
                    // The text falls back to the id when DisplayedAs is null. A currency code is
                    // appended when present, for example DisplayedAs "Current" with currency id
                    // "GBP" gives "Current (GBP)", and without a currency just "Current".
                    var accountText = !string.IsNullOrWhiteSpace(account.Currency?.Id) ? $"{account.DisplayedAs ?? account.Id} ({account.Currency.Id})" : account.DisplayedAs ?? account.Id;
                    return new SelectListItem(accountText, account.Id);
                }).ToList();
            
            // Tax rates back the default, shipping and zero-rate drop-downs.
            var (taxRates, taxError) = await sageAccountingService.GetTaxRatesAsync(settings, storeScope);
            
            if (!string.IsNullOrEmpty(taxError))
                loadErrors.Add(taxError);
            
            // As with bank accounts, only an explicit IsVisible false hides a rate.
            model.AvailableTaxRates = taxRates.Where(taxRate => !string.IsNullOrWhiteSpace(taxRate.Id) && taxRate.IsVisible != false)
                .OrderBy(taxRate => taxRate.ListText).Select(taxRate => new SelectListItem(taxRate.ListText, taxRate.Id)).ToList();
        }

        // Each saved id is checked against the list its drop-down is built from. The sales,
        // shipping and payment fee accounts all come from the sales ledger list.
        EnsureSelectedOption(availableLedgerAccounts, settings.SalesAccountId);
        EnsureSelectedOption(availableLedgerAccounts, settings.ShippingAccountId);
        EnsureSelectedOption(availableLedgerAccounts, settings.PaymentFeeAccountId);
        
        // The rounding, refund and product purchase accounts are checked against the full ledger
        // account list.
        foreach (var selectedAccountId in new[]{ settings.RoundingAccountId, settings.RefundAccountId, settings.ProductPurchaseAccountId })
            EnsureSelectedOption(availableAccounts, selectedAccountId);
        
        // The three tax rate ids are checked against the tax rate list before any placeholder is
        // added.
        EnsureSelectedOption(model.AvailableTaxRates, settings.DefaultTaxRateId);
        EnsureSelectedOption(model.AvailableTaxRates, settings.ShippingTaxRateId);
        EnsureSelectedOption(model.AvailableTaxRates, settings.ZeroTaxRateId);
        // The default, gift card and reward points bank accounts are checked here. The payment
        // method ids are handled separately in the loop below.
        EnsureSelectedOption(model.AvailableBankAccounts, settings.DefaultPaymentBankAccountId);
        EnsureSelectedOption(model.AvailableBankAccounts, settings.GiftCardBankAccountId);
        EnsureSelectedOption(model.AvailableBankAccounts, settings.RewardPointsBankAccountId);

        // The required and optional sales drop-downs share one source list, but
        // PrependPleaseSelect is called for each one separately.
        model.AvailableSalesAccounts = PrependPleaseSelect(availableLedgerAccounts, selectPlaceholder);
        model.AvailableOptionalSalesAccounts = PrependPleaseSelect(availableLedgerAccounts, selectPlaceholder);
        model.AvailableOptionalAccounts = PrependPleaseSelect(availableAccounts, selectPlaceholder);
        // This line must run before the next one, because it reads AvailableTaxRates before that
        // property is replaced by its own placeholder version.
        model.AvailableOptionalTaxRates = PrependPleaseSelect(model.AvailableTaxRates, selectPlaceholder);
        model.AvailableTaxRates = PrependPleaseSelect(model.AvailableTaxRates, selectPlaceholder);
        
        // This copy receives the payment methods' saved ids in the loop below. It then becomes the
        // final bank account list with its placeholder.
        var bankAccountOptions = model.AvailableBankAccounts
            .ToList();
        
        // One row is produced for every payment plugin that the manager loads.
        foreach (var paymentMethod in await paymentPluginManager.LoadAllPluginsAsync())
        {
            var systemName = paymentMethod.PluginDescriptor.SystemName;
            
            // The bank account is stored under a key built from the prefix plus the plugin's
            // system name. Passing true for the last argument makes a store without its own value
            // fall back to the global value.
            var selectedBankAccountId = await settingService.GetSettingByKeyAsync(SageAccountingDefaults.PaymentAccountSettingPrefix + systemName, string.Empty, storeScope, true);
            
            // Applying this to the shared copy makes a payment method's saved id appear in the
            // options every row uses.
            EnsureSelectedOption(bankAccountOptions, selectedBankAccountId);
            model.PaymentMethods.Add(new ConfigurationModel.PaymentMethodModel
            {
                SystemName = systemName,
                FriendlyName = paymentMethod.PluginDescriptor.FriendlyName,
                BankAccountId = selectedBankAccountId
            });
        }
        
        // The bank account list is finished only after every payment method has added its saved
        // id.
        model.AvailableBankAccounts = PrependPleaseSelect(bankAccountOptions, selectPlaceholder);
        
        // Identical messages from several calls appear once. For example, two calls both returning
        // "Unauthorized" give ListsError "Unauthorized".
        if (loadErrors.Any())
            model.ListsError = string.Join(" ", loadErrors.Distinct());

        // Override flags matter only when a specific store is being edited. Each one records
        // whether a store-specific value exists for that property. The five globally saved fields
        // and the business fields get no flag.
        if (storeScope > 0)
        {
            model.Enabled_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.Enabled, storeScope);
            model.ClientId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.ClientId, storeScope);
            model.ClientSecret_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.ClientSecret, storeScope);
            model.AuthorizationCountry_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.AuthorizationCountry, storeScope);
            model.ExportTriggerId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.ExportTrigger, storeScope);
            model.ExportFromDateUtc_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.ExportFromDateUtc, storeScope);
            model.InvoiceStatusId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.InvoiceStatus, storeScope);
            model.InvoiceReferenceTemplate_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.InvoiceReferenceTemplate, storeScope);
            model.InvoiceNotesTemplate_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.InvoiceNotesTemplate, storeScope);
            model.InvoiceDateSourceId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.InvoiceDateSource, storeScope);
            model.DueDays_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.DueDays, storeScope);
            model.LineAmountModeId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.LineAmountMode, storeScope);
            model.UseOrderCurrency_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.UseOrderCurrency, storeScope);
            model.MaxUploadAttempts_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.MaxUploadAttempts, storeScope);
            model.ContactModeId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.ContactMode, storeScope);
            model.SingleContactName_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.SingleContactName, storeScope);
            model.UseCompanyAsContactName_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.UseCompanyAsContactName, storeScope);
            model.ItemSyncModeId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.ItemSyncMode, storeScope);
            model.ProductKeyId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.ProductKey, storeScope);
            model.SalesAccountId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.SalesAccountId, storeScope);
            model.ShippingAccountId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.ShippingAccountId, storeScope);
            model.PaymentFeeAccountId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.PaymentFeeAccountId, storeScope);
            model.RoundingAccountId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.RoundingAccountId, storeScope);
            model.RefundAccountId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.RefundAccountId, storeScope);
            model.ProductPurchaseAccountId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.ProductPurchaseAccountId, storeScope);
            model.DefaultTaxRateId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.DefaultTaxRateId, storeScope);
            model.ShippingTaxRateId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.ShippingTaxRateId, storeScope);
            model.ZeroTaxRateId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.ZeroTaxRateId, storeScope);
            model.CreatePayments_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.CreatePayments, storeScope);
            model.DefaultPaymentBankAccountId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.DefaultPaymentBankAccountId, storeScope);
            model.GiftCardBankAccountId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.GiftCardBankAccountId, storeScope);
            model.RewardPointsBankAccountId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.RewardPointsBankAccountId, storeScope);
            model.SyncRefunds_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.SyncRefunds, storeScope);
            model.VoidCancelledOrders_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.VoidCancelledOrders, storeScope);
            model.LogModeId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.LogMode, storeScope);
        }

        return model;
    }
    #endregion
}    
