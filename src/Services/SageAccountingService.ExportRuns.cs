/*
 * Runs exports to Sage under a lock for each store. Scheduled or full runs go over every store, or
 * one store, and add to a shared SageRunResult. Manual actions export one order or create one
 * payment, and QueueOrdersAsync marks chosen orders for the next run. A store's run scans for new
 * orders first if the trigger is not manual, and queues missing payments when they are enabled. It
 * then works through due invoices, due payments and due refunds in that order. A stop signal ends
 * that store's run. The manual and queue paths check settings and the license before taking the
 * lock. A busy store makes a scheduled run report IsBusy unless waitForRun is set.
 */
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Logger;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

public partial class SageAccountingService : ISageAccountingService
{
    protected virtual async Task ExportOrdersPerStoreAsync(Store store, SageRunResult runResult, bool waitForRun)
    {
        // A disabled or half-configured store adds nothing to the run result.
        var settings = await LoadSettingsAsync(store.Id);
        if (!IsEnabledAndConfigured(settings))
            return;

        var storeLock = GetStoreLock(store.Id);
        // Without waitForRun the lock is tried once with no wait. A store that is already
        // exporting is marked busy rather than run twice at the same time.
        if (!await storeLock.WaitAsync(waitForRun ? SageAccountingDefaults.ManualRunWait : TimeSpan.Zero))
        {
            runResult.IsBusy = true;
            return;
        }

        try
        {
            // Under the Manual trigger no scan runs; only records already queued are processed.
            if (settings.ExportTrigger != ExportTrigger.Manual)
                await ScanOrdersAsync(store, settings);

            if (settings.CreatePayments)
                await _orderSyncService.QueueMissingPaymentsAsync(store.Id, SageAccountingDefaults.QueueBatchSize);

            var utcNow = DateTime.UtcNow;
            // One timestamp is used for all three queries. Each query returns at most
            // QueueBatchSize items, so large backlogs take several runs.
            var dueRecords = await _orderSyncService.GetDueAsync(store.Id, utcNow, SageAccountingDefaults.QueueBatchSize);
            var duePayments = await _orderSyncService.GetDuePaymentsAsync(store.Id, utcNow, SageAccountingDefaults.QueueBatchSize);
            var dueRefunds = await _orderSyncService.GetDueRefundsAsync(store.Id, utcNow, SageAccountingDefaults.QueueBatchSize);
            // With nothing due, no connection is created and the rate limit is not checked.
            if (!dueRecords.Any() && !duePayments.Any() && !dueRefunds.Any())
                return;

            // A business that is already rate limited is skipped completely, and the limit is
            // reported for the run.
            if (SageHttpClient.IsRateLimited(settings.BusinessId))
            {
                runResult.RateLimitReached = true;
                return;
            }

            // One connection is shared by every invoice, payment and refund in this store's run.
            var connection = CreateConnection(settings, store.Id);

            SageUploadResult result;

            foreach (var record in dueRecords)
            {
                // Processed counts invoice records only; payments and refunds are counted through
                // their own fields.
                runResult.Processed++;
                try
                {
                    result = await ExportRecordAsync(record, null, settings, UploadSource.Scheduled, store, connection);
                }
                catch (Exception exception)
                {
                    // An unexpected exception fails the record as retryable and keeps the full
                    // exception text as details.
                    result = await FailUploadAsync(record, null, settings, exception.Message, exception.ToString(),
                        SageLogType.OrderUpload, true);
                }

                CountUploadResult(runResult, result);
                // A stop signal ends the store's run at once. Payments and refunds later in the
                // queue are left untouched until a later run.
                if (result.StopRun)
                {
                    StopStore(runResult, store, settings, result.ErrorMessage);
                    return;
                }
            }

            foreach (var record in duePayments)
            {
                try
                {
                    result = await CreatePaymentForRecordAsync(record, null, settings, UploadSource.Scheduled, connection);
                }
                catch (Exception exception)
                {
                    // After an exception the result is rebuilt from the record, so the failure is
                    // still recorded and counted.
                    result = GetExistingResult(record);
                    await ApplyPaymentOutcomeAsync(record, null, settings, new PaymentOutcome
                    {
                        Error = exception.Message,
                        Details = exception.ToString()
                    }, result);
                }

                CountPaymentResult(runResult, result);
                if (result.StopRun)
                {
                    // A payment that stops the run may carry its error in PaymentError instead of
                    // ErrorMessage.
                    StopStore(runResult, store, settings, result.ErrorMessage ?? result.PaymentError);
                    return;
                }
            }

            foreach (var refund in dueRefunds)
            {
                try
                {
                    // created is a three-way value: true counts as created, false as failed, and
                    // null counts as neither.
                    var (created, stop) = await SendRefundAsync(refund, settings, connection, UploadSource.Scheduled);
                    if (created == true)
                        runResult.RefundsCreated++;
                    else if (created == false)
                        runResult.RefundsFailed++;

                    if (stop)
                    {
                        StopStore(runResult, store, settings, refund.LastError);
                        return;
                    }
                }
                catch (Exception exception)
                {
                    // A refund that throws is counted as failed. Unlike invoices and payments, an
                    // exception here never stops the store.
                    runResult.RefundsFailed++;
                    await FailRefundAsync(refund, null, settings, exception.Message, exception.ToString(), true);
                }
            }
        }
        finally
        {
            // The lock is released on every path, including the early returns inside the try.
            storeLock.Release();
        }
    }

    /// <inheritdoc />
    public virtual async Task<SageRunResult> ExportOrdersAsync(int? storeId = null, bool waitForRun = false)
    {
        // One result object gathers the counts and errors of every store processed.
        var runResult = new SageRunResult();

        // The license is checked once, before any store; an invalid license ends the run with only
        // that error.
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            await _logger.WarningAsync(licenseError);
            runResult.Errors.Add(licenseError);
            return runResult;
        }

        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            // When storeId is given, every other store is skipped.
            if (storeId.HasValue && store.Id != storeId.Value)
                continue;

            try
            {
                await ExportOrdersPerStoreAsync(store, runResult, waitForRun);
            }
            catch (Exception exception)
            {
                // A failure in one store is logged and recorded, and the loop goes on to the next
                // store.
                runResult.Errors.Add($"{store.Name}: {exception.Message}");
                await _logger.ErrorAsync($"Sage Accounting export failed for store {store.Id} ({store.Name}).",
                    exception);

                // Settings are reloaded here because the failing call may have thrown before
                // returning them. The plugin log needs them.
                var settings = await _settingService.LoadSettingAsync<SageAccountingSettings>(store.Id);
                await _logService.LogAsync(settings, store.Id, SageLogType.Connection, SageLogLevel.Error,
                    $"Export run failed for store {store.Name}: {exception.Message}", exception.ToString());
            }
        }

        return runResult;
    }

    /// <inheritdoc />
    public virtual async Task<(SageOrderSync record, SageUploadResult result)> ExportOrderManuallyAsync(int orderId)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        // Lookups and checks before the lock return a result with no record, so no sync record is
        // created for them.
        if (order == null || order.Deleted)
            return (null, ErrorResult($"Order {orderId} was not found."));

        var settings = await LoadSettingsAsync(order.StoreId);
        if (!IsEnabledAndConfigured(settings))
            return (null, ErrorResult("Sage Accounting is disabled or not fully configured for this store."));

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (null, ErrorResult(licenseError));

        var storeLock = GetStoreLock(order.StoreId);
        // Manual exports wait up to ManualRunWait for a running export to finish before giving up.
        if (!await storeLock.WaitAsync(SageAccountingDefaults.ManualRunWait))
            return (null, ErrorResult("Another Sage export is running. Please try again in a moment."));

        try
        {
            var record = await _orderSyncService.GetOrCreateAsync(order, SageSyncStatus.Pending,
                UploadSource.Manual);

            // An order already linked to an invoice returns its stored result instead of uploading
            // a second invoice.
            if (record.Status == SageSyncStatus.Uploaded && !string.IsNullOrWhiteSpace(record.InvoiceId))
                return (record, GetExistingResult(record));

            // An abandoned or skipped record starts again from zero attempts. Other records keep
            // their count.
            if (record.Status is SageSyncStatus.Abandoned or SageSyncStatus.Skipped)
                record.Attempts = 0;

            // Forcing Pending makes a failed or postponed record run now instead of waiting for
            // its next scheduled attempt.
            record.Status = SageSyncStatus.Pending;

            // No store or connection is passed, so ExportRecordAsync loads the store and creates
            // its own connection.
            var result = await ExportRecordAsync(record, order, settings, UploadSource.Manual);

            return (record, result);
        }
        finally
        {
            storeLock.Release();
        }
    }

    /// <inheritdoc />
    public virtual async Task<(SageOrderSync record, SageUploadResult result)> CreatePaymentManuallyAsync(int orderId)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order == null || order.Deleted)
            return (null, ErrorResult($"Order {orderId} was not found."));

        var settings = await LoadSettingsAsync(order.StoreId);
        if (!IsEnabledAndConfigured(settings))
            return (null, ErrorResult("Sage Accounting is disabled or not fully configured for this store."));

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (null, ErrorResult(licenseError));

        var storeLock = GetStoreLock(order.StoreId);
        if (!await storeLock.WaitAsync(SageAccountingDefaults.ManualRunWait))
            return (null, ErrorResult("Another Sage export is running. Please try again in a moment."));

        try
        {
            var record = await _orderSyncService.GetByOrderIdAsync(order.Id);
            // Payments can be made only for records that are uploaded with an invoice id.
            if (record == null || record.Status != SageSyncStatus.Uploaded || string.IsNullOrWhiteSpace(record.InvoiceId))
                return (record, ErrorResult("The order has not been uploaded to Sage yet."));

            // The attempt count is kept only after a Failed payment; every other payment status
            // starts the count from zero.
            if (record.PaymentStatus != SagePaymentStatus.Failed)
                record.Attempts = 0;

            record.PaymentStatus = SagePaymentStatus.Pending;

            // A payment found missing manually is created regardless of the auto-create setting.
            var paymentSettings = settings;
            if (!settings.CreatePayments)
            {
                // The payment call gets settings with CreatePayments switched on; this method
                // never saves them.
                paymentSettings = await LoadSettingsAsync(order.StoreId);
                paymentSettings.CreatePayments = true;
            }

            var result = await CreatePaymentForRecordAsync(record, order, paymentSettings,
                UploadSource.Manual);

            return (record, result);
        }
        finally
        {
            storeLock.Release();
        }
    }

    /// <inheritdoc />
    public virtual async Task<(int queued, int skipped)> QueueOrdersAsync(IList<int> orderIds, UploadSource source)
    {
        // A null list counts as empty, and ids of zero or below and repeats are removed. For
        // example, [5, 5, 0, 7] becomes [5, 7].
        var ids = (orderIds ?? new List<int>()).Where(id => id > 0).Distinct().ToArray();
        if (!ids.Any())
            return (0, 0);

        var queued = 0;
        // Settings are loaded once per store and reused for the other orders from that store.
        var settingsByStore = new Dictionary<int, SageAccountingSettings>();

        // Ids with no order found are never visited, so the returned skipped count includes them.
        foreach (var order in await _orderService.GetOrdersByIdsAsync(ids))
        {
            if (!settingsByStore.TryGetValue(order.StoreId, out var settings))
            {
                settings = await LoadSettingsAsync(order.StoreId);
                settingsByStore[order.StoreId] = settings;
            }

            if (!IsEnabledAndConfigured(settings))
                continue;

            var record = await _orderSyncService.GetByOrderIdAsync(order.Id);

            // An already uploaded order is never exported again. Only its blocked payment and its
            // failed refunds can be queued again.
            if (record?.Status == SageSyncStatus.Uploaded && !string.IsNullOrWhiteSpace(record.InvoiceId))
            {
                // Re-queue a failed payment when the order is (now) eligible for one.
                var requeued = false;
                // A payment counts as blocked only when it has no payment id and its status is
                // Failed, Abandoned or Skipped.
                var paymentBlocked = string.IsNullOrWhiteSpace(record.PaymentId)
                    && (record.PaymentStatus == SagePaymentStatus.Failed
                        || record.PaymentStatus == SagePaymentStatus.Abandoned
                        || record.PaymentStatus == SagePaymentStatus.Skipped);

                // && binds tighter than ||, so the requeue needs a blocked payment plus either a
                // paid order with payments enabled or pending voucher redemptions. The redemptions
                // are looked up only when the first test fails.
                if (paymentBlocked && (settings.CreatePayments && IsPaid(order)
                    || (await GetPendingRedemptionsAsync(order, settings, record)).Any()))
                {
                    record.PaymentStatus = SagePaymentStatus.Pending;
                    record.Attempts = 0;
                    record.NextAttemptOnUtc = null;
                    record.LastSource = source;
                    await _orderSyncService.UpdateAsync(record);
                    requeued = true;
                }

                // Only Failed, Abandoned or Skipped refunds are reset; pending and finished
                // refunds are left alone.
                foreach (var refund in await _orderSyncService.GetRefundsByOrderIdAsync(order.Id))
                {
                    if (refund.Status is not (SageRefundStatus.Failed or SageRefundStatus.Abandoned
                        or SageRefundStatus.Skipped))
                        continue;

                    refund.Status = SageRefundStatus.Pending;
                    refund.Attempts = 0;
                    refund.NextAttemptOnUtc = null;
                    await _orderSyncService.UpdateRefundAsync(refund);
                    requeued = true;
                }

                // An order counts once, however many payments or refunds it requeued.
                if (requeued)
                    queued++;

                continue;
            }

            // Blocked orders are not queued and count as skipped.
            if (GetExportBlocker(order, settings, source) != null)
                continue;

            record ??= await _orderSyncService.GetOrCreateAsync(order, SageSyncStatus.Pending, source);

            // As in a manual export, only abandoned or skipped records restart their attempt
            // count.
            if (record.Status is SageSyncStatus.Abandoned or SageSyncStatus.Skipped)
                record.Attempts = 0;

            record.Status = SageSyncStatus.Pending;
            record.NextAttemptOnUtc = null;
            record.LastSource = source;
            await _orderSyncService.UpdateAsync(record);
            queued++;
        }

        // Skipped is every distinct id that was not queued. For example, five ids with three
        // queued returns (3, 2).
        return (queued, ids.Length - queued);
    }
}
