/*
 * Shows and saves the plugin's admin configuration page. A valid POST writes the settings,
 * refreshes the registration through vsn, shows a success notice and then re-renders the page
 * through the GET action. SaveSettingsAsync first normalizes the submitted values onto the scoped
 * settings object. It then writes five fields globally, writes the rest as per-store overridable
 * settings, stores per-payment-method bank accounts from raw form fields, clears the settings
 * caches once and finally switches the Sage business if a different one was chosen.
 */
using MelveVo.Plugin.Misc.SageAccounting.Models;
using MelveVo.Plugin.Misc.SageAccounting.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.SageAccounting.Controllers;

[AuthorizeAdmin, AutoValidateAntiforgeryToken, Area(AreaNames.ADMIN)]
public partial class SageAccountingSettingsController : BaseAdminController
{
    /// <summary>
    /// Both actions require the manage-settings permission.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure()
    {
        // The view receives a freshly prepared model, so what it shows always reflects stored
        // settings and the current state of Sage.
        return View(GetViewPath("Configure"), await PrepareConfigureModelAsync());
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure(ConfigurationModel model, IFormCollection form)
    {
        // When validation fails nothing is saved and no notice is shown. The page is still rebuilt
        // from stored settings, so the rejected values are not shown back.
        if (ModelState.IsValid)
        {
            // The active store scope decides which store the overridable settings are written for.
            // Scope 0 means global.
            var storeScope = await GetActiveStoreScopeConfigurationAsync();
            await SaveSettingsAsync(storeScope, model, form);
            // This is awaited after SaveSettingsAsync has finished, so all settings are already
            // written when it runs.
            await vsn.RefreshRegisterAsync();
            notificationService.SuccessNotification(await localizationService.GetResourceAsync("Admin.Plugins.Saved"));
        }

        // The GET action is called directly instead of redirecting, so the rebuilt page is
        // returned as the response to the POST.
        return await Configure();
    }

    /// <summary>
    /// The order matters here: all values are assigned first, then written with cache clearing off,
    /// then the caches are cleared once, and only after that is the business switched.
    /// </summary>
    private async Task SaveSettingsAsync(int storeScope, ConfigurationModel model, IFormCollection form)
    {
        // These settings are loaded for the store scope, so any field the store does not override
        // holds the global value.
        var settings = await settingService.LoadSettingAsync<SageAccountingSettings>(storeScope);

        settings.Enabled = model.Enabled;
        // A null ClientId stays null. Otherwise surrounding spaces are removed.
        settings.ClientId = model.ClientId?.Trim();
        // A blank secret field leaves the stored secret unchanged, so the form can be saved
        // without typing the secret again.
        if (!string.IsNullOrWhiteSpace(model.ClientSecret))
            settings.ClientSecret = model.ClientSecret.Trim();
        // The country is normalized the same way as when the page is prepared, so the saved value
        // matches one of the shown options.
        settings.AuthorizationCountry = SageHttpClient.NormalizeCountry(model.AuthorizationCountry);

        // Every enum id goes through ParseEnum together with the member given as its fallback.
        settings.ExportTrigger = ParseEnum(model.ExportTriggerId, Domain.ExportTrigger.OrderPaid);
        settings.ExportFromDateUtc = model.ExportFromDateUtc;

        settings.InvoiceStatus = ParseEnum(model.InvoiceStatusId, Domain.SageInvoiceStatus.Posted);
        settings.InvoiceReferenceTemplate = model.InvoiceReferenceTemplate?.Trim() ?? string.Empty;
        settings.InvoiceNotesTemplate = model.InvoiceNotesTemplate?.Trim() ?? string.Empty;
        settings.InvoiceDateSource = ParseEnum(model.InvoiceDateSourceId, Domain.InvoiceDateSource.OrderCreated);
        // DueDays is limited to 0 to 365. For example, 400 is saved as 365 and -5 as 0.
        settings.DueDays = Math.Clamp(model.DueDays, 0, 365);
        settings.LineAmountMode = ParseEnum(model.LineAmountModeId, Domain.LineAmountMode.Exclusive);
        settings.UseOrderCurrency = model.UseOrderCurrency;
        // MaxUploadAttempts is limited to 1 to 100, so 0 is saved as 1.
        settings.MaxUploadAttempts = Math.Clamp(model.MaxUploadAttempts, 1, 100);

        settings.ContactMode = ParseEnum(model.ContactModeId, Domain.ContactMode.PerCustomer);
        settings.SingleContactName = model.SingleContactName?.Trim() ?? string.Empty;
        settings.UseCompanyAsContactName = model.UseCompanyAsContactName;

        settings.ItemSyncMode = ParseEnum(model.ItemSyncModeId, Domain.ItemSyncMode.DescriptionOnly);
        settings.ProductKey = ParseEnum(model.ProductKeyId, Domain.ProductKey.Sku);
        // Id and text fields are trimmed, and a null value is saved as an empty string.
        settings.SalesAccountId = model.SalesAccountId?.Trim() ?? string.Empty;
        settings.ShippingAccountId = model.ShippingAccountId?.Trim() ?? string.Empty;
        settings.PaymentFeeAccountId = model.PaymentFeeAccountId?.Trim() ?? string.Empty;
        settings.RoundingAccountId = model.RoundingAccountId?.Trim() ?? string.Empty;
        settings.RefundAccountId = model.RefundAccountId?.Trim() ?? string.Empty;
        settings.ProductPurchaseAccountId = model.ProductPurchaseAccountId?.Trim() ?? string.Empty;
        settings.DefaultTaxRateId = model.DefaultTaxRateId?.Trim() ?? string.Empty;
        settings.ShippingTaxRateId = model.ShippingTaxRateId?.Trim() ?? string.Empty;
        settings.ZeroTaxRateId = model.ZeroTaxRateId?.Trim() ?? string.Empty;

        settings.CreatePayments = model.CreatePayments;
        settings.DefaultPaymentBankAccountId = model.DefaultPaymentBankAccountId?.Trim() ?? string.Empty;
        settings.GiftCardBankAccountId = model.GiftCardBankAccountId?.Trim() ?? string.Empty;
        settings.RewardPointsBankAccountId = model.RewardPointsBankAccountId?.Trim() ?? string.Empty;

        settings.SyncRefunds = model.SyncRefunds;
        settings.VoidCancelledOrders = model.VoidCancelledOrders;

        settings.LogMode = ParseEnum(model.LogModeId, Domain.IntegrationLogMode.All);
        settings.DownloadStock = model.DownloadStock;
        settings.DownloadPrices = model.DownloadPrices;
        // Negative retention is saved as 0. There is no upper bound.
        settings.LogRetentionDays = Math.Max(0, model.LogRetentionDays);
        settings.showDebugInfo = model.showDebugInfo;
        settings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;

        // These five fields are always written without a store id, whatever the current scope.
        await settingService.SaveSettingAsync(settings, x => x.DownloadStock, clearCache: false);
        await settingService.SaveSettingAsync(settings, x => x.DownloadPrices, clearCache: false);
        await settingService.SaveSettingAsync(settings, x => x.LogRetentionDays, clearCache: false);
        await settingService.SaveSettingAsync(settings, x => x.showDebugInfo, clearCache: false);
        await settingService.SaveSettingAsync(settings, x => x.SerialNumber, clearCache: false);

        // For each field, the store-specific value is written when its override box is ticked or
        // when the scope is global. Otherwise the store-specific record is removed, so the store
        // inherits the global value. BusinessId is not written here; it changes only through
        // SelectBusinessAsync below.
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ClientId, model.ClientId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ClientSecret, model.ClientSecret_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AuthorizationCountry, model.AuthorizationCountry_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ExportTrigger, model.ExportTriggerId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ExportFromDateUtc, model.ExportFromDateUtc_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.InvoiceStatus, model.InvoiceStatusId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.InvoiceReferenceTemplate, model.InvoiceReferenceTemplate_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.InvoiceNotesTemplate, model.InvoiceNotesTemplate_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.InvoiceDateSource, model.InvoiceDateSourceId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DueDays, model.DueDays_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LineAmountMode, model.LineAmountModeId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UseOrderCurrency, model.UseOrderCurrency_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MaxUploadAttempts, model.MaxUploadAttempts_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ContactMode, model.ContactModeId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SingleContactName, model.SingleContactName_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UseCompanyAsContactName, model.UseCompanyAsContactName_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ItemSyncMode, model.ItemSyncModeId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ProductKey, model.ProductKeyId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SalesAccountId, model.SalesAccountId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ShippingAccountId, model.ShippingAccountId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PaymentFeeAccountId, model.PaymentFeeAccountId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RoundingAccountId, model.RoundingAccountId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RefundAccountId, model.RefundAccountId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ProductPurchaseAccountId, model.ProductPurchaseAccountId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DefaultTaxRateId, model.DefaultTaxRateId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ShippingTaxRateId, model.ShippingTaxRateId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ZeroTaxRateId, model.ZeroTaxRateId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CreatePayments, model.CreatePayments_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DefaultPaymentBankAccountId, model.DefaultPaymentBankAccountId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.GiftCardBankAccountId, model.GiftCardBankAccountId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RewardPointsBankAccountId, model.RewardPointsBankAccountId_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SyncRefunds, model.SyncRefunds_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.VoidCancelledOrders, model.VoidCancelledOrders_OverrideForStore, storeScope, false);
        await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LogMode, model.LogModeId_OverrideForStore, storeScope, false);

        // Payment method bank accounts are not model properties. Each one is read from a form
        // field named after the plugin's system name. A field that is missing gives an empty
        // string.
        foreach (var paymentMethod in await paymentPluginManager.LoadAllPluginsAsync())
        {
            var key = SageAccountingDefaults.PaymentAccountSettingPrefix + paymentMethod.PluginDescriptor.SystemName;
            var value = form[$"PaymentBankAccount_{paymentMethod.PluginDescriptor.SystemName}"].ToString()?.Trim() ?? string.Empty;

            // For a specific store, a value equal to the global one is not stored again. Instead
            // any existing store record is deleted so the store keeps following the global value.
            // For example, with global "A1" and "A1" submitted, the store row is removed.
            if (storeScope > 0)
            {
                // No store id is passed, so this reads the global value.
                var current = await settingService.GetSettingByKeyAsync<string>(key, string.Empty);
                if (value == (current ?? string.Empty))
                {
                    // Passing false prevents falling back to the global record, so only a
                    // store-specific record can be found and deleted.
                    var setting = await settingService.GetSettingAsync(key, storeScope, false);
                    if (setting is not null)
                        await settingService.DeleteSettingAsync(setting);
                    continue;
                }
            }

            // In every other case the value is written for the scope, including an empty string
            // that clears a previous choice.
            await settingService.SetSettingAsync(key, value, storeScope, false);
        }

        // Every save above turned cache clearing off, so the settings cache and the all-settings
        // dictionary cache are cleared here, once.
        await settingService.ClearCacheAsync();
        await staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

        // The business is switched only when a non-blank id differs, ignoring case, from the
        // BusinessId loaded at the start of this method. A failure is shown as an error
        // notification and does not undo the settings already saved.
        if (!string.IsNullOrWhiteSpace(model.BusinessId)
            && !string.Equals(model.BusinessId, settings.BusinessId, StringComparison.InvariantCultureIgnoreCase))
        {
            var error = await sageAccountingService.SelectBusinessAsync(storeScope, model.BusinessId);
            if (!string.IsNullOrEmpty(error))
                notificationService.ErrorNotification(error, true);
        }
    }
}
