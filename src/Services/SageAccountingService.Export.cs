/*
 * Exports orders to Sage as sales invoices, creates their payments and finds orders that need
 * exporting. ExportRecordAsync first checks the record and the order and skips, links or fails
 * early. It then resolves the currency, builds the invoice, attaches a contact, cleans up the
 * addresses and sets the tax region. On a retry it looks for an invoice already made, resolves the
 * items and creates the invoice. Each ending goes through the link, postpone, skip or fail
 * helpers, which update the SageOrderSync record. CreatePaymentForRecordAsync checks its
 * preconditions and reads the invoice live before paying it. ScanOrdersAsync queues orders that
 * are not yet tracked, and the static helpers add each result to a SageRunResult.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Infrastructure;
using MelveVo.Plugin.Misc.SageAccounting.Infrastructure.Cache;
using MelveVo.Plugin.Misc.SageAccounting.Logger;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.SageAccounting.Services
{
    /// <summary>
    /// The core of the plugin: exports orders and their payments to Sage.
    /// </summary>
    public partial class SageAccountingService : ISageAccountingService
    {
        #region Export

        /// <summary>
        /// Uploads a single order as a sales invoice. Records that already carry a Sage invoice id are only linked.
        /// </summary>
        protected virtual async Task<SageUploadResult> ExportRecordAsync(SageOrderSync record, Order order,
            SageAccountingSettings settings, UploadSource source, Store store = null, SageConnection connection = null)
        {
            // A record that is already uploaded and has an invoice id returns its stored result at
            // once, without loading the order or calling Sage.
            if (record.Status == SageSyncStatus.Uploaded && !string.IsNullOrWhiteSpace(record.InvoiceId))
                return GetExistingResult(record);

            // Scheduled runs pass no order, so it is loaded from the record's order id.
            if (order == null)
                order = await _orderService.GetOrderByIdAsync(record.OrderId);

            //the record already carries a Sage invoice id - only link it, don't create a second invoice.
            if (order != null && !string.IsNullOrWhiteSpace(record.InvoiceId)
                && record.Status != SageSyncStatus.Voided)
            {
                // A record that has an invoice id but is not marked uploaded is promoted and its
                // retry state is cleared. A voided record skips this step and gets a fresh export.
                record.Status = SageSyncStatus.Uploaded;
                record.LastError = null;
                record.NextAttemptOnUtc = null;
                await _orderSyncService.UpdateAsync(record);

                return GetExistingResult(record);
            }

            //orders that must not be exported are skipped
            string orderBlocker = GetExportBlocker(order, settings, source);
            // Any non-null blocker text is the reason the record is skipped.
            if (orderBlocker != null)
                return await SkipRecordAsync(record, order, settings, orderBlocker);

            // A scheduled run passes in the store it is processing; manual exports load the store
            // from the order.
            store ??= await _storeService.GetStoreByIdAsync(order.StoreId);

            // A deleted store can't come back, so this failure is not retryable.
            if (store == null)
                return await FailUploadAsync(record, order, settings,
                    $"Order {order.CustomOrderNumber} belongs to store {order.StoreId}, which no longer exists.",
                    logType: SageLogType.OrderUpload, retryable: false);

            //soft off switch - the order is skipped while the plugin is disabled or not configured
            if (!IsEnabledAndConfigured(settings))
                return await SkipRecordAsync(record, order, settings,
                    "Sage accounting is disabled or not configured - the order will be exported once it's enabled.");

            // A scheduled run shares one connection across all of its records; otherwise a
            // connection is made for the order's store.
            connection ??= CreateConnection(settings, order.StoreId);
            // The source is recorded only for records that actually reach Sage, not for skipped
            // ones.
            record.LastSource = source;

            //---- currency ----
            var currencyOutcome = await ResolveCurrencyAsync(order, settings, order.StoreId);
            // StopRun marks a Sage connection problem while the currency settings were loading.
            // The record is postponed until RetryAtUtc rather than failed, and the run stops for
            // the store.
            if (currencyOutcome.StopRun)
                return await PostponeAsync(record, order, settings, currencyOutcome.Error, currencyOutcome.RetryAtUtc);
            // Other currency errors fail the record, and the outcome decides whether a retry makes
            // sense. A missing primary currency or an unavailable foreign currency is not
            // retryable.
            if (!string.IsNullOrEmpty(currencyOutcome.Error))
                return await FailUploadAsync(record, order, settings, currencyOutcome.Error,
                    currencyOutcome.Details, SageLogType.OrderUpload, currencyOutcome.Retryable);

            //---- build the invoice ----
            var draft = await _sageInvoiceBuilder.BuildInvoiceAsync(order, settings, store, currencyOutcome.Currency);
            // The builder reports which step failed, and that step becomes the log type. A SKU is
            // passed when a product caused the failure.
            if (!string.IsNullOrEmpty(draft.Error))
                return await FailUploadAsync(record, order, settings, draft.Error,
                    logType: draft.FailedStep, retryable: draft.Retryable, sku: draft.Sku);

            // The currency warning goes first so that a currency fallback is the first warning
            // shown for the invoice.
            if (!string.IsNullOrEmpty(currencyOutcome.Warning))
                draft.Warnings.Insert(0, currencyOutcome.Warning);

            //---- contact ----
            var contact = await ResolveContactAsync(order, settings, connection);
            // A connection problem while finding the contact postpones the record instead of
            // counting it as failed.
            if (contact.StopRun)
                return await PostponeAsync(record, order, settings, contact.Error, contact.RetryAtUtc);

            // Without a contact id the invoice can't be created, so the record fails and the
            // contact error is included.
            if (string.IsNullOrWhiteSpace(contact.ContactId))
                return await FailUploadAsync(record, order, settings, $"Could not create or find a contact in Sage: {contact.Error}",
                    contact.Details, SageLogType.Contact);

            draft.Invoice.ContactId = contact.ContactId;
            // The addresses are cleaned up only after the contact is known and before tax and
            // items are resolved, using the order's store settings.
            draft.Invoice.MainAddress = await SanitizeAddressAsync(settings, order.StoreId, draft.Invoice.MainAddress);
            draft.Invoice.DeliveryAddress = await SanitizeAddressAsync(settings, order.StoreId, draft.Invoice.DeliveryAddress);

            //---- tax region ----
            await ResolveTaxRegionAsync(draft, settings, order.StoreId);

            //---- was this order already uploaded in an earlier, interrupted attempt? ----
            //Only needed when an earlier attempt was made or failed;
            //the common, first-time export goes straight to creating the invoice.
            if (record.Attempts > 0 || !string.IsNullOrWhiteSpace(record.LastError))
            {
                // The search uses the draft, so the match is made against the invoice that would
                // be sent now.
                var existingInvoice = await FindExistingInvoiceAsync(order, connection, draft);
                // Postponed, not failed: a connection problem says nothing about whether the
                // invoice exists.
                if (existingInvoice.StopRun)
                    return await PostponeAsync(record, order, settings, existingInvoice.Error, existingInvoice.RetryAtUtc);

                // If the duplicate check can't finish, the record fails instead of risking a
                // second invoice.
                if (!string.IsNullOrEmpty(existingInvoice.Error))
                    return await FailUploadAsync(record, order, settings, $"Could not check whether order {order.CustomOrderNumber} already exists in Sage: {existingInvoice.Error}",
                        existingInvoice.Details, SageLogType.OrderUpload);

                // A match is linked instead of uploaded, which keeps an interrupted earlier
                // attempt from producing two invoices for one order.
                if (existingInvoice.Match != null)
                    return await LinkExistingAsync(record, order, settings, connection, existingInvoice.Match, draft, contact,
                        "The order already existed in Sage - linked instead of uploading a duplicate.");
            }

            //---- items ----
            await ResolveItemsAsync(draft, settings, connection, order);

            //---- create the invoice ----
            draft.Invoice.IdempotencyId = SageHttpClient.NewIdempotencyId();

            // Each create call carries a fresh idempotency id, set just before it.
            var response = await _sageHttpClient.CreateSalesInvoiceAsync(connection, draft.Invoice);
            // A retry happens only when a validation error occurs, a status was requested and the
            // error text mentions "status". Any other rejection falls through to the checks below.
            if (!response.IsSuccess && response.IsValidationError && !string.IsNullOrEmpty(draft.Invoice.StatusId))
            {
                //Sage may refuse the status - retry once without it rather than failing because of it.
                if (response.Error?.Contains("status", StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    // The warning is added before the retry, so it stays on the record even if the
                    // draft invoice is also rejected.
                    draft.Warnings.Add($"Sage refused to book the invoice directly ({response.Error}) - it was left as draft instead.");

                    // Removing the status makes Sage create a draft. The request has changed, so
                    // it gets a new idempotency id.
                    draft.Invoice.StatusId = null;
                    draft.Invoice.IdempotencyId = SageHttpClient.NewIdempotencyId();
                    response = await _sageHttpClient.CreateSalesInvoiceAsync(connection, draft.Invoice);
                }
            }

            var data = response.Data;
            // A reply counts as uploaded only when it is successful and carries an invoice id.
            if (response.IsSuccess && !string.IsNullOrWhiteSpace(data?.Id))
                return await LinkUploadedAsync(record, order, settings, connection, data, draft, contact, response);

            // Connection problems, including rate limits that give a RetryAtUtc, postpone the
            // record. The contact cache is kept in that case.
            if (response.IsConnectionProblem)
                return await PostponeAsync(record, order, settings, response.Error, response.RetryAtUtc);

            //the cached contact may be stale - drop it so the next attempt looks it up again
            await _staticCacheManager.RemoveAsync(SageCacheKeys.ContactIdCacheKey, connection.BusinessId, contact.CacheKey);

            // When Sage gives no error text, a generic message is used, and the response details
            // go to the log.
            return await FailUploadAsync(record, order, settings, response.Error ?? "Sage rejected the invoice.",
                response.FormatDetails(), SageLogType.OrderUpload);
        }

        #endregion

        #region Export - payments

        /// <summary>
        /// Creates the payment in Sage for an order.
        /// </summary>
        protected virtual async Task<SageUploadResult> CreatePaymentForRecordAsync(SageOrderSync record, Order order,
            SageAccountingSettings settings, UploadSource source, SageConnection connection = null)
        {
            // The result starts from the record's stored state, so early returns report what is
            // already known.
            var result = GetExistingResult(record);

            // A payment needs an uploaded invoice with an id; the record is left unchanged
            // otherwise.
            if (record.Status != SageSyncStatus.Uploaded || string.IsNullOrWhiteSpace(record.InvoiceId))
            {
                result.ErrorMessage = "Can't create payment - invoice hasn't been uploaded yet.";
                return result;
            }

            if (order == null)
                order = await _orderService.GetOrderByIdAsync(record.OrderId);

            // The outcome starts as Skipped, so the early exits below record their reason with
            // that status.
            var outcome = new PaymentOutcome { Status = SagePaymentStatus.Skipped };

            // A missing or deleted order is recorded through ApplyPaymentOutcomeAsync; this is not
            // just a returned message.
            if (order == null || order.Deleted)
            {
                outcome.Error = "Order no longer exists.";

                await ApplyPaymentOutcomeAsync(record, order, settings, outcome, result);
                return result;
            }

            //pending voucher redemptions for the order
            var redemptions = await GetPendingRedemptionsAsync(order, settings, record);

            // With a payment id already set, only pending voucher redemptions justify another
            // payment. The PaymentNotRequired marker is reported apart from a real Sage payment
            // id.
            if (!string.IsNullOrWhiteSpace(record.PaymentId) && !redemptions.Any())
            {
                result.ErrorMessage = record.PaymentId == SageAccountingDefaults.PaymentNotRequired
                    ? "This invoice's outstanding voucher was refunded or paid out - nothing to pay."
                    : $"Payment {record.PaymentId} has already been created for this order.";
                return result;
            }

            // An unpaid order can still get a payment when voucher redemptions are pending.
            if (!IsPaid(order) && !redemptions.Any())
            {
                outcome.Error = $"Order {order.CustomOrderNumber} isn't paid (status: {order.PaymentStatus}).";

                await ApplyPaymentOutcomeAsync(record, order, settings, outcome, result);
                return result;
            }

            //soft off switch, like the invoice upload
            if (!IsEnabledAndConfigured(settings))
            {
                // While the plugin is disabled the record is left untouched, so it stays queued.
                result.ErrorMessage = "Sage accounting is disabled or not configured.";
                return result;
            }

            connection ??= CreateConnection(settings, order.StoreId);
            record.LastSource = source;

            // The check runs only when the record has a business id. For example, a record
            // uploaded under one business can't be paid once the store is connected to another.
            if (!string.IsNullOrWhiteSpace(record.BusinessId) && !string.Equals(record.BusinessId, connection.BusinessId, StringComparison.InvariantCultureIgnoreCase))
            {
                outcome.Error = $"Invoice {record.InvoiceNumber} was uploaded to another Sage account - payments can't be created across accounts.";

                await ApplyPaymentOutcomeAsync(record, order, settings, outcome, result);
                return result;
            }

            //read the invoice live - it may have been paid or deleted in Sage since the last run
            var invoiceResponse = await _sageHttpClient.GetSalesInvoiceAsync(connection, record.InvoiceId);
            var invoice = invoiceResponse.Data;

            // A failed read stops the store's run only when the cause was a connection problem;
            // other errors are recorded against the payment.
            if (!invoiceResponse.IsSuccess || string.IsNullOrWhiteSpace(invoice?.Id))
            {
                await ApplyPaymentOutcomeAsync(record, order, settings, new PaymentOutcome
                {
                    Error = $"Invoice {record.InvoiceNumber} couldn't be read from Sage: {invoiceResponse.Error}",
                    Details = invoiceResponse.FormatDetails(),
                    StopRun = invoiceResponse.IsConnectionProblem,
                    RetryAtUtc = invoiceResponse.RetryAtUtc
                }, result);
                return result;
            }

            // The live Sage status is stored before the paid check, so the record reflects Sage
            // even when no payment follows.
            record.InvoiceStatus = invoice.StatusId;

            // An invoice already paid in Sage gets no second payment, and the reason is recorded
            // as the outcome.
            if (invoice.StatusId == SageAccountingDefaults.StatusPaid)
            {
                outcome.Error = $"Invoice {record.InvoiceNumber} is already marked as paid in Sage.";

                await ApplyPaymentOutcomeAsync(record, order, settings, outcome, result);
                return result;
            }

            // The invoice read live is passed on, so the payment is based on its current state.
            await ApplyPaymentAfterExportAsync(record, order, settings, connection, invoice, result);
            return result;
        }

        #endregion

        #region Export - scanning

        /// <summary>
        /// Queues eligible orders from a store that aren't tracked yet.
        /// </summary>
        protected virtual async Task ScanOrdersAsync(Store store, SageAccountingSettings settings)
        {
            //never look back further than 30 days - and never further than the configured start date.
            var lookBack = DateTime.UtcNow.AddDays(-30);
            // The later of the two dates wins. For example, a start date 10 days ago is used as it
            // is, while a start date 60 days ago is moved up to 30 days ago.
            var createdFromUtc = settings.ExportFromDateUtc > lookBack ? settings.ExportFromDateUtc : lookBack;

            // The OrderPlaced trigger also picks up pending and authorized orders. Other triggers
            // take only paid and partly refunded ones.
            var paymentStatusIds = settings.ExportTrigger == ExportTrigger.OrderPlaced
                ? new List<int> { (int)PaymentStatus.Pending, (int)PaymentStatus.Authorized, (int)PaymentStatus.Paid, (int)PaymentStatus.PartiallyRefunded }
                : new List<int> { (int)PaymentStatus.Paid, (int)PaymentStatus.PartiallyRefunded };

            // Every order status except Cancelled is scanned.
            var orderStatusIds = Enum.GetValues<OrderStatus>()
                .Where(status => status != OrderStatus.Cancelled)
                .Select(status => (int)status)
                .ToList();

            var pageIndex = 0;
            // The loop reads page by page until the search reports no next page.
            while (true)
            {
                var orders = await _orderService.SearchOrdersAsync(
                    storeId: store.Id,
                    createdFromUtc: createdFromUtc,
                    osIds: orderStatusIds,
                    psIds: paymentStatusIds,
                    pageIndex: pageIndex,
                    pageSize: SageAccountingDefaults.ScanPageSize);

                // Existing records for the whole page are loaded in one call rather than one call
                // per order.
                var existing = await _orderSyncService.GetByOrderIdsAsync(orders.Select(order => order.Id).ToArray());
                // This assumes one record per order id; a duplicate order id among the records
                // would make ToDictionary throw.
                var records = existing.ToDictionary(record => record.OrderId);

                foreach (var order in orders)
                {
                    if (!records.TryGetValue(order.Id, out var record))
                    {
                        // Untracked orders get a new Pending record from the scheduled source.
                        await _orderSyncService.GetOrCreateAsync(order, SageSyncStatus.Pending, UploadSource.Scheduled);
                        continue;
                    }

                    //a previously skipped record becomes eligible again
                    if (record.Status == SageSyncStatus.Skipped)
                    {
                        // Only Skipped records are reset. Records in any other status keep their
                        // state and retry timing.
                        record.Status = SageSyncStatus.Pending;
                        record.NextAttemptOnUtc = null;
                        record.LastSource = UploadSource.Scheduled;

                        await _orderSyncService.UpdateAsync(record);
                    }
                }

                if (!orders.HasNextPage)
                    break;

                pageIndex++;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Counts one invoice upload result in a run.
        /// </summary>
        protected static void CountUploadResult(SageRunResult runResult, SageUploadResult result)
        {
            // Already uploaded records count as successes just like new uploads, and only
            // successes go on to count their payment.
            switch (result.Outcome)
            {
                case SageUploadResult.UploadOutcome.Uploaded:
                case SageUploadResult.UploadOutcome.AlreadyUploaded:
                    runResult.Succeeded++;
                    CountPaymentResult(runResult, result);
                    break;
                case SageUploadResult.UploadOutcome.Skipped:
                    runResult.Skipped++;
                    break;
                default:
                    // Failures that stop the run are not counted as failed, because StopStore
                    // reports them as a store error instead.
                    if (!result.StopRun)
                        runResult.Failed++;
                    break;
            }
        }

        /// <summary>
        /// Counts a payment result into a run.
        /// </summary>
        protected static void CountPaymentResult(SageRunResult runResult, SageUploadResult result)
        {
            // A payment counts as created only when it has the Created status, an id and no error
            // message. Failed and Abandoned count as failures, and any other status is not
            // counted.
            if (result.PaymentStatus == SagePaymentStatus.Created && !string.IsNullOrWhiteSpace(result.PaymentId) && string.IsNullOrEmpty(result.ErrorMessage))
                runResult.PaymentsCreated++;
            else if (result.PaymentStatus == SagePaymentStatus.Failed || result.PaymentStatus == SagePaymentStatus.Abandoned)
                runResult.PaymentsFailed++;
        }

        /// <summary>
        /// Stops processing a store for the rest of the run.
        /// </summary>
        protected static void StopStore(SageRunResult runResult, Store store, SageAccountingSettings settings, string error)
        {
            // The store name prefixes the error so that errors from several stores in one run can
            // be told apart.
            runResult.Errors.Add($"{store.Name}: {error}");

            //a reached rate limit is reported for the whole run
            if (SageHttpClient.IsRateLimited(settings.BusinessId))
                runResult.RateLimitReached = true;
        }

        #endregion
    }
}
