using System;
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Misc.SageAccounting.Api;

namespace MelveVo.Plugin.Misc.SageAccounting;

/// <summary>
/// Represents plugin constants
/// </summary>
public static class SageAccountingDefaults
{
    #region Scheduled tasks

    /// <summary>Task type used to run scheduled exports.</summary>
    public const string TaskType = "MelveVo.Plugin.Misc.SageAccounting.SageAccountingTask";

    /// <summary>Name shown for exports in the nopCommerce schedule admin area.</summary>
    public const string TaskName = "Sage Accounting (export orders)";

    /// <summary>Task type used to download the current stock quantity from Sage.</summary>
    public const string StockTaskType = "MelveVo.Plugin.Misc.SageAccounting.SageStockTask";

    /// <summary>Name shown for the stock download in the nopCommerce schedule admin area.</summary>
    public const string StockTaskName = "Sage Accounting (download stock quantities)";

    #endregion

    #region Sage endpoints

    /// <summary>Address standing in for every Sage address below (configuration key Sage:BaseUrl); empty = the real Sage addresses.</summary>
    public static string SageBaseUrl { get; set; }

    private static string At(string url) => string.IsNullOrWhiteSpace(SageBaseUrl) ? url : SageBaseUrl.Trim().TrimEnd('/') + new Uri(url).AbsolutePath;

    public static string AuthorizeUrl => At("https://www.sageone.com/oauth2/auth/central");
    public static string TokenUrl => At("https://oauth.accounting.sage.com/token");
    public static string RevocationUrl => At("https://oauth.accounting.sage.com/revoke");
    public static string ApiBaseUrl => At("https://api.accounting.sage.com/v3.1/");

    /// <summary>Host of the Sage API.</summary>
    public const string ApiHost = "api.accounting.sage.com";

    /// <summary>Address the API paths (<see cref="Version"/>/resource) are relative to.</summary>
    public static string BaseUrl => At("https://" + ApiHost + "/");
    public const string Version = "v3.1";

    public const string GrantTypeAuthorizationCode = "authorization_code";
    public const string GrantTypeRefreshToken = "refresh_token";
    public const string InvalidClientErrorCode = "invalid_client";
    public const string InvalidGrantErrorCode = "invalid_grant";

    /// <summary>$dataCode of a request refused by the rate limit.</summary>
    public const string RateLimitErrorCode = "RateLimitExceeded";

    public const string BusinessHeader = "X-Business";
    public const string Scope = "full_access";
    public const string AuthorizationFilter = "apiv3.1";
    public const string DefaultAuthorizationCountry = "gb";

    public const string UserAgent = "MelveVo-nopCommerce-SageAccounting/1.00";

    /// <summary>Per request.</summary>
    public const int RequestTimeoutSeconds = 60;
    public const int MaxAttemptsPerRequest = 3;
    public const int ItemsPerPage = 200;

    /// <summary>Hard ceiling on pages walked in a single listing call.</summary>
    public const int MaxPages = 50;

    #endregion

    #region API resources

    public const string BusinessesResource = "businesses";
    public const string FinancialSettingsResource = "financial_settings";
    public const string BusinessSettingsResource = "business_settings";
    public const string LedgerAccountsResource = "ledger_accounts";
    public const string BankAccountsResource = "bank_accounts";
    public const string TaxRatesResource = "tax_rates";
    public const string CurrenciesResource = "currencies";
    public const string CountriesResource = "countries";
    public const string AddressTypesResource = "address_types";
    public const string PaymentMethodsResource = "payment_methods";
    public const string ProductSalesPriceTypesResource = "product_sales_price_types";
    public const string AddressRegionsResource = "address_regions";
    public const string ContactsResource = "contacts";
    public const string ProductsResource = "products";
    public const string StockItemsResource = "stock_items";
    public const string SalesInvoicesResource = "sales_invoices";
    public const string SalesCreditNotesResource = "sales_credit_notes";
    public const string ContactPaymentsResource = "contact_payments";
    public const string ContactAllocationsResource = "contact_allocations";

    #endregion

    #region Limits

    /// <summary>Length limits of the fields sent to Sage.</summary>
    public const int MaxItemCodeLength = 50;
    public const int MaxItemDescriptionLength = 255;
    public const int MaxLineDescriptionLength = 500;
    public const int MaxReferenceLength = 25;
    public const int MaxNotesLength = 2000;
    public const int MaxContactNameLength = 255;
    public const int MaxInvoiceNumberLength = 255;
    public const int MaxUrlLength = 500;

    public const int MaxRedemptionIdsLength = 400;

    #endregion

    #region Sage type ids

    public const string CustomerContactType = "CUSTOMER";
    public const string DeliveryAddressType = "DELIVERY";

    public const string CustomerReceipt = "CUSTOMER_RECEIPT";

    public const string CustomerRefund = "CUSTOMER_REFUND";
    public const string CustomerAllocation = "CUSTOMER_ALLOCATION";

    public const string StatusDraft = "DRAFT";
    public const string StatusUnpaid = "UNPAID";
    public const string StatusPartPaid = "PART_PAID";
    public const string StatusPaid = "PAID";
    public const string StatusVoid = "VOID";

    public const string VoidReason = "Cancelled in the web store";

    public const string CanadaCountryCode = "CA";
    public const string GermanyCountryCode = "DE";

    #endregion

    #region Upload tuning

    /// <summary>The window in which unreconciled uploads are re-checked.</summary>
    public const int UploadRecoveryDays = 30;

    /// <summary>Orders fetched per scan.</summary>
    public const int ScanPageSize = 200;

    /// <summary>Orders fetched per batch while queueing or exporting.</summary>
    public const int QueueBatchSize = 50;

    /// <summary>Longest of any Sage-assigned identifier accepted into the database.</summary>
    public const int MaxIdLength = 100;

    /// <summary>Longest request or response content written to the export log.</summary>
    public const int MaxLoggedDetailsLength = 100000;

    public const string PaymentNotRequired = "n/a";

    /// <summary>Prefix of administrator notes written back to orders.</summary>
    public const string OrderNotePrefix = "Sage.";

    #endregion

    #region Cache keys

    /// <summary>Lifetime of cached Sage list results.</summary>
    public const int ListCacheMinutes = 10;

    #endregion

    #region State and setting names

    /// <summary>Name of the stored refresh token state.</summary>
    public const string RefreshTokenStateName = "RefreshToken";

    /// <summary>Legacy setting prefix of the stored state.</summary>
    public const string LegacyStateSettingPrefix = "SageAccountingSettings.";

    public const int MaxStateNameLength = 200;

    /// <summary>Key under which the OAuth state value is stored.</summary>
    public const string OAuthStateAttribute = "ZENDATRASageAccountingPage.OAuthState";

    public const string HideOrderBlockAttribute = "ZENDATRASageAccountingPage.HideOrderBlock";
    public const string HideSyncSearchBlockAttribute = "ZENDATRASageAccountingPage.HideSyncSearchBlock";
    public const string HideLogSearchBlockAttribute = "ZENDATRASageAccountingPage.HideLogSearchBlock";

    /// <summary>Shared prefix of every per-page attribute.</summary>
    public const string AdminPageAttributePrefix = "ZENDATRASageAccountingPage";

    public const string PaymentAccountSettingPrefix = "SageAccountingSettings.PaymentAccount.";

    #endregion

    #region Timeouts and retry policy

    /// <summary>Longest retry delay honoured.</summary>
    public static TimeSpan MaxRetryDelay => TimeSpan.FromSeconds(65);

    /// <summary>Delays between retries.</summary>
    public static TimeSpan[] RetryDelays { get; } =
    {
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(2),
        TimeSpan.FromHours(4),
        TimeSpan.FromHours(8),
        TimeSpan.FromHours(12),
        TimeSpan.FromHours(24),
    };

    /// <summary>Fallback delay after a rate limited request.</summary>
    public static TimeSpan RateLimitFallback => TimeSpan.FromMinutes(5);

    /// <summary>An access token is renewed once it is within this margin of expiry.</summary>
    public static TimeSpan AccessTokenRenewalMargin => TimeSpan.FromMinutes(1);

    /// <summary>Window in which a token counts as recently issued.</summary>
    public static TimeSpan RecentTokenWindow => TimeSpan.FromMinutes(2);

    /// <summary>How long the admin UI waits for a manually started run before rendering the results.</summary>
    public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

    #endregion

    #region Amount handling

    public const decimal RoundingTolerance = 1.00M;

    public const decimal BaseTotalTolerance = 0.05M;

    public const decimal RefundRoundingTolerance = 0.05M;

    #endregion

    #region Payment methods

    /// <summary>Preference order of the Sage payment method (its id in Sage) given to receipts and refund payments.</summary>
    public static string[] PreferredPaymentMethods { get; } =
    {
        "CREDIT_DEBIT",
        "BANK_TRANSFER",
        "CASH",
    };

    /// <summary>Picks the HTTPS web link from a list of Sage links.</summary>
    public static string GetWebLink(IEnumerable<SageLink> links)
    {
        var link = links?
            .Where(item => !string.IsNullOrWhiteSpace(item?.Href))
            .OrderBy(item => string.Equals(item.Rel, "web", StringComparison.InvariantCultureIgnoreCase) ? 0 : 1)
            .ThenBy(item => string.Equals(item.Type, "text/html", StringComparison.InvariantCultureIgnoreCase) ? 0 : 1)
            .FirstOrDefault(item => string.Equals(item.Rel, "web", StringComparison.InvariantCultureIgnoreCase)
                || string.Equals(item.Type, "text/html", StringComparison.InvariantCultureIgnoreCase));

        if (link == null || !Uri.TryCreate(link.Href.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return null;

        return link.Href.Trim().Length <= MaxUrlLength ? link.Href.Trim() : null;
    }

    /// <summary>Response headers that may carry a request identifier, in the order they are checked.</summary>
    public static string[] RequestIdHeaders { get; } =
    {
        "X-Sage-Request-Id",
        "X-Request-Id",
        "Request-Id",
    };

    #endregion

    #region Authorization countries

    /// <summary>
    /// Regional versions of Sage accounting, offered on the connect page's country selector.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<(string Code, string Name)> AuthorizationCountries { get; } = new List<(string Code, string Name)>
    {
        ("ca", "Canada (qc.accounting.sage.com)"),
        ("de", "Deutschland (de.accounting.sage.com)"),
        ("fr", "France (fr.accounting.sage.com)"),
        ("gb", "UK (accounting.sage.com)"),
        ("ie", "Ireland (accounting.sage.com/ie)"),
        ("au", "Australia (au.accounting.sage.com)"),
        ("us", "United States (us.accounting.sage.com)"),
    };

    #endregion

    #region Admin UI

    /// <summary>Folder of the plug-in's views.</summary>
    public const string PluginViewsPath = "~/Plugins/Misc.SageAccounting/Views/";

    /// <summary>Prefix of the admin screens' locale resources.</summary>
    public const string LocaleKeyPrefix = "Admin.MelveVo.Plugin.Misc.SageAccounting.";

    public static class Views
    {
        public const string ComponentsOrderListButtons = PluginViewsPath + "Components/OrderListButtons.cshtml";
        public const string ComponentsOrderDetailsButtons = PluginViewsPath + "Components/OrderDetailsButtons.cshtml";
        public const string ComponentsOrderDetailsBlock = PluginViewsPath + "Components/OrderDetailsBlock.cshtml";
    }

    public static class Numbers
    {
        public const string FormatString = "0.00";
    }

    public static class Preferences
    {
        public const string AutoFocusOrderNumberAttribute = AdminPageAttributePrefix + ".AutoFocusOrderNumber";
    }

    #endregion
}
