/*
 * Matches order line items to products in the Sage catalog, and can create any that are missing,
 * before an invoice draft is sent. GetItemsByCodeAsync loads products and stock items through a
 * cached loader and indexes them by item code. ResolveItemsAsync uses that index to set each
 * candidate line's ProductId. Depending on ItemSyncMode, it either reports unmatched codes as
 * draft warnings or creates them in Sage. It shares the _itemCatalogUnavailable flag with later
 * calls on the same instance, and it clears the items cache once it has created anything, so the
 * next load sees the new products.
 */
using System.Text;
using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.SageAccounting.Infrastructure;
using MelveVo.Plugin.Misc.SageAccounting.Logger;
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

public partial class SageAccountingService : ISageAccountingService
{

    /// <summary>
    /// Returns the code index, the load error and the raw catalog response together, so callers can
    /// tell "feature unavailable" apart from a plain load failure.
    /// </summary>
    protected virtual async Task<(Dictionary<string, SageItem> ItemsByCode, string LoadError, SageResponse<List<SageItem>> Catalog)> GetItemsByCodeAsync(SageAccountingSettings settings, int storeId)
    {
        // The loader below runs only when GetCachedListAsync needs fresh data for ItemsCacheKey.
        // What it returns is what gets cached for this store.
        var itemsResult = await GetCachedListAsync<SageItem>(
            settings,
            storeId,
            SageCacheKeys.ItemsCacheKey,
            async connection =>
            {
                // A failed product call is returned as it is, so its error and status reach the
                // caller and no stock items are fetched.
                var products = await _sageHttpClient.GetProductsAsync(connection);
                if (!products.IsSuccess)
                    return products;

                // A failed stock-item call is tolerated, and the catalog is then made up of
                // products alone.
                var stockItems = await _sageHttpClient.GetStockItemsAsync(connection);
                var catalogItems = products.Data ?? new List<SageItem>();
                if (stockItems.IsSuccess)
                {
                    // Stock items are flagged before they are merged, because once they are in the
                    // shared list they can't be told apart from products.
                    foreach (var item in stockItems.Data ?? new List<SageItem>())
                        item.IsStockItem = true;
                    catalogItems.AddRange(stockItems.Data ?? new List<SageItem>());
                }

                // Wraps the merged list in the products response, which keeps that response's
                // success state and metadata.
                return products.Convert(catalogItems);
            });
        // Items with a blank code or Id, or with Active explicitly false, are dropped; a null
        // Active counts as active. Codes are trimmed and compared case-insensitively, so "ABC "
        // and "abc" share the key "ABC". When codes collide, the first item in list order wins,
        // and in the loader's list products come before stock items.
        return
        (
            itemsResult.Items.Where(item => !string.IsNullOrWhiteSpace(item.ItemCode) && !string.IsNullOrWhiteSpace(item.Id) && item.Active != false)
                .GroupBy(item => item.ItemCode.Trim(), StringComparer.InvariantCultureIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.InvariantCultureIgnoreCase),
            itemsResult.Error,
            itemsResult.Response
        );
    }
    /// <summary>
    /// Fills candidate.Line.ProductId wherever a code matches or a product is created. Any
    /// candidate left unresolved keeps no ProductId and gets a warning instead; this method never
    /// throws for catalog problems.
    /// </summary>
    protected virtual async Task ResolveItemsAsync(SageInvoiceDraft draft, SageAccountingSettings settings, SageConnection connection, Order order)
    {
        // Once the catalog has been found unavailable, every later call on this instance returns
        // here without touching Sage.
        if (settings.ItemSyncMode == ItemSyncMode.DescriptionOnly || !draft.ItemCandidates.Any() || _itemCatalogUnavailable)
            return;

        var (itemsByCode, loadError, catalog) = await GetItemsByCodeAsync(settings, order.StoreId);
        // Feature unavailability is remembered in the flag. An ordinary load error is not, so that
        // error is retried on the next order.
        if (catalog?.IsFeatureUnavailable == true)
        {
            _itemCatalogUnavailable = true;
            draft.Warnings.Add(Loc("Misc.SageAccounting.Items.CatalogUnavailable") + loadError);
            return;
        }

        if (!string.IsNullOrEmpty(loadError))
        {
            draft.Warnings.Add(Loc("Misc.SageAccounting.Items.CatalogLoadError") + loadError);
            return;
        }

        // Several candidates can share a code. Each one is matched on its own, and each unmatched
        // one goes into missing.
        var missing = new List<SageItemCandidate>();
        foreach (var candidate in draft.ItemCandidates)
        {
            if (itemsByCode.TryGetValue(candidate.Code, out var existingItem))
                candidate.Line.ProductId = existingItem.Id;
            else
                missing.Add(candidate);
        }

        if (!missing.Any())
            return;

        // The distinct codes only feed the warning text, so a code repeated across lines is listed
        // once.
        var missingCodes = missing.Select(candidate => candidate.Code).Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
        // MatchExisting never creates products. Unmatched lines go on as description-only invoice
        // lines.
        if (settings.ItemSyncMode == ItemSyncMode.MatchExisting)
        {
            draft.Warnings.Add(Loc("Misc.SageAccounting.Items.MatchExisting.MissingItems") + string.Join(", ", missingCodes) + Loc("Misc.SageAccounting.Items.MatchExisting.InvoiceOnly"));
            return;
        }

        // The configured account takes precedence. Only when it is blank does the code fall back
        // to the business's default product purchase ledger, and then to its general purchase
        // ledger.
        var purchaseAccountId = settings.ProductPurchaseAccountId?.Trim();
        if (string.IsNullOrWhiteSpace(purchaseAccountId))
        {
            var businessSettings = (await GetBusinessSettingsAsync(settings, order.StoreId)).Item;
            purchaseAccountId = businessSettings?.DefaultLedgerAccounts?.ProductPurchaseLedgerAccount?.Id
                ?? businessSettings?.DefaultLedgerAccounts?.PurchaseLedgerAccount?.Id;
        }

        if (string.IsNullOrWhiteSpace(purchaseAccountId))
        {
            draft.Warnings.Add(Loc("Misc.SageAccounting.Items.PurchaseAccountMissing") + string.Join(", ", missingCodes) + Loc("Misc.SageAccounting.Items.InvoiceItemFallback"));
            return;
        }

        // The first price type with a non-blank Id is used. If none has one, products are created
        // with no sales prices at all.
        var priceTypes = (await GetPriceTypesAsync(settings, order.StoreId)).Items;
        var priceType = priceTypes.FirstOrDefault(type => !string.IsNullOrWhiteSpace(type.Id));
        var created = new List<string>();

        // One product is created per distinct code (case-insensitive). Its description, ledgers,
        // tax rate and price all come from the first candidate in the group.
        foreach (var group in missing.GroupBy(candidate => candidate.Code, StringComparer.InvariantCultureIgnoreCase))
        {
            var candidate = group.First();
            var response = await _sageHttpClient.CreateProductAsync(connection, new SageProductRequest
            {
                IdempotencyId = SageHttpClient.NewIdempotencyId(),
                ItemCode = candidate.Code,
                Description = candidate.Description,
                SalesLedgerAccountId = candidate.Line.LedgerAccountId,
                PurchaseLedgerAccountId = purchaseAccountId,
                SalesTaxRateId = candidate.Line.TaxRateId,
                Active = true,
                SalesPrices = priceType == null ? null : new List<SageSalesPriceRequest>
                {
                    new()
                    {
                        // Falls back to a localized default name when the price type has no
                        // display label.
                        PriceName = string.IsNullOrWhiteSpace(priceType.DisplayedAs) ? Loc("Misc.SageAccounting.Items.DefaultPriceName") : priceType.DisplayedAs,
                        Price = candidate.UnitPrice,
                        PriceIncludesTax = false,
                        ProductSalesPriceTypeId = priceType.Id
                    }
                }
            });

            // A success without an Id is handled as a failure. On success, every candidate sharing
            // the code gets the new product Id.
            if (response.IsSuccess && !string.IsNullOrWhiteSpace(response.Data?.Id))
            {
                created.Add(candidate.Code);
                foreach (var matchingCandidate in group)
                    matchingCandidate.Line.ProductId = response.Data.Id;
                await _logService.LogAsync(settings, order.StoreId, SageLogType.Item, SageLogLevel.Success,
                    Loc("Misc.SageAccounting.Items.Created") + candidate.Code + Loc("Misc.SageAccounting.Items.CreatedForOrder") + order.CustomOrderNumber,
                    response.FormatDetails(), order.Id, candidate.Code);
            }
            else
            {
                draft.Warnings.Add(Loc("Misc.SageAccounting.Items.CreateFailed") + candidate.Code + Loc("Misc.SageAccounting.Items.InvoiceItemFallbackShort") + response.Error);
                await _logService.LogAsync(settings, order.StoreId, SageLogType.Item, SageLogLevel.Warning,
                    $"{Loc("Misc.SageAccounting.Items.CreateFailed")}{candidate.Code}{Loc("Misc.SageAccounting.Items.CreateSelectedFallback")}{order.CustomOrderNumber}{Loc("Misc.SageAccounting.Items.OrderFallback")}{response.Error}",
                    response.FormatDetails(), order.Id, candidate.Code);

                // Unavailability stops the loop and sets the shared flag. A connection problem
                // stops only the rest of this loop. Any other failure moves on to the next code.
                if (response.IsFeatureUnavailable)
                {
                    _itemCatalogUnavailable = true;
                    break;
                }

                if (response.IsConnectionProblem)
                    break;
            }
        }

        // The cache is cleared only when something was created, keyed by the connection's
        // business, so the next lookup reloads the catalog including the new products.
        if (created.Any())
            await _staticCacheManager.RemoveAsync(SageCacheKeys.ItemsCacheKey, connection.BusinessId);
    }
}
