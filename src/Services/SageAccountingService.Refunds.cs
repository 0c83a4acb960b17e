/*
 * Queues refund and void work when orders are refunded or cancelled, and sends one queued entry at
 * a time. The two handlers only insert a Pending SageRefundSync and log any exception instead of
 * throwing. SendRefundAsync later checks the order, its sync record, the settings and the business
 * profile. It then loads the original invoice and passes it to VoidInvoiceAsync or
 * SendCreditNoteAsync. Skipped or waiting entries return null with Deferred false, a load failure
 * returns false, and Deferred is true when a connection problem postponed the entry.
 */
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Logger;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Orders;
using System.Collections.Concurrent;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

public partial class SageAccountingService : ISageAccountingService
{
    protected virtual async Task<(bool? Succeeded, bool Deferred)> SendRefundAsync(SageRefundSync refund,
        SageAccountingSettings settings, SageConnection connection, UploadSource source)
    {
        var order = await _orderService.GetOrderByIdAsync(refund.OrderId);
        if (order is null)
        {
            await SkipRefundAsync(refund, null, settings, "Skipped: Nop order was not found for the requested Sage refund action.");
            return (null, false);
        }

        var record = await _orderSyncService.GetByOrderIdAsync(refund.OrderId);
        if (record == null || string.IsNullOrWhiteSpace(record.InvoiceId) || record.Status != SageSyncStatus.Uploaded)
        {
            // An original still Pending or Failed is waited for: the refund is retried in 10
            // minutes and nothing is marked failed.
            if (record != null && (record.Status == SageSyncStatus.Pending || record.Status == SageSyncStatus.Failed))
            {
                refund.LastError = "Waiting for the original Nop invoice to be uploaded to Sage.";
                refund.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(10);
                await _orderSyncService.UpdateRefundAsync(refund);
                return (null, false);
            }

            // Any other case without a usable upload, including a voided original, is skipped with
            // a reason.
            await SkipRefundAsync(refund, order, settings,
                record?.Status == SageSyncStatus.Voided
                    ? "Skipped: Sage already marks the original invoice as voided; no credit note is needed."
                    : "Skipped: the original order has not been uploaded to Sage.");
            return (null, false);
        }

        var isVoid = refund.RefundType == SageRefundType.Void;
        // The switch checked depends on the refund type, and a manual run goes ahead even when
        // that switch is off.
        if ((isVoid ? !settings.VoidCancelledOrders : !settings.SyncRefunds) && source != UploadSource.Manual)
        {
            await SkipRefundAsync(refund, order, settings,
                isVoid ? "Skipped: cancelled-order voiding is disabled." : "Skipped: Nop refund synchronization is disabled.");
            return (null, false);
        }

        // A record with no business id passes; a different id, compared ignoring case, means the
        // credit belongs elsewhere and is skipped.
        if (!string.IsNullOrWhiteSpace(record.BusinessId) && !string.Equals(record.BusinessId, connection.BusinessId, StringComparison.InvariantCultureIgnoreCase))
        {
            await SkipRefundAsync(refund, order, settings,
                $"Original Sage invoice {record.InvoiceNumber} belongs to another Sage business profile.");
            return (null, false);
        }

        var invoiceResult = await _sageHttpClient.GetSalesInvoiceAsync(connection, record.InvoiceId);
        var invoice = invoiceResult.Data;
        if (!invoiceResult.IsSuccess || string.IsNullOrWhiteSpace(invoice?.Id))
        {
            // Connection problems postpone the refund and report it as deferred; any other load
            // failure is recorded as a failure.
            if (invoiceResult.IsConnectionProblem)
            {
                await PostponeRefundAsync(refund, settings, invoiceResult.Error, invoiceResult.RetryAtUtc);
                return (null, true);
            }

            await FailRefundAsync(refund, order, settings,
                $"Original Sage invoice {record.InvoiceNumber} could not be loaded before adjusting it: {invoiceResult.Error}",
                invoiceResult.FormatDetails(), true);
            return (false, false);
        }

        // The invoice loaded just now is handed on, so the void or credit note works from its
        // present amounts and status.
        return isVoid
            ? await VoidInvoiceAsync(refund, record, order, settings, connection, invoice)
            : await SendCreditNoteAsync(refund, record, order, settings, connection, invoice);
    }

    public virtual async Task HandleOrderRefundedAsync(Order order, decimal amount)
    {
        // A null order or a zero or negative amount queues nothing.
        if (order is null || amount <= decimal.Zero)
            return;

        try
        {
            var settings = await _settingService.LoadSettingAsync<SageAccountingSettings>(order.StoreId);
            if (!settings.Enabled || !settings.SyncRefunds)
                return;

            var existingRefunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
            // Full only for the first non-void refund covering the total within half a cent: a
            // 100.00 order refunded 99.996 is full, while any later refund is partial, even one
            // for the whole total.
            var isFullRefund = !existingRefunds.Any(refund => refund.RefundType != SageRefundType.Void)
                && amount >= order.OrderTotal - 0.005m;
            var now = DateTime.UtcNow;

            // The amount is stored rounded to 4 decimal places.
            await _orderSyncService.InsertRefundAsync(new SageRefundSync
            {
                OrderId = order.Id,
                StoreId = order.StoreId,
                RefundType = isFullRefund ? SageRefundType.Full : SageRefundType.Partial,
                Status = SageRefundStatus.Pending,
                Amount = System.Math.Round(amount, 4),
                CreatedOnUtc = now,
                UpdatedOnUtc = now
            });
        }
        catch (Exception exception)
        {
            // Errors are logged rather than rethrown, so the refund itself in nopCommerce is not
            // interrupted by a queueing failure.
            await LogMessageAsync($"Failed to queue Sage refund for Nop order {order.Id}; amount {amount}: {exception.Message}");
        }
    }

    public virtual async Task HandleOrderCancelledAsync(Order order)
    {
        if (order is null)
            return;

        try
        {
            var settings = await _settingService.LoadSettingAsync<SageAccountingSettings>(order.StoreId);
            if (!settings.Enabled || !settings.VoidCancelledOrders)
                return;

            var record = await _orderSyncService.GetByOrderIdAsync(order.Id);
            // Only an order whose invoice was uploaded gets a void; an order never uploaded needs
            // nothing in the accounting system.
            if (record?.Status != SageSyncStatus.Uploaded || string.IsNullOrWhiteSpace(record.InvoiceId))
                return;

            var existingRefunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
            // A void already pending, sent or failed blocks another, but a skipped one does not,
            // so a later cancellation queues a fresh void.
            if (existingRefunds.Any(refund => refund.RefundType == SageRefundType.Void && refund.Status != SageRefundStatus.Skipped))
                return;

            var now = DateTime.UtcNow;
            await _orderSyncService.InsertRefundAsync(new SageRefundSync
            {
                OrderId = order.Id,
                StoreId = order.StoreId,
                RefundType = SageRefundType.Void,
                Status = SageRefundStatus.Pending,
                CreatedOnUtc = now,
                UpdatedOnUtc = now
            });
        }
        catch (Exception exception)
        {
            await LogMessageAsync($"Failed to queue Sage void for cancelled Nop order {order.Id}: {exception.Message}");
        }
    }

    protected virtual async Task<int> GetQuantityNotInSageAsync(Dictionary<int, List<(string AttributesXml, int Quantity)>> quantities, Product product, ProductAttributeCombination? combination)
    {
        // A product with no open lines has nothing to subtract.
        if (!quantities.TryGetValue(product.Id, out var productQuantities))
            return 0;

        // Without a combination every open line of the product counts, whatever its attributes.
        if (combination is null)
            return productQuantities.Sum(line => line.Quantity);

        var quantity = 0;
        foreach (var line in productQuantities)
        {
            // Each line's attribute XML is resolved to a combination and counted only on a match:
            // lines (A, 2) and (B, 3) with combination A give 2.
            var lineCombination = await _productAttributeParser.FindProductAttributeCombinationAsync(product, line.AttributesXml, true);
            if (lineCombination?.Id == combination.Id)
                quantity += line.Quantity;
        }

        return quantity;
    }
}
