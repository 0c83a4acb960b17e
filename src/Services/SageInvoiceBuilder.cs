/*
 * Turns a nopCommerce order into Sage request objects: a sales invoice draft, the customer contact
 * and a partial refund line. BuildInvoiceAsync works through the order in a fixed sequence. It
 * adds item lines, then the checkout attribute amount, shipping and the payment fee. It then
 * applies subtotal and order discounts and gift card and reward point redemptions, adds a rounding
 * adjustment and finally fills the invoice header. Each charge becomes a WorkLine through
 * PrepareLine, with amounts multiplied by the currency rate. Negative charges, discounts and
 * redemptions with no bank account are pushed onto existing lines by SpreadDiscount and ReduceTax,
 * which both rely on the cent-exact SplitProportionally. Problems found while building are written
 * to the draft's Error, FailedStep and Warnings rather than thrown, and the builder keeps no
 * per-order state between calls.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Builds Sage Business Cloud Accounting documents from nopCommerce objects
/// </summary>
public class SageInvoiceBuilder
{
    #region Fields

    /// <summary>
    /// Matches any run from "&lt;" to the next "&gt;". ToPlainText replaces each match with a space
    /// so that words on either side of a tag such as a line break do not run together.
    /// </summary>
    private static readonly Regex TagsRegex = new(@"<[^>]+>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Collapses any run of spaces, tabs or newlines left after tag removal into a single space.
    /// </summary>
    private static readonly Regex WhitespaceRegex = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Accepts a value that starts with two uppercase letters and has at least one more character.
    /// It is applied only after PrepareContactAsync has uppercased and compacted the VAT number, so
    /// "DE123456" passes and a purely numeric "123456" is dropped.
    /// </summary>
    private static readonly Regex TaxNumberRegex = new(@"^[A-Z]{2}.+$", RegexOptions.Compiled);

    /// <summary>
    /// All dependencies are injected once and only read. Nothing here changes per order, so the
    /// same instance can build several drafts in turn.
    /// </summary>
    private readonly CurrencySettings _currencySettings;
    private readonly IAddressService _addressService;
    private readonly ICountryService _countryService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly IGiftCardService _giftCardService;
    private readonly IOrderService _orderService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IProductService _productService;
    private readonly IRewardPointService _rewardPointService;
    private readonly ISageTaxMappingService _taxMappingService;
    private readonly IStateProvinceService _stateProvinceService;
    /// <summary>
    /// The tax setting TaxBasedOn, the pickup point flag, the default tax address and the shipping
    /// and payment fee tax classes all come from this object.
    /// </summary>
    private readonly Nop.Core.Domain.Tax.TaxSettings _taxSettings;

    #endregion

    #region Ctor

    /// <summary>
    /// Only stores the services and settings; no lookups happen until a build method is called.
    /// </summary>
    public SageInvoiceBuilder(
        CurrencySettings currencySettings,
        IAddressService addressService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IDateTimeHelper dateTimeHelper,
        IGiftCardService giftCardService,
        IOrderService orderService,
        IPaymentPluginManager paymentPluginManager,
        IProductService productService,
        IRewardPointService rewardPointService,
        ISageTaxMappingService taxMappingService,
        IStateProvinceService stateProvinceService,
        Nop.Core.Domain.Tax.TaxSettings taxSettings)
    {
        _currencySettings = currencySettings;
        _addressService = addressService;
        _countryService = countryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _dateTimeHelper = dateTimeHelper;
        _giftCardService = giftCardService;
        _orderService = orderService;
        _paymentPluginManager = paymentPluginManager;
        _productService = productService;
        _rewardPointService = rewardPointService;
        _taxMappingService = taxMappingService;
        _stateProvinceService = stateProvinceService;
        _taxSettings = taxSettings;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Rounds a value to two decimals using away-from-zero rounding, as accounting figures
    /// </summary>
    /// <param name="value">Value</param>
    /// <returns>Rounded value</returns>
    public static decimal Round2(decimal value)
    {
        // Midpoint values move away from zero instead of to the even digit. So 2.345 becomes 2.35
        // and -2.345 becomes -2.35, where the default Math.Round would give 2.34. Every amount
        // compared or sent in this class goes through this rounding.
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Cleans an HTML fragment, such as product attributes, into plain text
    /// </summary>
    /// <param name="html">HTML fragment</param>
    /// <returns>Plain text</returns>
    public static string ToPlainText(string html)
    {
        // Null, empty or blank input gives an empty string, so callers can test the result with
        // IsNullOrWhiteSpace and fall back to a default description.
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        // Tags are stripped before decoding. An encoded "&lt;b&gt;" in the attribute text
        // therefore ends up as the literal text "<b>" instead of being removed as a tag.
        var text = TagsRegex.Replace(html, " ");
        text = WhitespaceRegex.Replace(text, " ");
        // Decoding comes last, so entities such as "&amp;" or "&nbsp;" turn into plain characters
        // in the final text.
        text = WebUtility.HtmlDecode(text);

        // Splits on semicolons, trims each piece, drops empty pieces and joins the rest with
        // single spaces. For example, "Color: Red; ;Size: L " becomes "Color: Red Size: L". Text
        // that is only whitespace after tag removal ends up as an empty string.
        return string.Join(" ", text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Indicates whether the settings describe a Canadian business
    /// </summary>
    /// <param name="settings">Plugin settings</param>
    /// <returns>True when business country is Canada</returns>
    public static bool IsCanada(SageAccountingSettings settings)
    {
        // Trims and ignores case, so " ca " still counts as Canada. A null country code compares
        // unequal and gives false.
        return string.Equals(settings.BusinessCountryCode?.Trim(), SageConstants.CanadaTwoLetterIsoCode, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Indicates whether lines are sent tax-inclusive
    /// </summary>
    /// <param name="settings">Plugin settings</param>
    /// <returns>True when unit price includes tax</returns>
    public static bool IsInclusive(SageAccountingSettings settings)
    {
        // A Canadian business never gets tax-inclusive lines, whatever LineAmountMode says. Every
        // line, discount and refund calculation that asks IsInclusive follows this rule.
        return settings.LineAmountMode == LineAmountMode.Inclusive && !IsCanada(settings);
    }

    /// <summary>
    /// Returns the tax rate id to apply to lines with no tax
    /// </summary>
    /// <param name="settings">Plugin settings</param>
    /// <returns>Zero tax rate id, or null</returns>
    public static string GetZeroTaxRateId(SageAccountingSettings settings)
    {
        // Blank or whitespace settings give null rather than an empty id. Callers can therefore
        // chain it with ?? and assign it directly to TaxRateId.
        return string.IsNullOrWhiteSpace(settings.ZeroTaxRateId) ? null : settings.ZeroTaxRateId.Trim();
    }

    /// <summary>
    /// Resolves the tax rate to set on a line
    /// </summary>
    /// <param name="settings">Plugin settings</param>
    /// <param name="lineTax">Line tax amount</param>
    /// <param name="mapping">Matching tax mapping</param>
    /// <param name="fallback">Fallback tax rate id</param>
    /// <returns>Tax rate id, or null</returns>
    protected static string ResolveTaxRateId(SageAccountingSettings settings, decimal lineTax, SageTaxMapping mapping, string fallback = null)
    {
        // The checks run in a fixed priority. Tax that rounds to zero always takes the zero rate
        // id, even when a mapping exists. Otherwise the mapping's rate wins, then the caller's
        // fallback, then the default rate. For example, a tax of 0.004 rounds to 0.00 and takes
        // the zero rate, while 0.005 rounds to 0.01 and goes on to the mapping. A null result on a
        // taxed line is what BuildInvoiceAsync treats as "no tax match".
        if (Round2(lineTax) == 0)
            return GetZeroTaxRateId(settings);

        if (!string.IsNullOrWhiteSpace(mapping?.TaxRateId))
            return mapping.TaxRateId.Trim();

        if (!string.IsNullOrWhiteSpace(fallback))
            return fallback.Trim();

        if (!string.IsNullOrWhiteSpace(settings.DefaultTaxRateId))
            return settings.DefaultTaxRateId.Trim();

        return null;
    }

    /// <summary>
    /// Returns the first account id that is set from a list of candidates
    /// </summary>
    /// <param name="accountIds">Account id candidates</param>
    /// <returns>Account id, or null</returns>
    public static string Account(params string[] accountIds)
    {
        // Candidates are tried left to right, and the first one that is not blank is returned
        // trimmed. For example, Account(null, " ", "4000 ") returns "4000". If every candidate is
        // blank the result is null.
        return accountIds.FirstOrDefault(id => !string.IsNullOrWhiteSpace(id))?.Trim();
    }

    /// <summary>
    /// Splits an amount over the weights, keeping the total exact and rounding in whole cents
    /// </summary>
    /// <param name="amount">Amount to split</param>
    /// <param name="weights">Weights</param>
    /// <returns>Amounts, aligned with the weights</returns>
    protected static decimal[] SplitProportionally(decimal amount, IList<decimal> weights)
    {
        // The result always has one slot per weight. The early returns below leave every slot at
        // zero.
        var amounts = new decimal[weights.Count];

        // The split works in whole cents. An amount that rounds to zero or below, or an empty
        // weight list, leaves the result at all zeros, so negative amounts are never distributed.
        var cents = (long)Math.Round(Round2(amount) * 100);
        if (cents <= 0 || weights.Count == 0)
            return amounts;

        // Negative weights count as zero, so they neither receive a share nor reduce the total
        // weight.
        var weightValues = weights.Select(weight => Math.Max(0, weight)).ToList();
        var totalWeight = weightValues.Sum();
        if (totalWeight <= 0)
        {
            //nothing weighs anything, so split evenly
            weightValues = weights.Select(_ => 1m).ToList();
            // Each weight becomes 1. For example, 0.10 over weights [0, 0, 0] is split as 0.04,
            // 0.03, 0.03.
            totalWeight = weightValues.Count;
        }

        // Exact fractional cent share for each weight. For example, 100 cents over weights [1, 1,
        // 1] gives about 33.33 each.
        var shares = weightValues.Select(weight => cents * weight / totalWeight).ToList();
        // Flooring means no share can exceed its exact value. The sum of the floors is therefore
        // at most the total in cents.
        var values = shares.Select(value => (long)Math.Floor(value)).ToArray();
        // The leftover is the sum of the dropped fractions, so it is smaller than the number of
        // weights. The loop below visits every index and can always place it all. In the example
        // above, 100 − 99 leaves 1 cent.
        var leftover = cents - values.Sum();

        //hand the leftover cents out, largest fraction first
        foreach (var index in shares.Select((value, index) => (Value: value - Math.Floor(value), Index: index))
                     .OrderByDescending(item => item.Value)
                     .ThenBy(item => item.Index)
                     .Select(item => item.Index))
        {
            // Stop once every cent is handed out. The remaining indices keep their floored value.
            if (leftover <= 0)
                break;

            // In the [1, 1, 1] example all fractions tie, so the tie-break by index gives the cent
            // to the first slot: 0.34, 0.33, 0.33.
            values[index] += 1;
            leftover--;
        }

        // Cents are converted back to currency units, so the slots add up exactly to the rounded
        // input amount.
        for (var i = 0; i < amounts.Length; i++)
            amounts[i] = values[i] / 100m;

        return amounts;
    }

    #endregion

    #region Discounts and gift cards

    /// <summary>
    /// Spreads a discount against lines without letting any line go negative,
    /// and returns the part that could not be placed
    /// </summary>
    /// <param name="lines">Lines</param>
    /// <param name="amount">Discount amount</param>
    /// <returns>Remaining amount</returns>
    protected static decimal SpreadDiscount(IList<WorkLine> lines, decimal amount)
    {
        // Only the cent-rounded amount is placed. Each line's room is its DiscountCapacity: what
        // is left of Amount after any discount, minus tax when the line is tax-inclusive. That
        // means a line's net value is never taken below zero.
        var remaining = Round2(amount);

        //a discount is applied repeatedly because giving the whole amount to one
        //line can leave part of it unplaceable there while room remained elsewhere
        for (var pass = 0; pass < 5 && remaining > 0; pass++)
        {
            // Lines already discounted down to nothing are left out of each pass. When none has
            // room left, the loop stops early and the rest is returned.
            var usable = lines.Where(line => line.DiscountCapacity > 0).ToList();
            if (!usable.Any())
                break;

            // Parts are proportional to the room each line has left. For example, 10.00 over
            // capacities [6.00, 2.00] gives parts 7.50 and 2.50.
            var parts = SplitProportionally(remaining, usable.Select(line => line.DiscountCapacity).ToList());
            for (var i = 0; i < usable.Count; i++)
            {
                // The cap keeps a line from going negative. In the example, 6.00 and 2.00 are
                // placed, 2.00 stays unplaced, and the next pass finds no capacity and returns
                // 2.00.
                var placed = Math.Min(parts[i], usable[i].DiscountCapacity);
                if (placed <= 0)
                    continue;

                // The new part is added to whatever discount the line already carries, so several
                // discount sources accumulate on the same line.
                usable[i].Line.DiscountAmount = Round2((usable[i].Line.DiscountAmount ?? 0) + placed);
                remaining -= placed;
            }
        }

        // The result is never negative, so callers can test it with "> 0" before warning.
        return Math.Max(0, remaining);
    }

    /// <summary>
    /// Reduces tax amounts, and returns the part that could not be reduced
    /// </summary>
    /// <param name="lines">Lines</param>
    /// <param name="tax">Tax to remove, positive</param>
    /// <returns>Remaining amount</returns>
    protected static decimal ReduceTax(IList<WorkLine> lines, decimal tax)
    {
        // Tax is removed from the lines' TaxAmount rather than added as a discount. For a
        // tax-inclusive line, lower tax raises DiscountCapacity. For an exclusive line, it lowers
        // Total.
        var remaining = Round2(tax);

        // Only lines that still carry positive tax take part.
        var taxed = lines.Where(line => line.Line.TaxAmount > 0).ToList();
        // With nothing to remove, or no taxed lines, the whole rounded amount is returned
        // unplaced. A non-positive request returns zero.
        if (remaining <= 0 || !taxed.Any())
            return Math.Max(0, remaining);

        // Parts are proportional to each line's current tax.
        var parts = SplitProportionally(remaining, taxed.Select(line => line.Line.TaxAmount).ToList());
        for (var i = 0; i < taxed.Count; i++)
        {
            // There is a single pass with a cap at each line's own tax. For example, removing 5.00
            // from taxes [3.00, 1.00] gives parts 3.75 and 1.25, takes 3.00 and 1.00 and returns
            // 1.00.
            var taken = Math.Min(parts[i], taxed[i].Line.TaxAmount);
            taxed[i].Line.TaxAmount = Round2(taxed[i].Line.TaxAmount - taken);
            remaining -= taken;
        }

        return Math.Max(0, remaining);
    }

    #endregion

    #region Tax address

    /// <summary>
    /// Gets the address that drives tax calculation
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>Address, shipping or billing as configured</returns>
    protected virtual async Task<Address> GetTaxAddressAsync(Order order)
    {
        Address address = null;

        // Only the shipping-address and default-address modes are handled here. Any other
        // TaxBasedOn value leaves the address null and drops through to the billing address.
        switch (_taxSettings.TaxBasedOn)
        {
            case TaxBasedOn.ShippingAddress:
                // The pickup point address is used only when the order is a store pickup, the
                // pickup-point setting is on and a pickup address id exists. Otherwise the
                // shipping address is used, when the order has one.
                if (order.PickupInStore && _taxSettings.TaxBasedOnPickupPointAddress && order.PickupAddressId != null)
                    address = await _addressService.GetAddressByIdAsync(order.PickupAddressId.Value);
                else if (order.ShippingAddressId != null)
                    address = await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value);
                break;

            case TaxBasedOn.DefaultAddress:
                // The configured default tax address id is looked up directly. If the id finds no
                // address, the billing fallback below applies.
                address = await _addressService.GetAddressByIdAsync(_taxSettings.DefaultTaxAddressId);
                break;
        }

        //the billing address is the fallback either way
        return address ?? await _addressService.GetAddressByIdAsync(order.BillingAddressId);
    }

    /// <summary>
    /// Prepares an address for Sage
    /// </summary>
    /// <param name="address">Address</param>
    /// <returns>Request object</returns>
    protected virtual async Task<SageAddressRequest> PrepareAddressAsync(Address address)
    {
        // A null address gives a null request, so callers can pass the shipping address of an
        // order without one.
        if (address == null)
            return null;

        // The country and state are looked up only for positive ids. Otherwise CountryId is left
        // null and Region comes from the county.
        var country = address.CountryId != null && address.CountryId > 0
            ? await _countryService.GetCountryByIdAsync(address.CountryId.Value)
            : null;
        var state = address.StateProvinceId != null && address.StateProvinceId > 0
            ? await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.Value)
            : null;

        // Every text field is trimmed and cut to a maximum length: 255 characters, or 50 for the
        // postal code. AddressLine2 is null when blank, the country code is uppercased, and Region
        // prefers the state name over the county.
        return new SageAddressRequest
        {
            AddressLine1 = CommonHelper.EnsureMaximumLength(address.Address1?.Trim(), 255),
            AddressLine2 = string.IsNullOrWhiteSpace(address.Address2) ? null : CommonHelper.EnsureMaximumLength(address.Address2.Trim(), 255),
            City = CommonHelper.EnsureMaximumLength(address.City?.Trim(), 255),
            PostalCode = CommonHelper.EnsureMaximumLength(address.ZipPostalCode?.Trim(), 50),
            CountryId = country?.TwoLetterIsoCode?.Trim().ToUpperInvariant(),
            Region = CommonHelper.EnsureMaximumLength((state?.Name ?? address.County)?.Trim(), 255)
        };
    }

    #endregion

    #region Lines

    /// <summary>
    /// Prepares a line, converting the order amounts into the Sage line convention
    /// </summary>
    /// <param name="settings">Plugin settings</param>
    /// <param name="description">Description</param>
    /// <param name="quantity">Quantity</param>
    /// <param name="amountExclTax">Line amount, nopCommerce convention</param>
    /// <param name="amountInclTax">Line total, nopCommerce convention</param>
    /// <param name="ledgerAccountId">Ledger account id</param>
    /// <param name="taxRateId">Tax rate id</param>
    /// <param name="discountable">Whether a discount can be spread onto the line</param>
    /// <returns>Work line</returns>
    protected static WorkLine PrepareLine(SageAccountingSettings settings, string description, decimal quantity,
        decimal amountExclTax, decimal amountInclTax, string ledgerAccountId, string taxRateId, bool discountable)
    {
        // A zero or negative quantity becomes 1. This avoids dividing by zero and sends the whole
        // amount as a single unit.
        if (quantity <= 0)
            quantity = 1;

        // The inclusive flag decides which nopCommerce figure becomes the unit price. It also
        // tells WorkLine whether Amount already contains the tax.
        var inclusive = IsInclusive(settings);

        // Rounding happens per unit, so a line total may not divide evenly. For example, 10.00
        // over quantity 3 gives a unit price of 3.33 and an Amount of 9.99. The cent that is lost
        // is picked up later by the rounding difference step in BuildInvoiceAsync.
        var unitPrice = Round2((inclusive ? amountInclTax : amountExclTax) / quantity);

        // A blank description is sent as "-". UnitPriceIncludesTax is either true or left null,
        // never false. TaxAmount is the tax of the whole line, not of one unit.
        var line = new SageLineRequest
        {
            Description = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(description) ? "-" : description.Trim(), SageAccountingDefaults.MaxLineDescriptionLength),
            LedgerAccountId = ledgerAccountId,
            Quantity = quantity,
            UnitPrice = unitPrice,
            UnitPriceIncludesTax = inclusive ? true : null,
            TaxRateId = taxRateId,
            TaxAmount = Round2(amountInclTax - amountExclTax)
        };

        // The WorkLine keeps the Sage line together with the figures SpreadDiscount, ReduceTax and
        // the rounding step read: Amount, Inclusive and Discountable.
        return new WorkLine
        {
            Line = line,
            Inclusive = inclusive,
            //recomputed from the rounded unit price
            Amount = Round2(unitPrice * quantity),
            Discountable = discountable
        };
    }

    #endregion

    #region Items

    /// <summary>
    /// Gets the item code of a product
    /// </summary>
    /// <param name="settings">Plugin settings</param>
    /// <param name="product">Product</param>
    /// <param name="attributesXml">Selected attributes XML</param>
    /// <returns>Item code, possibly empty</returns>
    public virtual async Task<string> GetItemCodeAsync(SageAccountingSettings settings, Product product, string attributesXml)
    {
        // The item code follows the ProductKey setting, and SKU is the default for any other
        // value. Null formatted values become empty strings so the caller can warn about them. The
        // Id option can never be empty.
        return settings.ProductKey switch
        {
            ProductKey.ManufacturerPartNumber => (await _productService.FormatMpnAsync(product, attributesXml) ?? string.Empty).Trim(),
            ProductKey.Gtin => (await _productService.FormatGtinAsync(product, attributesXml) ?? string.Empty).Trim(),
            ProductKey.Id => product.Id.ToString(),
            _ => (await _productService.FormatSkuAsync(product, attributesXml) ?? string.Empty).Trim()
        };
    }

    #endregion

    #region Dates and references

    /// <summary>
    /// Converts a UTC date to the store date
    /// </summary>
    /// <param name="utcDate">UTC date</param>
    /// <returns>Store date</returns>
    public virtual DateTime ToStoreDate(DateTime utcDate)
    {
        // The value is marked as UTC whatever Kind it was loaded with, then converted to the
        // store's default time zone, and only the calendar date is kept. For example, 23:30 UTC
        // becomes the next day for a store at UTC+2.
        return _dateTimeHelper.ConvertToUserTime(DateTime.SpecifyKind(utcDate, DateTimeKind.Utc), TimeZoneInfo.Utc, _dateTimeHelper.DefaultStoreTimeZone).Date;
    }

    /// <summary>
    /// Gets the payment method friendly name
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>Friendly name, or the system name when the plugin is unavailable</returns>
    public virtual async Task<string> GetPaymentMethodNameAsync(Order order)
    {
        // No payment method gives an empty name, which callers treat as "no method to mention".
        if (string.IsNullOrWhiteSpace(order.PaymentMethodSystemName))
            return string.Empty;

        // Any failure while loading the plugin falls back to the system name, so building a
        // template or line description does not fail because of a payment plugin.
        try
        {
            var plugin = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
            return plugin?.PluginDescriptor?.FriendlyName ?? order.PaymentMethodSystemName;
        }
        catch
        {
            return order.PaymentMethodSystemName;
        }
    }

    /// <summary>
    /// Gets the code of the primary store currency
    /// </summary>
    /// <returns>Currency code</returns>
    public virtual async Task<string> GetPrimaryCurrencyCodeAsync()
    {
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        // The code is trimmed and uppercased for comparisons. It is null when the primary currency
        // id finds no currency.
        return currency?.CurrencyCode?.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Gets the rate of the given currency against the primary store currency
    /// </summary>
    /// <param name="currencyCode">Currency code</param>
    /// <returns>Rate, or no value when the currency is unknown</returns>
    public virtual async Task<decimal?> GetRateToPrimaryAsync(string currencyCode)
    {
        if (string.IsNullOrWhiteSpace(currencyCode))
            return null;

        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        // The primary currency itself returns 1 without reading any stored rates. The comparison
        // trims and ignores case.
        if (string.Equals(primaryCurrency?.CurrencyCode?.Trim(), currencyCode.Trim(), StringComparison.InvariantCultureIgnoreCase))
            return 1;

        var currency = await _currencyService.GetCurrencyByCodeAsync(currencyCode.Trim());
        // An unknown currency, or a missing or non-positive rate on either currency, gives null
        // instead of dividing by zero.
        if (currency == null || currency.Rate <= 0 || primaryCurrency == null || primaryCurrency.Rate <= 0)
            return null;

        // Both rates are stored against the same base, so their ratio is the amount of this
        // currency per primary unit. For example, a rate of 0.9 against a primary rate of 1 gives
        // 0.9.
        return currency.Rate / primaryCurrency.Rate;
    }

    /// <summary>
    /// Gets the currency to invoice in and the rate between it and the primary currency
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="settings">Plugin settings</param>
    /// <returns>Rate is the order currency per primary currency</returns>
    public virtual async Task<(string Code, decimal Rate)> GetCurrencyAsync(Order order, SageAccountingSettings settings)
    {
        var primaryCode = await GetPrimaryCurrencyCodeAsync();

        // The order currency is used only when the setting is on, the order records a currency
        // code, its stored rate is positive and the code differs from the primary one. Otherwise
        // the invoice is in the primary currency at rate 1.
        if (settings.UseOrderCurrency &&
            !string.IsNullOrWhiteSpace(order.CustomerCurrencyCode) &&
            order.CurrencyRate > 0 &&
            !string.Equals(order.CustomerCurrencyCode.Trim(), primaryCode, StringComparison.InvariantCultureIgnoreCase))
        {
            // The rate captured on the order is used, not the current rate, so the invoice matches
            // the amounts the customer saw.
            return (order.CustomerCurrencyCode.Trim().ToUpperInvariant(), order.CurrencyRate);
        }

        return (primaryCode, 1);
    }

    /// <summary>
    /// Replaces the tokens of a template
    /// </summary>
    /// <param name="template">Template</param>
    /// <param name="order">Order</param>
    /// <param name="store">Store</param>
    /// <returns>Formatted text</returns>
    public virtual async Task<string> FormatTemplateAsync(string template, Order order, Store store)
    {
        // A blank template gives an empty string, which callers turn into no notes.
        if (string.IsNullOrWhiteSpace(template))
            return string.Empty;

        // The billing address is loaded only to fill the email token.
        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);

        // Tokens are replaced case-insensitively. The order number falls back to the order id, the
        // transaction id prefers the capture id over the authorization id, and missing values
        // become empty text.
        var text = template
            .Replace(SageConstants.OrderNumberToken, order.CustomOrderNumber ?? order.Id.ToString(), StringComparison.InvariantCultureIgnoreCase)
            .Replace(SageConstants.OrderIdToken, order.Id.ToString(), StringComparison.InvariantCultureIgnoreCase)
            .Replace(SageConstants.StoreNameToken, store?.Name ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace(SageConstants.CustomerEmailToken, billingAddress?.Email ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace(SageConstants.TransactionIdToken, order.CaptureTransactionId ?? order.AuthorizationTransactionId ?? string.Empty, StringComparison.InvariantCultureIgnoreCase);

        // The payment method name is resolved only when the token is present, because resolving it
        // loads the payment plugin.
        if (text.Contains(SageConstants.PaymentMethodToken, StringComparison.InvariantCultureIgnoreCase))
        {
            text = text.Replace(SageConstants.PaymentMethodToken, await GetPaymentMethodNameAsync(order),
                StringComparison.InvariantCultureIgnoreCase);
        }

        return text.Trim();
    }

    /// <summary>
    /// Makes sure the reference contains the order number, Sage matches bills to orders on it
    /// </summary>
    /// <param name="text">Reference</param>
    /// <param name="orderNumber">Order number</param>
    /// <returns>Reference</returns>
    public static string EnsureReference(string text, string orderNumber)
    {
        const int max = SageAccountingDefaults.MaxReferenceLength;
        // A null reference is treated as empty.
        text = text?.Trim() ?? string.Empty;

        // Without an order number there is nothing to keep, so the reference is only cut to the
        // maximum length.
        if (string.IsNullOrWhiteSpace(orderNumber))
            return CommonHelper.EnsureMaximumLength(text, max);

        // An empty reference becomes the order label and the number. A reference that lacks the
        // number gets them appended. A reference that already contains the number, in any case, is
        // left as it is.
        if (string.IsNullOrEmpty(text))
        {
            text = $"{SageConstants.ReferenceOrderLabel} {orderNumber}";
        }
        else if (!text.Contains(orderNumber, StringComparison.InvariantCultureIgnoreCase))
        {
            text = $"{text} {SageConstants.ReferenceOrderLabel} {orderNumber}";
        }

        // Anything within the limit is returned unchanged, so truncation below only runs for long
        // references.
        if (text.Length <= max)
            return text;

        //at the limit, so the order number itself has to survive the truncation
        var index = text.LastIndexOf(orderNumber, StringComparison.InvariantCultureIgnoreCase);
        var suffix = text.Substring(index);
        // A "#" directly before the number is kept with it, so a reference ending "#1234" does not
        // lose the "#".
        if (index > 0 && text[index - 1] == '#')
            suffix = text.Substring(index - 1);

        // When the number part alone reaches the limit, the label and number are rebuilt and cut
        // instead.
        if (suffix.Length >= max)
            return CommonHelper.EnsureMaximumLength($"{SageConstants.ReferenceOrderLabel} {orderNumber}", max);

        // The start of the text is shortened to leave room for one space and the whole suffix. For
        // example, with suffix "#1234" the prefix is cut to the limit minus 6 characters, and the
        // joined result never exceeds the limit.
        var prefix = text.Substring(0, text.Length - suffix.Length).TrimEnd();
        prefix = prefix.Length > max - suffix.Length - 1 ? prefix.Substring(0, max - suffix.Length - 1).TrimEnd() : prefix;

        return string.IsNullOrEmpty(prefix) ? (suffix) : (prefix + " " + suffix).Trim();
    }

    /// <summary>
    /// Gets the invoice reference
    /// </summary>
    /// <param name="settings">Plugin settings</param>
    /// <param name="order">Order</param>
    /// <param name="store">Store</param>
    /// <returns>Reference</returns>
    public virtual async Task<string> FormatReferenceAsync(SageAccountingSettings settings, Order order, Store store)
    {
        // The reference template is expanded first, then EnsureReference makes sure the order
        // number survives. The number uses the same Id fallback as the order number token.
        var text = await FormatTemplateAsync(settings.InvoiceReferenceTemplate, order, store);
        return EnsureReference(text, order.CustomOrderNumber ?? order.Id.ToString());
    }

    /// <summary>
    /// Copies the country and state the invoice is taxed in onto an invoice
    /// </summary>
    /// <param name="draft">Invoice draft</param>
    /// <param name="taxAddress">Address the invoice is taxed against</param>
    protected virtual async Task FillTaxAddressAsync(SageInvoiceDraft draft, Address taxAddress)
    {
        // The null-conditional comparison is false for a missing address or country id, so the
        // draft keeps no country in that case.
        if (taxAddress?.CountryId > 0)
        {
            // The country's two-letter code is stored trimmed and uppercased, or null when the id
            // finds no country.
            draft.TaxAddressCountryCode = (await _countryService.GetCountryByIdAsync(taxAddress.CountryId.Value))?.TwoLetterIsoCode?.Trim().ToUpperInvariant();
        }

        if (taxAddress?.StateProvinceId > 0)
        {
            var province = await _stateProvinceService.GetStateProvinceByIdAsync(taxAddress.StateProvinceId.Value);
            // Both the state abbreviation and the name are kept, and either may be null.
            draft.TaxAddressState = (province?.Abbreviation?.Trim(), province?.Name?.Trim());
        }
    }

    /// <summary>
    /// Prepares the part of an invoice that decides how it is taxed
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>Invoice carrying the tax country and state</returns>
    public virtual async Task<SageInvoiceDraft> PrepareTaxAddressDraftAsync(Order order)
    {
        // Only the tax country and state are filled in. The invoice request is empty and carries
        // no lines, dates or addresses.
        var draft = new SageInvoiceDraft
        {
            Invoice = new SageSalesInvoiceRequest()
        };
        await FillTaxAddressAsync(draft, await GetTaxAddressAsync(order));
        return draft;
    }

    #endregion

    #region Gift cards and reward points

    /// <summary>
    /// Gets the gift cards and reward points that were redeemed
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="settings">Plugin settings</param>
    /// <param name="rate">Rate between the order currency and the primary currency</param>
    /// <returns>Redemptions</returns>
    public virtual async Task<IList<SageRedemption>> GetRedemptionsAsync(Order order, SageAccountingSettings settings, decimal rate)
    {
        var redemptions = new List<SageRedemption>();

        // A gift card uses only its own bank account. Reward points use theirs, or the gift card
        // account when theirs is blank.
        var giftCardAccount = Account(settings.GiftCardBankAccountId);
        var rewardPointsAccount = Account(settings.RewardPointsBankAccountId, settings.GiftCardBankAccountId);

        // Each gift card usage becomes its own redemption, and usages with no positive value are
        // skipped.
        foreach (var usage in await _giftCardService.GetGiftCardUsageHistoryAsync(order))
        {
            if (usage.UsedValue <= 0)
                continue;

            var giftCard = await _giftCardService.GetGiftCardByIdAsync(usage.GiftCardId);

            // The key combines the prefix, the record type and the record id, so each usage or
            // points entry gets a distinct key. The amount is converted with the invoice rate and
            // rounded.
            redemptions.Add(new SageRedemption
            {
                Key = $"{SageConstants.TransactionIdPrefix}GiftCardUsage.{usage.Id}",
                Amount = Round2(usage.UsedValue * rate),
                Reference = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(giftCard?.GiftCardCouponCode)
                    ? SageConstants.GiftCardFallbackReference
                    : $"{SageConstants.GiftCardReferenceLabel} {giftCard.GiftCardCouponCode.Trim()}", SageAccountingDefaults.MaxReferenceLength),
                BankAccountId = giftCardAccount
            });
        }

        // Only the single reward points entry linked to the order is considered, and only when it
        // used a positive amount.
        if (order.RedeemedRewardPointsEntryId.HasValue)
        {
            var entry = await _rewardPointService.GetRewardPointsHistoryEntryByIdAsync(order.RedeemedRewardPointsEntryId.Value);
            if (entry != null && entry.UsedAmount > 0)
            {
                redemptions.Add(new SageRedemption
                {
                    Key = $"{SageConstants.TransactionIdPrefix}RewardPointsHistory.{entry.Id}",
                    Amount = Round2(entry.UsedAmount * rate),
                    Reference = CommonHelper.EnsureMaximumLength($"{SageConstants.RewardPointsReference} {Math.Abs(entry.Points)} {SageConstants.RewardPointsUsed}", SageAccountingDefaults.MaxReferenceLength),
                    BankAccountId = rewardPointsAccount
                });
            }
        }

        // Redemptions whose converted amount rounds to zero are dropped. For example, 0.004 rounds
        // to 0.00 and is removed.
        return redemptions.Where(redemption => redemption.Amount > 0).ToList();
    }

    #endregion

    #region Invoice

    /// <summary>
    /// Builds the invoice draft for an order
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="settings">Plugin settings</param>
    /// <param name="store">Store</param>
    /// <param name="currency">Currency</param>
    /// <returns>Invoice draft</returns>
    public virtual async Task<SageInvoiceDraft> BuildInvoiceAsync(Order order, SageAccountingSettings settings, Store store, SageInvoiceCurrency currency)
    {
        // The draft carries the currency so later steps and warnings can show its code.
        var draft = new SageInvoiceDraft
        {
            Currency = currency
        };

        // A non-positive rate is treated as 1, so amounts are never zeroed or flipped by the
        // conversion.
        var rate = currency.Rate > 0 ? currency.Rate : 1;

        // The tax address feeds both the mapping lookups, with 0 for a missing country or state,
        // and the draft's tax country and state.
        var taxAddress = await GetTaxAddressAsync(order);
        var countryId = taxAddress?.CountryId ?? 0;
        var stateProvinceId = taxAddress?.StateProvinceId ?? 0;
        await FillTaxAddressAsync(draft, taxAddress);

        var lines = new List<WorkLine>();

        #region Items

        // Running totals of item prices in the primary currency, before conversion. The checkout
        // attribute step below gets its amounts as the order subtotal minus these totals.
        decimal itemsExclTax = 0, itemsInclTax = 0;
        foreach (var orderItem in await _orderService.GetOrderItemsAsync(order.Id))
        {
            var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
            // A missing product stops the whole build and is marked as not retryable.
            if (product == null)
            {
                draft.Error = string.Format(SageConstants.ErrorProductNotFound, orderItem.Id, orderItem.ProductId);
                draft.FailedStep = SageLogType.Item;
                draft.Retryable = false;
                return draft;
            }

            itemsExclTax += orderItem.PriceExclTax;
            itemsInclTax += orderItem.PriceInclTax;

            // Item amounts are converted into the invoice currency before the tax rate is resolved
            // and the line is priced.
            var amountExclTax = orderItem.PriceExclTax * rate;
            var amountInclTax = orderItem.PriceInclTax * rate;

            // The mapping is chosen by store, tax country, tax state and the product's tax
            // category.
            var mapping = await _taxMappingService.ResolveAsync(order.StoreId, countryId, stateProvinceId, product.TaxCategoryId);
            var taxRateId = ResolveTaxRateId(settings, amountInclTax - amountExclTax, mapping);

            // A taxed item with no rate from the mapping, the settings or a fallback stops the
            // build with a tax error. The SKU is recorded so it can be reported.
            if (string.IsNullOrWhiteSpace(taxRateId) && Round2(amountInclTax - amountExclTax) != 0)
            {
                draft.Error = string.Format(SageConstants.ErrorNoTaxMatch, product.Name);
                draft.FailedStep = SageLogType.Tax;
                draft.Sku = product.Sku;
                return draft;
            }

            // The first taxed item decides MainTaxRateId, and later items do not change it.
            if (!draft.HasTax && Round2(amountInclTax - amountExclTax) != 0)
            {
                draft.HasTax = true;
                draft.MainTaxRateId = taxRateId;
            }

            // The SKU is formatted for the description whatever ProductKey is, but it is shown
            // only in DescriptionOnly mode.
            var sku = await _productService.FormatSkuAsync(product, orderItem.AttributesXml);
            var attributes = ToPlainText(orderItem.AttributeDescription);
            // The description is the product name, then the SKU in brackets in DescriptionOnly
            // mode, then the plain-text attributes on a new line. PrepareLine later cuts it to the
            // line description limit.
            var description = product.Name
                + (settings.ItemSyncMode == ItemSyncMode.DescriptionOnly && !string.IsNullOrWhiteSpace(sku) ? $" ({sku.Trim()})" : string.Empty)
                + (string.IsNullOrWhiteSpace(attributes) ? string.Empty : Environment.NewLine + attributes);

            // Item lines post to the mapping's account when it has one, otherwise to the sales
            // account. They are the lines marked as able to take a discount.
            var line = PrepareLine(settings, description, orderItem.Quantity, amountExclTax, amountInclTax,
                Account(mapping?.AccountId, settings.SalesAccountId), taxRateId, true);

            lines.Add(line);

            // In the modes that sync items, a blank code or one over the length limit only adds a
            // warning and keeps the line.
            if (settings.ItemSyncMode != ItemSyncMode.DescriptionOnly)
            {
                var itemCode = await GetItemCodeAsync(settings, product, orderItem.AttributesXml);
                if (string.IsNullOrWhiteSpace(itemCode))
                {
                    draft.Warnings.Add(string.Format(SageConstants.WarningNoProductKey, product.Name, settings.ProductKey));
                }
                else if (itemCode.Length > SageAccountingDefaults.MaxItemCodeLength)
                {
                    draft.Warnings.Add(string.Format(SageConstants.WarningProductKeyTooLong, itemCode, product.Name, SageAccountingDefaults.MaxItemCodeLength));
                }
                else
                {
                    // The candidate holds the same line object that goes into the invoice, so
                    // discounts and tax changes made later are visible through it. Its unit price
                    // is the item's stored excluding-tax unit price, not multiplied by the rate.
                    draft.ItemCandidates.Add(new SageItemCandidate
                    {
                        Line = line.Line,
                        Code = itemCode,
                        Description = CommonHelper.EnsureMaximumLength(product.Name, SageAccountingDefaults.MaxItemDescriptionLength),
                        UnitPrice = Round2(orderItem.UnitPriceExclTax)
                    });
                }
            }
        }

        #endregion

        #region Order attributes

        // The part of the subtotal that is not in any item, converted to the invoice currency. For
        // example, a subtotal of 110.00 excluding tax with items of 100.00 leaves 10.00 of
        // checkout attributes.
        var attributesExclTax = (order.OrderSubtotalExclTax - itemsExclTax) * rate;
        var attributesInclTax = (order.OrderSubtotalInclTax - itemsInclTax) * rate;

        // A positive amount becomes its own line with the mapping for tax category 0. Unlike
        // items, a missing rate does not stop the build; it falls back to the zero rate id, which
        // may itself be null.
        if (Round2(attributesExclTax) > 0 || Round2(attributesInclTax) > 0)
        {
            var mapping = await _taxMappingService.ResolveAsync(order.StoreId, countryId, stateProvinceId, 0);
            var taxRateId = ResolveTaxRateId(settings, attributesInclTax - attributesExclTax, mapping) ?? GetZeroTaxRateId(settings);
            var description = ToPlainText(order.CheckoutAttributeDescription);

            lines.Add(PrepareLine(settings, string.IsNullOrWhiteSpace(description) ? SageConstants.LineOrderAttributes : description,
                1, attributesExclTax, attributesInclTax, Account(settings.SalesAccountId), taxRateId, true));
        }
        else if (Round2(attributesExclTax) < 0 || Round2(attributesInclTax) < 0)
        {
            //a negative attribute value is spread over the lines as a discount
            var attributeTax = Round2(attributesExclTax - attributesInclTax);
            // For a negative attribute value, excl minus incl gives the tax to take back as a
            // positive figure. For example, −10.00 excluding tax and −12.00 including tax give
            // 2.00 of tax, and a discount of 12.00 on inclusive lines or 10.00 on exclusive ones.
            var attributeDiscount = IsInclusive(settings) ? Round2(-attributesInclTax) : Round2(-attributesExclTax);

            // At this point the lines are only items, so the discount and tax reduction fall on
            // them. Tax that cannot be reduced is not reported.
            var remaining = SpreadDiscount(lines, attributeDiscount);
            ReduceTax(lines, attributeTax);

            if (remaining > 0)
                draft.Warnings.Add(string.Format(SageConstants.WarningOrderAttributesNotFullyApplied, remaining, currency.Code));
        }

        #endregion

        #region Shipping

        // Shipping becomes a line when either figure is positive, and it is never marked as
        // discountable.
        if (order.OrderShippingExclTax > 0 || order.OrderShippingInclTax > 0)
        {
            var amountExclTax = order.OrderShippingExclTax * rate;
            var amountInclTax = order.OrderShippingInclTax * rate;

            // Shipping uses the shipping tax class for its mapping, and the plugin's shipping rate
            // id comes before the default rate.
            var mapping = await _taxMappingService.ResolveAsync(order.StoreId, countryId, stateProvinceId, _taxSettings.ShippingTaxClassId);
            var taxRateId = ResolveTaxRateId(settings, amountInclTax - amountExclTax, mapping, settings.ShippingTaxRateId);

            // A taxed shipping charge with no rate stops the build. Retryable is left as it is,
            // unlike the missing-product case.
            if (string.IsNullOrWhiteSpace(taxRateId) && Round2(amountInclTax - amountExclTax) != 0)
            {
                draft.Error = SageConstants.ErrorShippingNoTaxMatch;
                draft.FailedStep = SageLogType.Tax;
                return draft;
            }

            var description = string.IsNullOrWhiteSpace(order.ShippingMethod)
                ? SageConstants.LineShipping
                : $"{SageConstants.LineShipping}: {order.ShippingMethod}";

            lines.Add(PrepareLine(settings, description, 1, amountExclTax, amountInclTax,
                Account(settings.ShippingAccountId, settings.SalesAccountId), taxRateId, false));
        }

        #endregion

        #region Payment fee

        // A positive payment fee becomes its own line. A missing rate falls back to the zero rate
        // id instead of stopping the build.
        if (order.PaymentMethodAdditionalFeeExclTax > 0 || order.PaymentMethodAdditionalFeeInclTax > 0)
        {
            var amountExclTax = order.PaymentMethodAdditionalFeeExclTax * rate;
            var amountInclTax = order.PaymentMethodAdditionalFeeInclTax * rate;

            var mapping = await _taxMappingService.ResolveAsync(order.StoreId, countryId, stateProvinceId, _taxSettings.PaymentMethodAdditionalFeeTaxClassId);
            var taxRateId = ResolveTaxRateId(settings, amountInclTax - amountExclTax, mapping) ?? GetZeroTaxRateId(settings);
            var paymentMethod = await GetPaymentMethodNameAsync(order);

            lines.Add(PrepareLine(settings, string.IsNullOrWhiteSpace(paymentMethod) ? SageConstants.LinePaymentFee : $"{SageConstants.LinePaymentFee}: {paymentMethod}",
                1, amountExclTax, amountInclTax, Account(settings.PaymentFeeAccountId, settings.SalesAccountId), taxRateId, false));
        }
        else if (order.PaymentMethodAdditionalFeeExclTax < 0 || order.PaymentMethodAdditionalFeeInclTax < 0)
        {
            // A negative fee is turned into positive amounts and treated like a discount, with the
            // tax part taken back separately.
            var amountExclTax = -order.PaymentMethodAdditionalFeeExclTax * rate;
            var amountInclTax = -order.PaymentMethodAdditionalFeeInclTax * rate;
            var loweredTax = Round2(amountInclTax - amountExclTax);
            var loweredAmount = IsInclusive(settings) ? Round2(amountInclTax) : Round2(amountExclTax);

            // The fee reduction goes to the discountable lines first, then whatever is left goes
            // to every line including shipping. Tax comes off the discountable lines, or off all
            // lines when there are none.
            var targets = lines.Where(line => line.Discountable).ToList();
            var remaining = SpreadDiscount(targets, loweredAmount);
            remaining = SpreadDiscount(lines, remaining);
            ReduceTax(targets.Any() ? targets : lines, loweredTax);

            if (remaining > 0)
                draft.Warnings.Add(string.Format(SageConstants.WarningPaymentFeeNotFullyApplied, remaining, currency.Code));
        }

        #endregion

        #region Discounts

        // Discount targets are the discountable lines, meaning items and the checkout attribute
        // line, or every line when none is discountable. The list is fixed here, so the rounding
        // line added later is never a target.
        var discountLines = lines.Where(line => line.Discountable).ToList();
        if (!discountLines.Any())
            discountLines = lines;

        // A subtotal discount takes both its amount and its tax off the target lines, and anything
        // that cannot be placed there goes onto every line. For example, a discount of 12.00
        // including and 10.00 excluding tax removes 2.00 of tax.
        if (order.OrderSubTotalDiscountExclTax > 0 || order.OrderSubTotalDiscountInclTax > 0)
        {
            var amountExclTax = order.OrderSubTotalDiscountExclTax * rate;
            var amountInclTax = order.OrderSubTotalDiscountInclTax * rate;
            var discountTax = Round2(amountInclTax - amountExclTax);
            var discountAmount = IsInclusive(settings) ? Round2(amountInclTax) : Round2(amountExclTax);

            var remaining = SpreadDiscount(discountLines, discountAmount);
            remaining = SpreadDiscount(lines, remaining);
            var remainingTax = ReduceTax(discountLines, discountTax);
            remainingTax = ReduceTax(lines, remainingTax);

            if (remaining > 0 || remainingTax > 0)
                draft.Warnings.Add(string.Format(SageConstants.WarningDiscountNotFullyApplied, remaining, currency.Code, remainingTax, currency.Code));
        }

        // The order-level discount has no tax part, so only the converted and rounded amount is
        // spread.
        if (order.OrderDiscount > 0)
        {
            var remaining = SpreadDiscount(discountLines, Round2(order.OrderDiscount * rate));
            remaining = SpreadDiscount(lines, remaining);

            if (remaining > 0)
                draft.Warnings.Add(string.Format(SageConstants.WarningTotalDiscountNotFullyApplied, remaining, currency.Code));
        }

        #endregion

        #region Gift cards and reward points

        // A redemption with a bank account is kept for the draft to record as a separate receipt.
        // One without an account is written off against the lines below.
        foreach (var redemption in await GetRedemptionsAsync(order, settings, rate))
        {
            if (!string.IsNullOrWhiteSpace(redemption.BankAccountId))
            {
                draft.Redemptions.Add(redemption);
                continue;
            }

            //no account, so the amount is written off as a discount instead
            var remaining = SpreadDiscount(discountLines, redemption.Amount);
            remaining = SpreadDiscount(lines, remaining);

            // The warning always says the redemption was not received as payment, and adds how
            // much could not be discounted when any is left.
            draft.Warnings.Add($"{redemption.Reference}: {string.Format(SageConstants.WarningRedemptionNotReceived, redemption.Amount, currency.Code)}"
                + (remaining > 0 ? $" {string.Format(SageConstants.WarningRedemptionWhollyDiscounted, remaining, currency.Code)}" : string.Empty));
        }

        #endregion

        #region Rounding difference

        // The lines must add up to the order total in the invoice currency plus the banked
        // redemptions, because those are paid against the invoice separately.
        var redeemed = draft.Redemptions.Sum(redemption => redemption.Amount);
        draft.ExpectedTotal = Round2(order.OrderTotal * rate) + redeemed;

        // The primary-currency total divides each banked redemption by the rate. For example,
        // 10.00 at rate 2 counts as 5.00.
        draft.ExpectedPrimaryTotal = Round2(order.OrderTotal) + Round2(draft.Redemptions.Sum(redemption => redemption.Amount / rate));

        // Each line's Total is its amount after discount, with tax added only when the line is
        // exclusive.
        var linesTotal = lines.Sum(line => line.Total);
        var difference = draft.ExpectedTotal - linesTotal;

        // Any remaining difference, such as cents lost to per-unit rounding, is settled here so
        // the invoice matches the expected total.
        if (difference != 0)
        {
            //only a difference above one unit gets a warning
            var large = Math.Abs(difference) > SageAccountingDefaults.RoundingTolerance;
            if (large)
                draft.Warnings.Add(string.Format(SageConstants.WarningTotalMismatch, draft.ExpectedTotal, currency.Code, linesTotal, difference));

            if (difference > 0)
            {
                // A positive difference becomes an extra zero-tax line that cannot take a
                // discount. For example, an expected 100.00 against lines of 99.99 adds a 0.01
                // line, labelled as a rounding adjustment only when the gap is above the
                // tolerance.
                lines.Add(PrepareLine(settings, large ? SageConstants.LineRoundingAdjustment : SageConstants.LineDifferenceAdjustment,
                    1, difference, difference, Account(settings.RoundingAccountId, settings.SalesAccountId), GetZeroTaxRateId(settings), false));
            }
            else
            {
                // A negative difference is taken as a discount from the line with the most room
                // first, then from every line. For example, lines of 100.00 against an expected
                // 99.99 put 0.01 on the largest line.
                var largest = lines.OrderByDescending(line => line.DiscountCapacity).FirstOrDefault();
                var remaining = largest == null ? -difference : SpreadDiscount(new List<WorkLine> { largest }, -difference);
                remaining = SpreadDiscount(lines, remaining);

                if (remaining > 0)
                    draft.Warnings.Add(string.Format(SageConstants.WarningTotalDifferenceNotApplied, difference, currency.Code, remaining, currency.Code));
            }
        }

        #endregion

        // A positive difference has already added a line, so this error fires only when the order
        // produced no charges and no positive total to cover.
        if (!lines.Any())
        {
            draft.Error = SageConstants.ErrorNoInvoiceLines;
            draft.Retryable = false;
            return draft;
        }

        // Lines that ended with a zero discount are set back to null, the same value as lines that
        // never received one.
        foreach (var line in lines.Where(line => line.Line.DiscountAmount == 0))
            line.Line.DiscountAmount = null;

        // The paid date is used only when the setting asks for it and the order has been paid.
        // Otherwise the created date is used, and either one is converted to the store date.
        var invoiceDate = ToStoreDate(settings.InvoiceDateSource == InvoiceDateSource.OrderPaid && order.PaidDateUtc != null
            ? order.PaidDateUtc.Value
            : order.CreatedOnUtc);

        var notes = await FormatTemplateAsync(settings.InvoiceNotesTemplate, order, store);

        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        var shippingAddress = order.ShippingAddressId != null ? await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value) : null;

        // The due date adds the due days, with negative values treated as zero. The status is set
        // only for drafts, and the currency fields only for a foreign currency. The delivery
        // performance date is set only for a business in the United Kingdom. The lines are the
        // same objects the item candidates point to.
        draft.Invoice = new SageSalesInvoiceRequest
        {
            Date = SageHttpClient.FormatDate(invoiceDate),
            DueDate = SageHttpClient.FormatDate(invoiceDate.AddDays(Math.Max(0, settings.DueDays))),
            Reference = await FormatReferenceAsync(settings, order, store),
            Notes = string.IsNullOrWhiteSpace(notes) ? null : CommonHelper.EnsureMaximumLength(notes, SageAccountingDefaults.MaxNotesLength),
            StatusId = settings.InvoiceStatus == SageInvoiceStatus.Draft ? SageConstants.InvoiceStatusDraft : null,
            CurrencyId = currency.IsForeign ? currency.Code : null,
            ExchangeRate = currency.IsForeign ? currency.ExchangeRate : null,
            InverseExchangeRate = currency.IsForeign ? currency.InverseExchangeRate : null,
            DeliveryPerformanceDate = string.Equals(settings.BusinessCountryCode?.Trim(), SageConstants.UnitedKingdomTwoLetterIsoCode, StringComparison.InvariantCultureIgnoreCase)
                ? SageHttpClient.FormatDate(invoiceDate)
                : null,
            MainAddress = await PrepareAddressAsync(billingAddress),
            DeliveryAddress = await PrepareAddressAsync(shippingAddress),
            InvoiceLines = lines.Select(line => line.Line).ToList()
        };

        return draft;
    }

    #endregion

    #region Contact

    /// <summary>
    /// Prepares the contact payload for an order
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="settings">Plugin settings</param>
    /// <returns>Request object</returns>
    public virtual async Task<SageContactRequest> PrepareContactAsync(Order order, SageAccountingSettings settings)
    {
        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        var shippingAddress = order.ShippingAddressId != null ? await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value) : null;

        // The billing address email comes first. When it is blank, the customer account email is
        // used.
        var email = billingAddress?.Email?.Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            email = customer?.Email?.Trim();
        }

        // First and last names are joined and trimmed, so a missing part leaves no stray space. If
        // both are missing the result is empty.
        var personName = (billingAddress?.FirstName?.Trim() + " " + billingAddress?.LastName?.Trim()).Trim();
        // The company name replaces the person's name only when the setting is on and the billing
        // address has a company.
        var name = settings.UseCompanyAsContactName && !string.IsNullOrWhiteSpace(billingAddress?.Company)
            ? billingAddress.Company.Trim()
            : personName;

        // With no person or company name, the email becomes the contact name. That email may
        // itself be empty.
        if (string.IsNullOrWhiteSpace(name))
            name = email;

        // The billing address is flagged as the main address, and the shipping address, when
        // present, is marked as a delivery address.
        var mainAddress = await PrepareAddressAsync(billingAddress);
        if (mainAddress != null)
            mainAddress.IsMainAddress = true;

        var deliveryAddress = await PrepareAddressAsync(shippingAddress);
        if (deliveryAddress != null)
            deliveryAddress.AddressTypeId = SageConstants.DeliveryAddressTypeId;

        // Spaces and dots are removed and the number is uppercased before the format check. For
        // example, "de 123.456.789" becomes "DE123456789".
        var vat = order.VatNumber?.Replace(" ", string.Empty).Replace(".", string.Empty).Trim().ToUpperInvariant();

        // The contact person prefers the person's name over a company name, so the company can
        // head the contact while the person stays named.
        return new SageContactRequest
        {
            Name = CommonHelper.EnsureMaximumLength(name, SageAccountingDefaults.MaxContactNameLength),
            ContactTypeIds = new List<string> { SageConstants.ContactTypeCustomer },
            TaxNumber = !string.IsNullOrWhiteSpace(vat) && TaxNumberRegex.IsMatch(vat) ? vat : null,
            MainAddress = mainAddress,
            DeliveryAddress = deliveryAddress,
            MainContactPerson = new SageContactPerson
            {
                Name = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(personName) ? name : personName, SageAccountingDefaults.MaxContactNameLength),
                Email = string.IsNullOrWhiteSpace(email) ? null : CommonHelper.EnsureMaximumLength(email, 100),
                Telephone = string.IsNullOrWhiteSpace(billingAddress?.PhoneNumber) ? null : CommonHelper.EnsureMaximumLength(billingAddress.PhoneNumber.Trim(), 50),
                IsMainContact = true,
                IsPreferredContact = true
            },
            Email = email
        };
    }

    #endregion

    #region Refund line

    /// <summary>
    /// Prepares the line of a credit note that refunds a partial amount
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="settings">Plugin settings</param>
    /// <param name="amount">Refund amount, in the order currency</param>
    /// <param name="taxRateId">Tax rate id to use</param>
    /// <param name="percentage">Tax percentage of the order, used to work out the tax portion of the refund</param>
    /// <returns>Line</returns>
    public virtual SageLineRequest PreparePartialRefundLine(Order order, SageAccountingSettings settings, decimal amount, string taxRateId, decimal? percentage)
    {
        var total = Round2(amount);
        // The tax portion is taken out of the gross refund at the order's percentage. For example,
        // 120.00 at 20 gives 120 × 20 / 120 = 20.00. A missing or non-positive percentage means no
        // tax.
        var tax = percentage != null && percentage.Value > 0
            ? Round2(total * percentage.Value / (100 + percentage.Value))
            : 0;

        // A Canadian business sends the net price with the inclusive flag left null, for example
        // 113.00 at 13 giving 100.00 and 13.00 tax. Other businesses send the gross amount flagged
        // as tax-inclusive.
        var canada = IsCanada(settings);

        // A blank rate id falls back to the zero rate id. The description uses the custom order
        // number alone.
        return new SageLineRequest
        {
            Description = string.Format(SageConstants.PartialRefundDescription, order.CustomOrderNumber),
            //goes to the refund account when one is set
            LedgerAccountId = Account(settings.RefundAccountId, settings.SalesAccountId),
            Quantity = 1,
            UnitPrice = canada ? total - tax : total,
            UnitPriceIncludesTax = canada ? null : true,
            TaxRateId = string.IsNullOrWhiteSpace(taxRateId) ? GetZeroTaxRateId(settings) : taxRateId,
            //worked out from the rounded amount
            TaxAmount = tax
        };
    }

    #endregion

    #region Nested classes

    /// <summary>
    /// Invoice line being built, with the figures used to spread discounts and tax
    /// </summary>
    protected class WorkLine
    {
        /// <summary>
        /// Gets or sets the line sent to Sage
        /// </summary>
        public SageLineRequest Line { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the amount includes tax
        /// </summary>
        public bool Inclusive { get; set; }

        /// <summary>
        /// Gets or sets the line amount before discount
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a discount can be spread onto the line
        /// </summary>
        public bool Discountable { get; set; }

        /// <summary>
        /// Gets the amount without tax
        /// </summary>
        public decimal Net => Inclusive ? Amount - Line.TaxAmount : Amount;

        /// <summary>
        /// Gets the line total after discount, tax included
        /// </summary>
        public decimal Total => Inclusive
            ? Amount - (Line.DiscountAmount ?? 0)
            : Amount - (Line.DiscountAmount ?? 0) + Line.TaxAmount;

        /// <summary>
        /// Gets the discount the line can still take without going negative
        /// </summary>
        public decimal DiscountCapacity => Math.Max(0, Amount - (Line.DiscountAmount ?? 0) - (Inclusive ? Line.TaxAmount : 0));
    }

    #endregion
}
