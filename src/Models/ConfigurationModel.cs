/*
 * Carries the accounting plugin's settings between the nopCommerce admin configuration page and
 * its controller. Under nopCommerce's multi-store convention, most settings come in pairs. One
 * property holds the value, and a matching X_OverrideForStore flag marks whether that value
 * belongs to the store chosen by ActiveStoreScopeConfiguration rather than to all stores. Each
 * Available list holds the dropdown options for one selection. Those options have string values,
 * and the selection is bound back to either a string id or an int id. Licence details travel in
 * the same model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SageAccounting.Models;

/// <summary>
/// Represents a configuration model
/// </summary>
public record ConfigurationModel : BaseNopModel
{
    #region Ctor

    /// <summary>
    /// Every option list and the payment-method list are created empty, so a new instance never has
    /// a null collection to enumerate or bind into.
    /// </summary>
    public ConfigurationModel()
    {
        AvailableAuthorizationCountries = new List<SelectListItem>();
        AvailableBusinesses = new List<SelectListItem>();
        AvailableExportTriggers = new List<SelectListItem>();
        AvailableInvoiceStatuses = new List<SelectListItem>();
        AvailableInvoiceDateSources = new List<SelectListItem>();
        AvailableLineAmountModes = new List<SelectListItem>();
        AvailableContactModes = new List<SelectListItem>();
        AvailableItemSyncModes = new List<SelectListItem>();
        AvailableProductKeys = new List<SelectListItem>();
        AvailableSalesAccounts = new List<SelectListItem>();
        AvailableOptionalSalesAccounts = new List<SelectListItem>();
        AvailableOptionalAccounts = new List<SelectListItem>();
        AvailableBankAccounts = new List<SelectListItem>();
        AvailableTaxRates = new List<SelectListItem>();
        AvailableOptionalTaxRates = new List<SelectListItem>();
        AvailableLogModes = new List<SelectListItem>();
        PaymentMethods = new List<PaymentMethodModel>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// In nopCommerce this is the id of the store being edited, with 0 meaning the all-stores
    /// scope, where override flags have no effect.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.Enabled")]
    public bool Enabled { get; set; }
    /// <summary>
    /// The flag is bound as a separate checkbox, so a posted value and its override state arrive
    /// independently. Enabled can be posted true while the flag is false, which leaves the value
    /// unscoped to the current store.
    /// </summary>
    public bool Enabled_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.ClientId")]
    public string ClientId { get; set; }
    public bool ClientId_OverrideForStore { get; set; }

    /// <summary>
    /// Password data type makes the field render as a masked input, and NoTrim stops nopCommerce
    /// from trimming the posted string. Leading or trailing spaces in the secret are therefore kept
    /// exactly as typed.
    /// </summary>
    [DataType(DataType.Password)]
    [NoTrim]
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.ClientSecret")]
    public string ClientSecret { get; set; }
    public bool ClientSecret_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.AuthorizationCountry")]
    public string AuthorizationCountry { get; set; }
    public bool AuthorizationCountry_OverrideForStore { get; set; }
    /// <summary>
    /// Options for AuthorizationCountry; the chosen item's Value string is what binds to that
    /// property.
    /// </summary>
    public IList<SelectListItem> AvailableAuthorizationCountries { get; set; }

    /// <summary>
    /// Unlike most settings here, RedirectUri and Scopes have no override flag, so this model
    /// carries no per-store state for them.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.RedirectUri")]
    public string RedirectUri { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.Scopes")]
    public string Scopes { get; set; }
    /// <summary>
    /// Connection status flags with no display-name attribute and no override flag, held alongside
    /// the form fields rather than as labelled inputs.
    /// </summary>
    public bool IsConnected { get; set; }
    public bool HasAuthorization { get; set; }

    /// <summary>
    /// The business is chosen by string id from AvailableBusinesses. The name, country code,
    /// currency and demo flag after it describe that business and carry no override flags.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.Business")]
    public string BusinessId { get; set; }
    public IList<SelectListItem> AvailableBusinesses { get; set; }
    public string BusinessName { get; set; }
    public string BusinessCountryCode { get; set; }
    public string BusinessCurrency { get; set; }
    public bool IsDemoBusiness { get; set; }
    public string ListsError { get; set; }

    /// <summary>
    /// Bound from a dropdown whose option values are strings, so each option Value must parse as an
    /// int. For example, an option with Value "2" binds ExportTriggerId = 2.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.ExportTrigger")]
    public int ExportTriggerId { get; set; }
    public bool ExportTriggerId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableExportTriggers { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.ExportFromDateUtc")]
    public DateTime ExportFromDateUtc { get; set; }
    public bool ExportFromDateUtc_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.InvoiceStatus")]
    public int InvoiceStatusId { get; set; }
    public bool InvoiceStatusId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableInvoiceStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.InvoiceReferenceTemplate")]
    public string InvoiceReferenceTemplate { get; set; }
    public bool InvoiceReferenceTemplate_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.InvoiceNotesTemplate")]
    public string InvoiceNotesTemplate { get; set; }
    public bool InvoiceNotesTemplate_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.InvoiceDateSource")]
    public int InvoiceDateSourceId { get; set; }
    public bool InvoiceDateSourceId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableInvoiceDateSources { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.DueDays")]
    public int DueDays { get; set; }
    public bool DueDays_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.LineAmountMode")]
    public int LineAmountModeId { get; set; }
    public bool LineAmountModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableLineAmountModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.UseOrderCurrency")]
    public bool UseOrderCurrency { get; set; }
    public bool UseOrderCurrency_OverrideForStore { get; set; }

    /// <summary>
    /// Also an unconstrained int, so this model itself accepts 0 or negative values.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.MaxUploadAttempts")]
    public int MaxUploadAttempts { get; set; }
    public bool MaxUploadAttempts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.ContactMode")]
    public int ContactModeId { get; set; }
    public bool ContactModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableContactModes { get; set; }

    /// <summary>
    /// A string setting with an override flag, edited as free text and not picked from a list.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.SingleContactName")]
    public string SingleContactName { get; set; }
    public bool SingleContactName_OverrideForStore { get; set; }

    /// <summary>
    /// A plain boolean choice with its own override flag, independent of ContactModeId.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.UseCompanyAsContactName")]
    public bool UseCompanyAsContactName { get; set; }
    public bool UseCompanyAsContactName_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.ItemSyncMode")]
    public int ItemSyncModeId { get; set; }
    public bool ItemSyncModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableItemSyncModes { get; set; }

    /// <summary>
    /// Chosen from AvailableProductKeys and stored as an int id, in the same way as the other mode
    /// selections.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.ProductKey")]
    public int ProductKeyId { get; set; }
    public bool ProductKeyId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableProductKeys { get; set; }

    /// <summary>
    /// Account selections are kept as string ids, unlike the mode settings stored as ints. Each has
    /// its own override flag, while the three account option lists below are shared among these
    /// properties.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.SalesAccountId")]
    public string SalesAccountId { get; set; }
    public bool SalesAccountId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.ShippingAccountId")]
    public string ShippingAccountId { get; set; }
    public bool ShippingAccountId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.PaymentFeeAccountId")]
    public string PaymentFeeAccountId { get; set; }
    public bool PaymentFeeAccountId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.RoundingAccountId")]
    public string RoundingAccountId { get; set; }
    public bool RoundingAccountId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.RefundAccountId")]
    public string RefundAccountId { get; set; }
    public bool RefundAccountId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.ProductPurchaseAccountId")]
    public string ProductPurchaseAccountId { get; set; }
    public bool ProductPurchaseAccountId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableSalesAccounts { get; set; }
    public IList<SelectListItem> AvailableOptionalSalesAccounts { get; set; }
    public IList<SelectListItem> AvailableOptionalAccounts { get; set; }

    /// <summary>
    /// Tax-rate selections are likewise string ids. Two option lists follow: AvailableTaxRates and
    /// a separate AvailableOptionalTaxRates.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.DefaultTaxRateId")]
    public string DefaultTaxRateId { get; set; }
    public bool DefaultTaxRateId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.ShippingTaxRateId")]
    public string ShippingTaxRateId { get; set; }
    public bool ShippingTaxRateId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.ZeroTaxRateId")]
    public string ZeroTaxRateId { get; set; }
    public bool ZeroTaxRateId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableTaxRates { get; set; }
    public IList<SelectListItem> AvailableOptionalTaxRates { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.CreatePayments")]
    public bool CreatePayments { get; set; }
    public bool CreatePayments_OverrideForStore { get; set; }

    /// <summary>
    /// Bank account selections for default payments, gift cards and reward points all draw on the
    /// single AvailableBankAccounts list.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.DefaultPaymentBankAccountId")]
    public string DefaultPaymentBankAccountId { get; set; }
    public bool DefaultPaymentBankAccountId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.GiftCardBankAccountId")]
    public string GiftCardBankAccountId { get; set; }
    public bool GiftCardBankAccountId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.RewardPointsBankAccountId")]
    public string RewardPointsBankAccountId { get; set; }
    public bool RewardPointsBankAccountId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableBankAccounts { get; set; }
    /// <summary>
    /// One row per payment method, each carrying its own bank account choice. The list as a whole
    /// has no override flag.
    /// </summary>
    public IList<PaymentMethodModel> PaymentMethods { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.SyncRefunds")]
    public bool SyncRefunds { get; set; }
    public bool SyncRefunds_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.VoidCancelledOrders")]
    public bool VoidCancelledOrders { get; set; }
    public bool VoidCancelledOrders_OverrideForStore { get; set; }

    /// <summary>
    /// DownloadStock, DownloadPrices, LogRetentionDays and showDebugInfo have no override flags, so
    /// this model gives them no per-store scoping.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.DownloadStock")]
    public bool DownloadStock { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.DownloadPrices")]
    public bool DownloadPrices { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.LogMode")]
    public int LogModeId { get; set; }
    public bool LogModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableLogModes { get; set; }

    /// <summary>
    /// An int with no range attribute, so 0 or negative values bind as posted.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.LogRetentionDays")]
    public int LogRetentionDays { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    #endregion
    #region nested classes
    /// <summary>
    /// One payment method's row. SystemName identifies the method, FriendlyName is its label, and
    /// BankAccountId is the selected account as a string id. Being a record, two rows compare equal
    /// when all three values match.
    /// </summary>
    public record PaymentMethodModel : BaseNopModel
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string BankAccountId { get; set; }
    }

    #endregion
    #region Licensing Information

    /// <summary>
    /// SerialNumber and StoreUrl are plain strings with display names and no override flags.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.SerialNumber")]
    public string SerialNumber { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Fields.StoreUrl")]
    public string StoreUrl { get; set; }

    public LicenseStatus LicenseStatus { get; set; }
    /// <summary>
    /// Held as a string rather than a DateTime, so it carries the trial end as text and is not
    /// parsed or validated by this model.
    /// </summary>
    public string TrialPeriodEnd { get; set; }

    #endregion
}
