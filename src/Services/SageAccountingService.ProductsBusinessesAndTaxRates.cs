/*
 * Finds nopCommerce products from codes the accounting service sends, lists the businesses the
 * configured connection can reach, and picks a tax rate for partial refunds from an existing
 * invoice. The stock download uses the product lookup to match each incoming item. The tax rate
 * helper reads configured rates through GetTaxRatesAsync and falls back to the invoice's own
 * amounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

public partial class SageAccountingService : ISageAccountingService
{
    #region Product/tax resolution

    /// <summary>
    /// For GTIN, manufacturer part number and the default SKU path, an attribute combination is
    /// tried first and a product only when no combination matches; a matched combination then loads
    /// its product by id.
    /// </summary>
    public async Task<(Product Product, ProductAttributeCombination Combination)> GetProductByCodeAsync(string code, ProductKey productKey)
    {
        ProductAttributeCombination combination = null;
        Product product = null;

        switch (productKey)
        {
            case ProductKey.Gtin:
                combination = await _combinationRepository.Table
                    .FirstOrDefaultAsync(combination => combination.Gtin == code);

                if (combination is null)
                    product = await _productRepository.Table
                        .FirstOrDefaultAsync(product => product.Gtin == code && !product.Deleted);
                break;

            case ProductKey.ManufacturerPartNumber:
                combination = await _combinationRepository.Table
                    .FirstOrDefaultAsync(combination => combination.ManufacturerPartNumber == code);

                if (combination is null)
                    product = await _productRepository.Table
                        .FirstOrDefaultAsync(product => product.ManufacturerPartNumber == code && !product.Deleted);
                break;

            case ProductKey.Id:
                // A code that is not an integer finds nothing.
                if (int.TryParse(code, out var productId))
                    product = await _productService.GetProductByIdAsync(productId);
                break;

            default:
                combination = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(code);

                if (combination is null)
                    product = await _productService.GetProductBySkuAsync(code);
                break;
        }

        if (combination is not null)
            product = await _productService.GetProductByIdAsync(combination.ProductId);

        // A missing or deleted product yields (null, null), so a combination is never returned
        // without a live product.
        return product is not { Deleted: false } ? (null, null) : (product, combination);
    }

    public async Task<(IList<SageBusiness> Businesses, string Message)> GetBusinessesAsync(int storeScope = 0)
    {
        var settings = await LoadSettingsAsync(storeScope);
        var connection = CreateConnection(settings, storeScope);
        // Without credentials the result is an empty list with no message, so the caller shows no
        // error; a failed call returns an empty list with the API error.
        if (!connection.CanAuthorize)
            return (new List<SageBusiness>(), null);

        var response = await _sageHttpClient.GetBusinessesAsync(connection);
        if (!response.IsSuccess)
            return (new List<SageBusiness>(), response.Error);

        // Entries with blank ids are dropped and the rest sorted by display name; a null payload
        // becomes an empty list below.
        var businesses = response.Data?
            .Where(business => !string.IsNullOrWhiteSpace(business.Id))
            .OrderBy(business => business.DisplayName)
            .ToList();

        return (businesses ?? new List<SageBusiness>(), null);
    }

    public async Task<(string TaxRateId, decimal? Percentage)> GetPartialRefundTaxRateAsync(SageSalesInvoice invoice, SageAccountingSettings settings, int storeId)
    {
        // The taxed line with the largest absolute value decides, measured by total, else net,
        // else quantity times unit price with a missing quantity read as 1.
        var taxedLine = invoice.InvoiceLines?
            .Where(line => line.TaxAmount.GetValueOrDefault() != 0 && !string.IsNullOrWhiteSpace(line.TaxRate?.Id))
            .OrderByDescending(line => Math.Abs(line.TotalAmount ?? line.NetAmount ?? line.Quantity.GetValueOrDefault(1) * line.UnitPrice.GetValueOrDefault()))
            .FirstOrDefault();

        // With no taxed line the zero tax rate is used and no percentage is given.
        if (taxedLine is null)
            return (SageInvoiceBuilder.GetZeroTaxRateId(settings), null);

        var taxRates = await GetTaxRatesAsync(settings, storeId);
        var taxRate = taxRates.Rates.FirstOrDefault(taxRate => string.Equals(taxRate.Id, taxedLine.TaxRate.Id, StringComparison.OrdinalIgnoreCase));
        if (taxRate?.Percentage is not null)
            return (taxedLine.TaxRate.Id, taxRate.Percentage);

        // The fallback derives the percentage from the line: tax 20 on net 100 gives 20.0000; a
        // net amount that is zero, negative or null gives no percentage.
        return (taxedLine.TaxRate.Id, taxedLine.NetAmount > 0 ? Math.Round(taxedLine.TaxAmount.GetValueOrDefault() * 100 / taxedLine.NetAmount.Value, 4) : null);
    }

    #endregion
}
