/*
 * Defines the JSON shapes exchanged with the accounting API and maps each property to its
 * snake_case or "$"-prefixed wire name through JsonProperty. List calls come back wrapped in
 * SagePage<T>, and links to other resources arrive as SageRef stubs that carry an id and a label.
 * Request bodies carry referenced ids as plain strings and amounts as plain decimals, which
 * Newtonsoft.Json writes as JSON numbers. Amount fields on response types pass through
 * SageDecimalConverter, so a string or null amount gives a value or null instead of failing the
 * whole response. Properties marked JsonIgnore are computed labels or local values, and they are
 * never read from or written to JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.SageAccounting.Api;

/// <summary>
/// A HAL-style hyperlink attached to Sage resources.
/// </summary>
public class SageLink
{
    /// <summary>
    /// Link target URL.
    /// </summary>
    [JsonProperty("href")]
    public string? Href { get; set; }

    /// <summary>
    /// Relation name (e.g. "attachment", "next", "last").
    /// </summary>
    [JsonProperty("rel")]
    public string? Rel { get; set; }

    /// <summary>
    /// Media type (e.g. "application/pdf").
    /// </summary>
    [JsonProperty("type")]
    public string? Type { get; set; }
}

/// <summary>
/// A Sage API reference (a {id, displayed_as, ...} stub) used wherever Sage references another resource.
/// </summary>
public class SageRef
{
    /// <summary>
    /// Referenced object id.
    /// </summary>
    [JsonProperty("id")]
    public string? Id { get; set; }

    /// <summary>
    /// Display label for the referenced object.
    /// </summary>
    [JsonProperty("displayed_as")]
    public string? DisplayedAs { get; set; }

    /// <summary>
    /// API path of the referenced object.
    /// </summary>
    [JsonProperty("$path")]
    public string? Path { get; set; }

    /// <summary>
    /// HAL links attached to the referenced object.
    /// </summary>
    [JsonProperty("links")]
    public List<SageLink>? Links { get; set; }
}

/// <summary>
/// A Sage API page envelope. Sage returns list results as {"$total","$page","$next","$back","$itemsPerPage",
/// "$items":[...]} - note the "$"-prefixed paging fields.
/// </summary>
public class SagePage<T>
{
    /// <summary>
    /// Total number of matching items across all pages.
    /// </summary>
    [JsonProperty("$total")]
    public int? Total { get; set; }

    /// <summary>
    /// Current page number (1-based).
    /// </summary>
    [JsonProperty("$page")]
    public int? Page { get; set; }

    /// <summary>
    /// Fully qualified URL of the next page (only present when more results exist).
    /// </summary>
    [JsonProperty("$next")]
    public string? Next { get; set; }

    /// <summary>
    /// Fully qualified URL of the previous page (only present when there is one).
    /// </summary>
    [JsonProperty("$back")]
    public string? Back { get; set; }

    /// <summary>
    /// Page size for this response.
    /// </summary>
    [JsonProperty("$itemsPerPage")]
    public int? ItemsPerPage { get; set; }

    /// <summary>
    /// Items on this page.
    /// </summary>
    [JsonProperty("$items")]
    public List<T>? Items { get; set; }
}

/// <summary>
/// A structured Sage API error.
/// </summary>
public class SageApiError
{
    /// <summary>
    /// Error severity as reported by Sage.
    /// </summary>
    [JsonProperty("$severity")]
    public string? Severity { get; set; }

    /// <summary>
    /// Sage error code.
    /// </summary>
    [JsonProperty("$dataCode")]
    public string? DataCode { get; set; }

    /// <summary>
    /// Human-readable error message.
    /// </summary>
    [JsonProperty("$message")]
    public string? Message { get; set; }

    /// <summary>
    /// Source of the error (resource/attribute).
    /// </summary>
    [JsonProperty("$source")]
    public string? Source { get; set; }

    /// <summary>
    /// OAuth2 error code - populated on token-endpoint failures.
    /// </summary>
    [JsonProperty("error")]
    public string? Error { get; set; }

    /// <summary>
    /// OAuth2 error description - populated on token-endpoint failures.
    /// </summary>
    [JsonProperty("error_description")]
    public string? ErrorDescription { get; set; }
}

/// <summary>
/// An OAuth2 token response from the token endpoint (<see cref="SageAccountingDefaults.TokenUrl"/>).
/// </summary>
public class SageTokenResponse
{
    /// <summary>
    /// Access token used to sign API requests.
    /// </summary>
    [JsonProperty("access_token")]
    public string? AccessToken { get; set; }

    /// <summary>
    /// Access-token lifetime in seconds.
    /// </summary>
    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }

    /// <summary>
    /// Refresh token used to obtain a new access token.
    /// </summary>
    [JsonProperty("refresh_token")]
    public string? RefreshToken { get; set; }

    /// <summary>
    /// Refresh-token lifetime in seconds.
    /// </summary>
    [JsonProperty("refresh_token_expires_in")]
    public long RefreshTokenExpiresIn { get; set; }

    /// <summary>
    /// OAuth token type (e.g. "bearer").
    /// </summary>
    [JsonProperty("token_type")]
    public string? TokenType { get; set; }

    /// <summary>
    /// Granted OAuth scopes.
    /// </summary>
    [JsonProperty("scope")]
    public string? Scope { get; set; }

    /// <summary>
    /// id of the business user who triggered the token request.
    /// </summary>
    [JsonProperty("requested_by_id")]
    public string? RequestedById { get; set; }

    /// <summary>
    /// OAuth2 error code (on failure).
    /// </summary>
    [JsonProperty("error")]
    public string? Error { get; set; }

    /// <summary>
    /// OAuth2 error description (on failure).
    /// </summary>
    [JsonProperty("error_description")]
    public string? ErrorDescription { get; set; }
}

/// <summary>
/// A Sage business (company).
/// </summary>
public class SageBusiness
{
    /// <summary>
    /// Business id.
    /// </summary>
    [JsonProperty("id")]
    public string? Id { get; set; }

    /// <summary>
    /// Display label.
    /// </summary>
    [JsonProperty("displayed_as")]
    public string? DisplayedAs { get; set; }

    /// <summary>
    /// Legal business name.
    /// </summary>
    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Country reference.
    /// </summary>
    [JsonProperty("country")]
    public SageRef? Country { get; set; }

    /// <summary>
    /// Whether this is a demo/test company.
    /// </summary>
    [JsonProperty("is_demo")]
    public bool? IsDemo { get; set; }

    /// <summary>
    /// Subscriptions block - kept untyped; the exact shape varies per Sage tenant.
    /// </summary>
    [JsonProperty("subscriptions")]
    public JToken? Subscriptions { get; set; }

    /// <summary>
    /// Best available display name for the picker.
    /// </summary>
    [JsonIgnore]
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(Name) ? Name :
        !string.IsNullOrWhiteSpace(DisplayedAs) ? DisplayedAs :
        Id!;
}

/// <summary>
/// Financial settings of a Sage business (used to read the base currency code).
/// </summary>
public class SageFinancialSettings
{
    /// <summary>
    /// Base currency reference.
    /// </summary>
    [JsonProperty("base_currency")]
    public SageRef? BaseCurrency { get; set; }

    /// <summary>
    /// Whether multi-currency is enabled.
    /// </summary>
    [JsonProperty("multi_currency_enabled")]
    public bool? MultiCurrencyEnabled { get; set; }
}

/// <summary>
/// Business settings, including the default ledger accounts.
/// </summary>
public class SageBusinessSettings
{
    /// <summary>
    /// Default ledger accounts configured on the business.
    /// </summary>
    [JsonProperty("default_ledger_accounts")]
    public SageDefaultLedgerAccounts? DefaultLedgerAccounts { get; set; }
}

/// <summary>
/// Default ledger accounts configured on a Sage business.
/// </summary>
public class SageDefaultLedgerAccounts
{
    /// <summary>
    /// Default sales ledger account.
    /// </summary>
    [JsonProperty("sales_ledger_account")]
    public SageRef? SalesLedgerAccount { get; set; }

    /// <summary>
    /// Default product purchase ledger account.
    /// </summary>
    [JsonProperty("product_purchase_ledger_account")]
    public SageRef? ProductPurchaseLedgerAccount { get; set; }

    /// <summary>
    /// Default purchase ledger account.
    /// </summary>
    [JsonProperty("purchase_ledger_account")]
    public SageRef? PurchaseLedgerAccount { get; set; }
}

/// <summary>
/// A Sage ledger account (chart-of-accounts entry).
/// </summary>
public class SageLedgerAccount
{
    /// <summary>
    /// Ledger account id.
    /// </summary>
    [JsonProperty("id")]
    public string? Id { get; set; }

    /// <summary>
    /// Display label.
    /// </summary>
    [JsonProperty("displayed_as")]
    public string? DisplayedAs { get; set; }

    /// <summary>
    /// Name.
    /// </summary>
    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Display name (includes the nominal code).
    /// </summary>
    [JsonProperty("display_name")]
    public string? DisplayName { get; set; }

    /// <summary>
    /// Nominal code, e.g. "4000".
    /// </summary>
    [JsonProperty("nominal_code")]
    public string? NominalCode { get; set; }

    /// <summary>
    /// Ledger account type reference.
    /// </summary>
    [JsonProperty("ledger_account_type")]
    public SageRef? LedgerAccountType { get; set; }

    /// <summary>
    /// Whether the account is visible in sales documents.
    /// </summary>
    [JsonProperty("visible_in_sales")]
    public bool? VisibleInSales { get; set; }

    /// <summary>
    /// Whether the account is included in the chart of accounts.
    /// </summary>
    [JsonProperty("included_in_chart")]
    public bool? IncludedInChart { get; set; }

    /// <summary>
    /// Text shown in the picker (nominal code + name).
    /// </summary>
    [JsonIgnore]
    public string ListText
    {
        // Builds the picker label in two steps: it picks the best available name, then makes sure
        // the label begins with the nominal code. Nothing is cached, so every read recomputes the
        // label from the current field values and later changes show up at once.
        get
        {
            // Name fields are tried in the order DisplayName, Name, DisplayedAs, Id. The first two
            // are skipped when null, empty or whitespace, but DisplayedAs is skipped only when
            // null, so an empty DisplayedAs is chosen over Id. For example, a blank DisplayName
            // with Name "Sales Type A" gives "Sales Type A". If both are blank and DisplayedAs is
            // null, the Id is used.
            var text = !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName :
                       !string.IsNullOrWhiteSpace(Name) ? Name :
                       DisplayedAs ?? Id;
            // The code is added only when a nominal code is present and the chosen text does not
            // already start with it, so labels never show the code twice. For example, code "4000"
            // with DisplayName "4000 - Sales Type A" is left unchanged, while code "4000" with
            // only Name "Sales" becomes "4000 - Sales". When text is null, the null-conditional
            // call yields null, which is not true, so the code is still added.
            if (!string.IsNullOrWhiteSpace(NominalCode) && text?.StartsWith(NominalCode!, StringComparison.InvariantCulture) != true)
            {
                // The label becomes the code, a spaced hyphen, then the text. Concatenation treats
                // a null text as empty, so code "4000" with no name at all gives "4000 - ".
                text = NominalCode + " - " + text;
            }
            // Without a nominal code, the text from the fallback chain is returned unchanged. The
            // null-forgiving operator only silences the compiler's nullable warning and adds no
            // check at runtime.
            return text!;
        }
    }
}

/// <summary>
/// A Sage bank account.
/// </summary>
public class SageBankAccount
{
    /// <summary>
    /// Bank account id.
    /// </summary>
    [JsonProperty("id")]
    public string? Id { get; set; }

    /// <summary>
    /// Display label.
    /// </summary>
    [JsonProperty("displayed_as")]
    public string? DisplayedAs { get; set; }

    /// <summary>
    /// Bank account type reference.
    /// </summary>
    [JsonProperty("bank_account_type")]
    public SageRef? BankAccountType { get; set; }

    /// <summary>
    /// Linked ledger account reference.
    /// </summary>
    [JsonProperty("ledger_account")]
    public SageRef? LedgerAccount { get; set; }

    /// <summary>
    /// Currency reference.
    /// </summary>
    [JsonProperty("currency")]
    public SageRef? Currency { get; set; }

    /// <summary>
    /// Whether the account is active.
    /// </summary>
    [JsonProperty("is_active")]
    public bool? IsActive { get; set; }
}

/// <summary>
/// A Sage tax rate with its percentage.
/// </summary>
public class SageTaxRate
{
    /// <summary>
    /// Tax rate id.
    /// </summary>
    [JsonProperty("id")]
    public string? Id { get; set; }

    /// <summary>
    /// Display label.
    /// </summary>
    [JsonProperty("displayed_as")]
    public string? DisplayedAs { get; set; }

    /// <summary>
    /// Name, e.g. "GB standard rate".
    /// </summary>
    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Rate percentage, e.g. "9.0000".
    /// </summary>
    [JsonProperty("percentage"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? Percentage { get; set; }

    /// <summary>
    /// Whether the rate is visible.
    /// </summary>
    [JsonProperty("is_visible")]
    public bool? IsVisible { get; set; }

    /// <summary>
    /// Whether this is a combined rate.
    /// </summary>
    [JsonProperty("is_combined_rate")]
    public bool? IsCombinedRate { get; set; }

    /// <summary>
    /// Text shown in the picker (name + percentage).
    /// </summary>
    [JsonIgnore]
    public string ListText
    {
        // Recomputed on every read from Name, DisplayedAs, Id and Percentage. It joins a label
        // with an optional percentage suffix in brackets.
        get
        {
            // Name is used when it has visible characters. Otherwise DisplayedAs is used whenever
            // it is not null, even if empty, and Id is used only when DisplayedAs is null.
            var label = !string.IsNullOrWhiteSpace(Name) ? Name : DisplayedAs ?? Id;
            // The "0.####" format prints up to four decimal places, drops trailing zeros and drops
            // the decimal point for whole numbers. Invariant culture keeps a dot as the separator
            // whatever the server locale. For example, 20.0000 gives " (20%)", 17.5 gives "
            // (17.5%)" and 12.34567 rounds to " (12.3457%)". A null percentage, which the
            // converter also yields for blank or unparseable text, adds no suffix, while zero
            // still shows " (0%)".
            var pct = Percentage.HasValue ? " (" + Percentage.Value.ToString("0.####", CultureInfo.InvariantCulture) + "%)" : string.Empty;
            // Concatenation treats a null label as empty, so a rate with no name, label or id
            // still renders its suffix alone, such as " (20%)". Name "GB standard rate" with
            // percentage 20 gives "GB standard rate (20%)".
            return label + pct;
        }
    }
}

/// <summary>
/// A Sage address region (e.g. GB-ENG), used for main/delivery address regions.
/// </summary>
public class SageAddressRegion
{
    /// <summary>
    /// Region id.
    /// </summary>
    [JsonProperty("id")]
    public string? Id { get; set; }

    /// <summary>
    /// Display label.
    /// </summary>
    [JsonProperty("displayed_as")]
    public string? DisplayedAs { get; set; }

    /// <summary>
    /// Region code.
    /// </summary>
    [JsonProperty("code")]
    public string? Code { get; set; }

    /// <summary>
    /// Region name.
    /// </summary>
    [JsonProperty("name")]
    public string? Name { get; set; }
}

/// <summary>
/// A Sage contact (customer card).
/// </summary>
public class SageContact
{
    /// <summary>
    /// Contact id.
    /// </summary>
    [JsonProperty("id")]
    public string? Id { get; set; }

    /// <summary>
    /// Display label.
    /// </summary>
    [JsonProperty("displayed_as")]
    public string? DisplayedAs { get; set; }

    /// <summary>
    /// Contact name.
    /// </summary>
    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Reference number.
    /// </summary>
    [JsonProperty("reference")]
    public string? Reference { get; set; }

    /// <summary>
    /// Email address.
    /// </summary>
    [JsonProperty("email")]
    public string? Email { get; set; }

    /// <summary>
    /// Main contact person.
    /// </summary>
    [JsonProperty("main_contact_person")]
    public SageContactPerson? MainContactPerson { get; set; }

    /// <summary>
    /// Whether the contact is active.
    /// </summary>
    [JsonProperty("is_active")]
    public bool? IsActive { get; set; }

    /// <summary>
    /// GDPR-obfuscated flag exposed by Sage.
    /// </summary>
    [JsonProperty("gdpr_obfuscated")]
    public bool? GdprObfuscated { get; set; }

    /// <summary>
    /// HAL links attached to the contact.
    /// </summary>
    [JsonProperty("links")]
    public List<SageLink>? Links { get; set; }
}

/// <summary>
/// A Sage contact person nested within a contact.
/// </summary>
public class SageContactPerson
{
    /// <summary>
    /// Contact person name.
    /// </summary>
    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Email address.
    /// </summary>
    [JsonProperty("email")]
    public string? Email { get; set; }

    /// <summary>
    /// Telephone number.
    /// </summary>
    [JsonProperty("telephone")]
    public string? Telephone { get; set; }

    /// <summary>
    /// Whether this is the main contact.
    /// </summary>
    [JsonProperty("is_main_contact")]
    public bool? IsMainContact { get; set; }

    /// <summary>
    /// Whether this is the preferred contact.
    /// </summary>
    [JsonProperty("is_preferred_contact")]
    public bool? IsPreferredContact { get; set; }
}

/// <summary>
/// Address block used on contact and sales-invoice bodies.
/// </summary>
public class SageAddressRequest
{
    /// <summary>
    /// Address type reference.
    /// </summary>
    [JsonProperty("address_type_id")]
    public string? AddressTypeId { get; set; }

    /// <summary>
    /// First address line.
    /// </summary>
    [JsonProperty("address_line_1")]
    public string? AddressLine1 { get; set; }

    /// <summary>
    /// Second address line.
    /// </summary>
    [JsonProperty("address_line_2")]
    public string? AddressLine2 { get; set; }

    /// <summary>
    /// Town or city.
    /// </summary>
    [JsonProperty("city")]
    public string? City { get; set; }

    /// <summary>
    /// Postal code.
    /// </summary>
    [JsonProperty("postal_code")]
    public string? PostalCode { get; set; }

    /// <summary>
    /// Country reference id.
    /// </summary>
    [JsonProperty("country_id")]
    public string? CountryId { get; set; }

    /// <summary>
    /// Region reference id.
    /// </summary>
    [JsonProperty("region")]
    public string? Region { get; set; }

    /// <summary>
    /// Whether this is the main address.
    /// </summary>
    [JsonProperty("is_main_address")]
    public bool? IsMainAddress { get; set; }
}

/// <summary>
/// Body for creating a Sage contact.
/// </summary>
public class SageContactRequest
{
    /// <summary>
    /// Idempotency key so a given customer always resolves to the same Sage contact.
    /// </summary>
    [JsonProperty("idempotency_id")]
    public string? IdempotencyId { get; set; }

    /// <summary>
    /// Contact name.
    /// </summary>
    [JsonProperty("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Contact type ids.
    /// </summary>
    [JsonProperty("contact_type_ids")]
    public List<string>? ContactTypeIds { get; set; }

    /// <summary>
    /// VAT registration number, when known.
    /// </summary>
    [JsonProperty("tax_number")]
    public string? TaxNumber { get; set; }

    /// <summary>
    /// Main (invoicing) address, when address data is available.
    /// </summary>
    [JsonProperty("main_address")]
    public SageAddressRequest? MainAddress { get; set; }

    /// <summary>
    /// Delivery address, when address data is available.
    /// </summary>
    [JsonProperty("delivery_address")]
    public SageAddressRequest? DeliveryAddress { get; set; }

    /// <summary>
    /// Main contact person carrying the email, when known.
    /// </summary>
    [JsonProperty("main_contact_person")]
    public SageContactPerson? MainContactPerson { get; set; }

    /// <summary>
    /// Customer account email at create time; not serialized.
    /// </summary>
    [JsonIgnore]
    public string? Email { get; set; }
}

/// <summary>
/// A Sage item.
/// </summary>
public class SageItem
{
    /// <summary>
    /// Item id.
    /// </summary>
    [JsonProperty("id")]
    public string? Id { get; set; }

    /// <summary>
    /// Display label.
    /// </summary>
    [JsonProperty("displayed_as")]
    public string? DisplayedAs { get; set; }

    /// <summary>
    /// Item code.
    /// </summary>
    [JsonProperty("item_code")]
    public string? ItemCode { get; set; }

    /// <summary>
    /// Item description.
    /// </summary>
    [JsonProperty("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Whether the item is active.
    /// </summary>
    [JsonProperty("active")]
    public bool? Active { get; set; }

    /// <summary>
    /// Sales prices attached to the item.
    /// </summary>
    [JsonProperty("sales_prices")]
    public List<SageSalesPrice>? SalesPrices { get; set; }

    /// <summary>
    /// Quantity currently in stock.
    /// </summary>
    [JsonProperty("quantity_in_stock"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? QuantityInStock { get; set; }

    /// <summary>
    /// Whether the item is a stock item.
    /// </summary>
    [JsonProperty("zendatra_is_stock_item")]
    public bool IsStockItem { get; set; }
}

/// <summary>
/// A sales price entry on a Sage item.
/// </summary>
public class SageSalesPrice
{
    /// <summary>
    /// Sales price tier name.
    /// </summary>
    [JsonProperty("price_name")]
    public string? PriceName { get; set; }

    /// <summary>
    /// Price value.
    /// </summary>
    [JsonProperty("price"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? Price { get; set; }

    /// <summary>
    /// Whether the price includes tax.
    /// </summary>
    [JsonProperty("price_includes_tax")]
    public bool? PriceIncludesTax { get; set; }

    /// <summary>
    /// Sales price type reference.
    /// </summary>
    [JsonProperty("product_sales_price_type")]
    public SageRef? ProductSalesPriceType { get; set; }
}

/// <summary>
/// Body for creating a Sage product.
/// </summary>
public class SageProductRequest
{
    /// <summary>
    /// Idempotency key.
    /// </summary>
    [JsonProperty("idempotency_id")]
    public string? IdempotencyId { get; set; }

    /// <summary>
    /// Item code (the SKU).
    /// </summary>
    [JsonProperty("item_code")]
    public string? ItemCode { get; set; }

    /// <summary>
    /// Product description.
    /// </summary>
    [JsonProperty("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Sales ledger account id.
    /// </summary>
    [JsonProperty("sales_ledger_account_id")]
    public string? SalesLedgerAccountId { get; set; }

    /// <summary>
    /// Purchase ledger account id.
    /// </summary>
    [JsonProperty("purchase_ledger_account_id")]
    public string? PurchaseLedgerAccountId { get; set; }

    /// <summary>
    /// Sales tax rate id.
    /// </summary>
    [JsonProperty("sales_tax_rate_id")]
    public string? SalesTaxRateId { get; set; }

    /// <summary>
    /// Whether the item is active.
    /// </summary>
    [JsonProperty("active")]
    public bool? Active { get; set; }

    /// <summary>
    /// Sales prices.
    /// </summary>
    [JsonProperty("sales_prices")]
    public List<SageSalesPriceRequest>? SalesPrices { get; set; }
}

/// <summary>
/// A sales price entry attached to a Sage product request.
/// </summary>
public class SageSalesPriceRequest
{
    /// <summary>
    /// Sales price tier name.
    /// </summary>
    [JsonProperty("price_name")]
    public string? PriceName { get; set; }

    /// <summary>
    /// Price value.
    /// </summary>
    [JsonProperty("price")]
    public decimal Price { get; set; }

    /// <summary>
    /// Whether the price includes tax.
    /// </summary>
    [JsonProperty("price_includes_tax")]
    public bool PriceIncludesTax { get; set; }

    /// <summary>
    /// Sales price type reference id.
    /// </summary>
    [JsonProperty("product_sales_price_type_id")]
    public string? ProductSalesPriceTypeId { get; set; }
}

/// <summary>
/// A line on a Sage sales invoice.
/// </summary>
public class SageLineRequest
{
    /// <summary>
    /// Line description.
    /// </summary>
    [JsonProperty("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Product reference id.
    /// </summary>
    [JsonProperty("product_id")]
    public string? ProductId { get; set; }

    /// <summary>
    /// Ledger account id.
    /// </summary>
    [JsonProperty("ledger_account_id")]
    public string? LedgerAccountId { get; set; }

    /// <summary>
    /// Quantity.
    /// </summary>
    [JsonProperty("quantity")]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Unit price; includes tax when <see cref="UnitPriceIncludesTax"/> is true.
    /// </summary>
    [JsonProperty("unit_price")]
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// Whether the unit price includes tax.
    /// </summary>
    [JsonProperty("unit_price_includes_tax")]
    public bool? UnitPriceIncludesTax { get; set; }

    /// <summary>
    /// Discount amount.
    /// </summary>
    [JsonProperty("discount_amount")]
    public decimal? DiscountAmount { get; set; }

    /// <summary>
    /// Tax rate id.
    /// </summary>
    [JsonProperty("tax_rate_id")]
    public string? TaxRateId { get; set; }

    /// <summary>
    /// Line tax amount.
    /// </summary>
    [JsonProperty("tax_amount")]
    public decimal TaxAmount { get; set; }
}

/// <summary>
/// Body for creating a Sage sales invoice.
/// </summary>
public class SageSalesInvoiceRequest
{
    /// <summary>
    /// Idempotency key.
    /// </summary>
    [JsonProperty("idempotency_id")]
    public string? IdempotencyId { get; set; }

    /// <summary>
    /// Contact id.
    /// </summary>
    [JsonProperty("contact_id")]
    public string? ContactId { get; set; }

    /// <summary>
    /// Invoice date (ISO yyyy-MM-dd).
    /// </summary>
    [JsonProperty("date")]
    public string? Date { get; set; }

    /// <summary>
    /// Due date (ISO yyyy-MM-dd).
    /// </summary>
    [JsonProperty("due_date")]
    public string? DueDate { get; set; }

    /// <summary>
    /// Reference.
    /// </summary>
    [JsonProperty("reference")]
    public string? Reference { get; set; }

    /// <summary>
    /// Notes.
    /// </summary>
    [JsonProperty("notes")]
    public string? Notes { get; set; }

    /// <summary>
    /// Status id.
    /// </summary>
    [JsonProperty("status_id")]
    public string? StatusId { get; set; }

    /// <summary>
    /// Currency id.
    /// </summary>
    [JsonProperty("currency_id")]
    public string? CurrencyId { get; set; }

    /// <summary>
    /// Exchange rate.
    /// </summary>
    [JsonProperty("exchange_rate")]
    public decimal? ExchangeRate { get; set; }

    /// <summary>
    /// Inverse exchange rate.
    /// </summary>
    [JsonProperty("inverse_exchange_rate")]
    public decimal? InverseExchangeRate { get; set; }

    /// <summary>
    /// Tax address region id.
    /// </summary>
    [JsonProperty("tax_address_region_id")]
    public string? TaxAddressRegionId { get; set; }

    /// <summary>
    /// Delivery performance date.
    /// </summary>
    [JsonProperty("delivery_performance_date")]
    public string? DeliveryPerformanceDate { get; set; }

    /// <summary>
    /// Main (invoicing) address.
    /// </summary>
    [JsonProperty("main_address")]
    public SageAddressRequest? MainAddress { get; set; }

    /// <summary>
    /// Delivery address.
    /// </summary>
    [JsonProperty("delivery_address")]
    public SageAddressRequest? DeliveryAddress { get; set; }

    /// <summary>
    /// Invoice lines.
    /// </summary>
    [JsonProperty("invoice_lines")]
    public List<SageLineRequest>? InvoiceLines { get; set; }
}

/// <summary>
/// A Sage sales invoice as returned by the API.
/// </summary>
public class SageSalesInvoice
{
    /// <summary>
    /// Sales invoice id.
    /// </summary>
    [JsonProperty("id")]
    public string? Id { get; set; }

    /// <summary>
    /// Display label.
    /// </summary>
    [JsonProperty("displayed_as")]
    public string? DisplayedAs { get; set; }

    /// <summary>
    /// Sage invoice number.
    /// </summary>
    [JsonProperty("invoice_number")]
    public string? InvoiceNumber { get; set; }

    /// <summary>
    /// Invoice number prefix.
    /// </summary>
    [JsonProperty("invoice_number_prefix")]
    public string? InvoiceNumberPrefix { get; set; }

    /// <summary>
    /// Status reference.
    /// </summary>
    [JsonProperty("status")]
    public SageRef? Status { get; set; }

    /// <summary>
    /// Invoice date (ISO yyyy-MM-dd as returned by Sage).
    /// </summary>
    [JsonProperty("date")]
    public string? Date { get; set; }

    /// <summary>
    /// Due date.
    /// </summary>
    [JsonProperty("due_date")]
    public string? DueDate { get; set; }

    /// <summary>
    /// Reference.
    /// </summary>
    [JsonProperty("reference")]
    public string? Reference { get; set; }

    /// <summary>
    /// Contact reference.
    /// </summary>
    [JsonProperty("contact")]
    public SageRef? Contact { get; set; }

    /// <summary>
    /// Net (excl. tax) amount.
    /// </summary>
    [JsonProperty("net_amount"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? NetAmount { get; set; }

    /// <summary>
    /// Tax amount.
    /// </summary>
    [JsonProperty("tax_amount"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? TaxAmount { get; set; }

    /// <summary>
    /// Total (incl. tax) amount.
    /// </summary>
    [JsonProperty("total_amount"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? TotalAmount { get; set; }

    /// <summary>
    /// Amount already paid.
    /// </summary>
    [JsonProperty("total_paid"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? TotalPaid { get; set; }

    /// <summary>
    /// Amount still outstanding.
    /// </summary>
    [JsonProperty("outstanding_amount"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? OutstandingAmount { get; set; }

    /// <summary>
    /// Invoice currency reference.
    /// </summary>
    [JsonProperty("currency")]
    public SageRef? Currency { get; set; }

    /// <summary>
    /// Exchange rate.
    /// </summary>
    [JsonProperty("exchange_rate"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? ExchangeRate { get; set; }

    /// <summary>
    /// Base currency total amount.
    /// </summary>
    [JsonProperty("base_currency_total_amount"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? BaseCurrencyTotalAmount { get; set; }

    /// <summary>
    /// Invoice lines.
    /// </summary>
    [JsonProperty("invoice_lines")]
    public List<SageLine>? InvoiceLines { get; set; }

    /// <summary>
    /// Payment allocations against this invoice.
    /// </summary>
    [JsonProperty("payments_allocations")]
    public List<SagePaymentAllocation>? PaymentsAllocations { get; set; }

    /// <summary>
    /// Void reason (present once the invoice is VOID).
    /// </summary>
    [JsonProperty("void_reason")]
    public string? VoidReason { get; set; }

    /// <summary>
    /// Whether the invoice is still editable.
    /// </summary>
    [JsonProperty("editable")]
    public bool? Editable { get; set; }

    /// <summary>
    /// HAL links attached to the invoice.
    /// </summary>
    [JsonProperty("links")]
    public List<SageLink>? Links { get; set; }

    /// <summary>
    /// Normalized status id (trimmed, upper-cased).
    /// </summary>
    [JsonIgnore]
    public string StatusId => Status?.Id?.Trim().ToUpperInvariant() ?? string.Empty;

    /// <summary>
    /// Normalized invoice number, falling back to DisplayedAs then Id.
    /// </summary>
    [JsonIgnore]
    public string Number
    {
        // Picks a printable invoice number. It prefers the number the API assigned, then the
        // display label, then the id. The first two are trimmed, and the id is returned as stored.
        get
        {
            // An empty or whitespace-only invoice number counts as missing, so the getter falls
            // through to the display label.
            if (!string.IsNullOrWhiteSpace(InvoiceNumber))
            {
                // Surrounding whitespace is removed, so "  SI-12 " is returned as "SI-12".
                // InvoiceNumberPrefix is not added here.
                return InvoiceNumber!.Trim();
            }
            // DisplayedAs is used, trimmed, when it has visible characters; otherwise Id is
            // returned untrimmed. For example, with InvoiceNumber null and DisplayedAs " SI-12 ",
            // the result is "SI-12". With DisplayedAs blank too, Id "abc" is returned.
            return string.IsNullOrWhiteSpace(DisplayedAs) ? Id! : DisplayedAs!.Trim();
        }
    }
}

/// <summary>
/// A Sage sales invoice line.
/// </summary>
public class SageLine
{
    /// <summary>
    /// Line id.
    /// </summary>
    [JsonProperty("id")]
    public string? Id { get; set; }

    /// <summary>
    /// Line description.
    /// </summary>
    [JsonProperty("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Product reference.
    /// </summary>
    [JsonProperty("product")]
    public SageRef? Product { get; set; }

    /// <summary>
    /// Ledger account reference.
    /// </summary>
    [JsonProperty("ledger_account")]
    public SageRef? LedgerAccount { get; set; }

    /// <summary>
    /// Quantity.
    /// </summary>
    [JsonProperty("quantity"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? Quantity { get; set; }

    /// <summary>
    /// Unit price; includes tax when <see cref="UnitPriceIncludesTax"/> is true.
    /// </summary>
    [JsonProperty("unit_price"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? UnitPrice { get; set; }

    /// <summary>
    /// Whether unit price includes tax.
    /// </summary>
    [JsonProperty("unit_price_includes_tax")]
    public bool? UnitPriceIncludesTax { get; set; }

    /// <summary>
    /// Net amount.
    /// </summary>
    [JsonProperty("net_amount"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? NetAmount { get; set; }

    /// <summary>
    /// Discount amount.
    /// </summary>
    [JsonProperty("discount_amount"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? DiscountAmount { get; set; }

    /// <summary>
    /// Tax rate reference.
    /// </summary>
    [JsonProperty("tax_rate")]
    public SageRef? TaxRate { get; set; }

    /// <summary>
    /// Tax amount.
    /// </summary>
    [JsonProperty("tax_amount"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? TaxAmount { get; set; }

    /// <summary>
    /// Total amount incl. tax.
    /// </summary>
    [JsonProperty("total_amount"), JsonConverter(typeof(SageDecimalConverter))]
    public decimal? TotalAmount { get; set; }
}
