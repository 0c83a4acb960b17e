/*
 * Holds the plugin's configuration as one object with no behaviour of its own. Because it
 * implements the nopCommerce ISettings marker, the platform's settings service can load and save
 * it as a whole. The values are grouped into regions: connection and credentials, target business,
 * export timing and invoice layout, contacts, items, ledger accounts, tax rates, payments,
 * refunds, cancellation, stock and prices, logging, and other values.
 */
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Nop.Core;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.SageAccounting
{
    public class SageAccountingSettings : ISettings
    {
        #region General Settings

        public bool Enabled { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        /// <summary>
        /// RefreshToken is a public field, while every other member here is an auto-property.
        /// </summary>
        public string RefreshToken;
        public string AuthorizationCountry { get; set; }

        #endregion

        #region Organization Settings

        public string BusinessId { get; set; }
        public string BusinessName { get; set; }
        public string BusinessCountryCode { get; set; }
        public string BusinessCurrency { get; set; }
        public bool IsDemoBusiness { get; set; }

        #endregion

        #region Timing & Invoice Creation Settings

        /// <summary>
        /// ExportTrigger, InvoiceStatus, InvoiceDateSource, LineAmountMode, ContactMode,
        /// ItemSyncMode, ProductKey and LogMode are enums from the Domain namespace, so their
        /// allowed values are fixed by those types.
        /// </summary>
        public ExportTrigger ExportTrigger { get; set; }
        public DateTime ExportFromDateUtc { get; set; }

        public SageInvoiceStatus InvoiceStatus { get; set; }
        public string InvoiceReferenceTemplate { get; set; }
        public string InvoiceNotesTemplate { get; set; }

        public InvoiceDateSource InvoiceDateSource { get; set; }
        /// <summary>
        /// DueDays is a plain int with no range enforced here, so zero or negative values are
        /// accepted as stored.
        /// </summary>
        public int DueDays { get; set; }

        public LineAmountMode LineAmountMode { get; set; }
        public bool UseOrderCurrency { get; set; }
        /// <summary>
        /// MaxUploadAttempts is likewise unchecked here, so zero or a negative count is not
        /// rejected by this class.
        /// </summary>
        public int MaxUploadAttempts { get; set; }

        #endregion

        #region Contacts (use single contact vs order customer)

        public ContactMode ContactMode { get; set; }
        public string SingleContactName { get; set; }

        public bool UseCompanyAsContactName { get; set; }

        #endregion

        #region Items (use sku vs own references to sage)

        public ItemSyncMode ItemSyncMode { get; set; }
        public ProductKey ProductKey { get; set; }

        #endregion

        #region Invoice lines / ledger accounts

        /// <summary>
        /// The account and tax-rate identifiers are kept as strings, and an empty or null value is
        /// not rejected here.
        /// </summary>
        public string SalesAccountId { get; set; }
        public string ShippingAccountId { get; set; }
        public string PaymentFeeAccountId { get; set; }
        public string RoundingAccountId { get; set; }
        public string RefundAccountId { get; set; }
        public string ProductPurchaseAccountId { get; set; }

        #endregion

        #region Tax Settings

        public string DefaultTaxRateId { get; set; }
        public string ShippingTaxRateId { get; set; }
        public string ZeroTaxRateId { get; set; }

        #endregion

        #region Payments

        public bool CreatePayments { get; set; }
        public string DefaultPaymentBankAccountId { get; set; }

        #endregion

        #region Special payment method mappings

        public string GiftCardBankAccountId { get; set; }
        public string RewardPointsBankAccountId { get; set; }

        #endregion

        #region Credit notes

        public bool SyncRefunds { get; set; }

        #endregion

        #region Cancellation

        public bool VoidCancelledOrders { get; set; }

        #endregion

        #region Stock & Prices

        public bool DownloadStock { get; set; }
        public bool DownloadPrices { get; set; }
        #endregion

        #region Logging & housekeeping

        public IntegrationLogMode LogMode { get; set; }
        /// <summary>
        /// LogRetentionDays is an int with no bounds applied in this class.
        /// </summary>
        public int LogRetentionDays { get; set; }

        #endregion

        #region Other Settings

        public bool showDebugInfo { get; set; }
        public string SerialNumber { get; set; }
        public int Version { get; set; }

        #endregion

    }
}
