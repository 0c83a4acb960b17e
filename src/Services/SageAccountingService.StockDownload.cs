/*
 * Pulls stock items and, optionally, product prices from the accounting service and writes them
 * onto matching nopCommerce products and attribute combinations. The download switches come from
 * the global settings. The store settings are scanned to find the first enabled, configured store,
 * whose connection and product key serve the whole run. Stock figures are reduced by the open
 * order lines from GetQuantitiesNotInSageAsync before being stored, and each product is saved once
 * after its changes. The run ends with one log entry and returns its summary, or returns an error
 * text early when disabled, unlicensed, unconfigured or when the stock call fails.
 */
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data.Mapping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.ExportImport;
using Nop.Services.Helpers;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

public partial class SageAccountingService : ISageAccountingService
{
    public virtual async Task<string> DownloadStockAsync()
    {
        var globalSettings = await _settingService.LoadSettingAsync<SageAccountingSettings>();
        // The run needs at least one of the two switches on.
        if (!globalSettings.DownloadStock && !globalSettings.DownloadPrices)
            return "Download stock is disabled";

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            await _logger.WarningAsync(licenseError);
            return licenseError;
        }

        SageAccountingSettings settings = null;
        var storeId = 0;
        var businesses = new List<string>();
        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            var storeSettings = await LoadSettingsAsync(store.Id);
            if (!IsEnabledAndConfigured(storeSettings))
                continue;

            // Distinct business ids are counted ignoring case, only to warn below when stores
            // disagree.
            if (!businesses.Contains(storeSettings.BusinessId, StringComparer.InvariantCultureIgnoreCase))
                businesses.Add(storeSettings.BusinessId);

            // The first enabled store wins; later stores only add to the business count.
            if (settings == null)
            {
                settings = storeSettings;
                storeId = store.Id;
            }
        }

        if (settings == null)
            return "Sage Accounting is not enabled";

        // Copied so a feature-unavailable stock response can turn stock updates off for this run
        // alone.
        var downloadStock = globalSettings.DownloadStock;

        if (businesses.Count > 1)
            await _logService.LogAsync(settings, storeId, SageLogType.Stock, SageLogLevel.Warning,
                $"{businesses.Count} different Sage businesses are configured for stores, using the first one for the price list sync: {settings.BusinessName}");

        var connection = CreateConnection(settings, storeId);

        var items = new List<SageItem>();
        var details = new List<string>();

        var stockResponse = await _sageHttpClient.GetStockItemsAsync(connection);
        if (stockResponse.IsSuccess)
        {
            foreach (var item in stockResponse.Data ?? new())
                item.IsStockItem = true;

            items.AddRange(stockResponse.Data ?? new());
        }
        else if (stockResponse.IsFeatureUnavailable)
        {
            // When the stock resource is unavailable, the run carries on with prices only, or ends
            // here when prices are switched off too.
            await _logService.LogAsync(settings, storeId, SageLogType.Stock, SageLogLevel.Warning,
                $"PrStockPA price list gave no results (response status: {stockResponse.StatusCode}), probably the stock resource is not valid SData resource. Stock quantities were not updated, choose 'Stocks+Prices (PrPaSaSt)' for stock sync.",
                stockResponse.FormatDetails());
            if (!globalSettings.DownloadPrices)
                return "PrStockPA price list gave no results, and download prices is disabled";

            downloadStock = false;
        }
        else
        {
            // Any other stock failure ends the run before prices are fetched.
            await _logService.LogAsync(settings, storeId, SageLogType.Stock, SageLogLevel.Error, "Download stocks from Sage Accounting failed: " + stockResponse.Error, stockResponse.FormatDetails());
            return "Download stocks from Sage Accounting failed: " + stockResponse.Error;
        }

        if (globalSettings.DownloadPrices)
        {
            var pricesResponse = await _sageHttpClient.GetProductsAsync(connection);
            // A price failure does not end the run; it is only added to the log details.
            if (pricesResponse.IsSuccess)
                items.AddRange(pricesResponse.Data ?? new());
            else
                details.Add($"Products sync response status: {pricesResponse.StatusCode}{Environment.NewLine}Response: {pricesResponse.Error}");
        }

        // Open order quantities are loaded only when stock will be written.
        var quantitiesNotInSage = downloadStock ? await GetQuantitiesNotInSageAsync() : new();

        var matched = 0;
        var stockUpdated = 0;
        var pricesUpdated = 0;
        var notFound = new List<string>();
        var notManaged = new List<string>();
        var changes = new List<string>();

        // Items with a blank code or marked inactive are skipped; an unset Active counts as
        // active. Both lists feed this loop, and the summary count covers both.
        foreach (var item in items.Where(item => !string.IsNullOrWhiteSpace(item.ItemCode) && item.Active != false))
        {
            var code = item.ItemCode.Trim();
            // The product key of the first enabled store is used for every item.
            var (product, combination) = await GetProductByCodeAsync(code, settings.ProductKey);
            if (product == null)
            {
                notFound.Add(code);
                continue;
            }

            matched++;
            var productChanged = false;

            if (downloadStock && item.IsStockItem && item.QuantityInStock.HasValue)
            {
                // The quantity is floored, then reduced by open orders: 10.7 in stock with 3 units
                // on open orders becomes 10 - 3 = 7, and the result can go below zero.
                var inStock = (int)Math.Floor(item.QuantityInStock.Value);
                var notInSage = await GetQuantityNotInSageAsync(quantitiesNotInSage, product, combination);
                var quantity = inStock - notInSage;

                // Combination stock is written only when the product manages stock by attributes;
                // plain product stock only with ManageStock and a single warehouse; anything else,
                // such as a by-attributes product matched without a combination, is listed as not
                // managed.
                if (combination != null && product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes)
                {
                    if (combination.StockQuantity != quantity)
                    {
                        var diff = quantity - combination.StockQuantity;
                        combination.StockQuantity = quantity;
                        await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
                        // The history entry records the change; quantity - diff in the change text
                        // is the old value.
                        await _productService.AddStockQuantityHistoryEntryAsync(product, diff, quantity, 0, "Sage stock sync", combination.Id);
                        stockUpdated++;
                        changes.Add($"{code}: stock {quantity - diff} -> {quantity}");
                    }
                }
                else if (combination == null && product.ManageInventoryMethod == ManageInventoryMethod.ManageStock && !product.UseMultipleWarehouses)
                {
                    if (product.StockQuantity != quantity)
                    {
                        var diff = quantity - product.StockQuantity;
                        product.StockQuantity = quantity;
                        productChanged = true;
                        await _productService.AddStockQuantityHistoryEntryAsync(product, diff, quantity, 0, "Sage stock sync");
                        stockUpdated++;
                        changes.Add($"{code}: stock {quantity - diff} -> {quantity}");
                    }
                }
                else
                    notManaged.Add(code);
            }

            if (globalSettings.DownloadPrices &&
                item.SalesPrices?.FirstOrDefault()?.Price is decimal price && price >= 0)
            {
                // Rounded to 4 places before comparing, so 12.34567 is stored as 12.3457 and the
                // next run sees no change.
                price = Math.Round(price, 4);
                if (combination != null)
                {
                    // A matched combination gets an overridden price and the product's own price
                    // is left as it is.
                    if (combination.OverriddenPrice != price)
                    {
                        changes.Add($"{code}: price {combination.OverriddenPrice?.ToString("0.####") ?? "none"} -> {price:0.####}");
                        combination.OverriddenPrice = price;
                        await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
                        pricesUpdated++;
                    }
                }
                else if (product.Price != price)
                {
                    changes.Add($"{code}: price {product.Price:0.####} -> {price:0.####}");
                    product.Price = price;
                    productChanged = true;
                    pricesUpdated++;
                }
            }

            // Product stock and price changes are saved together in a single update; combinations
            // were saved as they changed.
            if (productChanged)
                await _productService.UpdateProductAsync(product);
        }

        // Items not found and items not managed are only mentioned when there are any; their codes
        // go into the log details.
        var summary = $"Downloaded {items.Count} items from Sage, matched {matched}, stock updated on {stockUpdated}, prices updated on {pricesUpdated}" +
                      (notFound.Any() ? $", {notFound.Count} items in Sage not found in nopCommerce" : string.Empty) +
                      (notManaged.Any() ? $", {notManaged.Count} items in Sage had stock not managed by nopCommerce" : string.Empty);

        await _logService.LogAsync(settings, storeId, SageLogType.Stock, SageLogLevel.Success, summary,
            string.Join(Environment.NewLine,
                details.Concat(changes)
                    .Concat(notFound.Any() ? new[] { string.Empty, "Items in Sage not found in nopCommerce: " + string.Join(", ", notFound) } : Array.Empty<string>())
                    .Concat(notManaged.Any() ? new[] { string.Empty, "Items in Sage were not synchronized, because nopCommerce manages these stocks itself: " + string.Join(", ", notManaged) } : Array.Empty<string>())));

        return summary;
    }
}
