/*
 * Contract for the whole integration: settings checks, sign-in and business selection, lookup
 * lists from the accounting service, order export, payments, refunds, and handlers for shop order
 * events. Sign-in methods take a store scope and load what they need themselves. Lookup methods
 * take already-loaded settings together with a store id. Most calls return a tuple of a result
 * that may be null and a message, so callers read the message when the result is missing.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

public interface ISageAccountingService
{
    Task<SageAccountingSettings> LoadSettingsAsync(int storeId);
    bool IsEnabledAndConfigured(SageAccountingSettings settings);
    bool IsConnected(SageAccountingSettings settings);
    SageConnection CreateConnection(SageAccountingSettings settings, int storeId);

    string GetRedirectUri(Store store);
    /// <summary>
    /// The code argument is the authorization code returned to the URI that GetRedirectUri builds
    /// for the same store.
    /// </summary>
    Task<(bool Success, string Message)> CompleteAuthorizationAsync(int storeScope, Store store, string code);
    Task<(IList<SageBusiness>? Businesses, string? Message)> GetBusinessesAsync(int storeScope);
    Task<string?> SelectBusinessAsync(int storeScope, string businessId);
    Task<(bool Success, string Message)> DisconnectAsync(int storeScope);
    Task<(SageBusiness? Business, string? Currency, string? Message)> TestConnectionAsync(int storeScope);

    Task<(IList<SageLedgerAccount>? Accounts, string? Message)> GetSalesLedgerAccountsAsync(SageAccountingSettings settings, int storeId);
    Task<(IList<SageLedgerAccount>? Accounts, string? Message)> GetLedgerAccountsAsync(SageAccountingSettings settings, int storeId);
    Task<(IList<SageBankAccount>? Accounts, string? Message)> GetBankAccountsAsync(SageAccountingSettings settings, int storeId);
    Task<(IList<SageTaxRate>? Rates, string? Message)> GetTaxRatesAsync(SageAccountingSettings settings, int storeId);
    Task ClearCacheAsync();

    /// <summary>
    /// A null storeId leaves the choice of stores to the implementation, and waitForRun chooses
    /// whether the call waits for the run.
    /// </summary>
    Task<SageRunResult> ExportOrdersAsync(int? storeId = null, bool waitForRun = false);
    /// <summary>
    /// Returns the sync record, which can be null, together with the upload result, so a caller
    /// gets an outcome even when no record exists.
    /// </summary>
    Task<(SageOrderSync? record, SageUploadResult result)> ExportOrderManuallyAsync(int orderId);
    Task<(SageOrderSync? record, SageUploadResult result)> CreatePaymentManuallyAsync(int orderId);
    /// <summary>
    /// Returns how many of the given order ids were queued and how many were skipped, tagging
    /// queued work with the given source.
    /// </summary>
    Task<(int queued, int skipped)> QueueOrdersAsync(IList<int> orderIds, UploadSource source);
    Task<(SageRefundSync? refund, string message)> SendRefundManuallyAsync(int refundId);

    Task HandleOrderPlacedAsync(Order order);
    Task HandleOrderPaidAsync(Order order);
    Task HandleOrderRefundedAsync(Order order, decimal amount);
    Task HandleOrderCancelledAsync(Order order);
    Task<string> DownloadStockAsync();
}
