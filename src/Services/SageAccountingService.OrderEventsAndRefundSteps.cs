/*
 * Reacts to nopCommerce order events by creating or reviving SageOrderSync records, and provides
 * the refund steps that a refund processing run calls. The event handlers check the store's
 * settings and export cutoff date, then write a Pending record for a later upload run to pick up.
 * The refund helpers each persist a state change on a SageRefundSync (skipped, failed or
 * abandoned, postponed, or created), log it, and in some cases add an order note. VoidInvoiceAsync
 * chooses among these helpers according to the Sage invoice's status and the void response.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Logger;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;
namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Sage Accounting service. Exports eligible nopCommerce orders as sales invoices
/// and handles their payments and refunds in Sage.
/// </summary>
public partial class SageAccountingService : ISageAccountingService
{
    #region Methods

    /// <summary>
    /// Handles the order placed event.
    /// Registers the order for upload when it is eligible.
    /// </summary>
    /// <param name="order">The order</param>
    public virtual async Task HandleOrderPlacedAsync(Order order)
    {
        // Event handlers return quietly on a null order and catch all exceptions, so a Sage
        // problem never surfaces in the order flow.
        if (order is null)
            return;

        try
        {
            var settings = await LoadSettingsAsync(order.StoreId);

            if (settings.ExportTrigger != ExportTrigger.OrderPlaced || !IsEnabledAndConfigured(settings))
                return;

            // Orders created before the configured export start date are ignored.
            if (order.CreatedOnUtc < settings.ExportFromDateUtc)
                return;

            // Only queues the order. The upload itself happens later, from the Pending status.
            await _orderSyncService.GetOrCreateAsync(order, SageSyncStatus.Pending, UploadSource.Event);
        }
        catch (Exception exception)
        {
            await LogMessageAsync($"Could not queue order [{order.Id}] for upload: {exception.Message}");
        }
    }

    /// <summary>
    /// Handles the order paid event.
    /// Registers the order for upload when the upload trigger is set to paid and queues
    /// the invoice payment record when payments are synchronized.
    /// </summary>
    /// <param name="order">The order</param>
    public virtual async Task HandleOrderPaidAsync(Order order)
    {
        if (order is null)
            return;

        try
        {
            var settings = await LoadSettingsAsync(order.StoreId);

            if (!IsEnabledAndConfigured(settings))
                return;

            // The existing record decides the path: an uploaded invoice only gets a payment
            // queued, while a missing or skipped record may be queued for upload.
            var orderSync = await _orderSyncService.GetByOrderIdAsync(order.Id);

            // A paid order that was already uploaded only gets a payment record.
            if (orderSync?.Status == SageSyncStatus.Uploaded && !string.IsNullOrWhiteSpace(orderSync.InvoiceId))
            {
                // A payment is queued only if none exists yet and none is already Pending or
                // Created, so a repeated paid event doesn't reset retry progress.
                if (settings.CreatePayments && string.IsNullOrWhiteSpace(orderSync.PaymentId)
                    && orderSync.PaymentStatus != SagePaymentStatus.Pending
                    && orderSync.PaymentStatus != SagePaymentStatus.Created)
                {
                    // Resetting Attempts and NextAttemptOnUtc makes the payment eligible on the
                    // next run, with a full retry budget.
                    orderSync.PaymentStatus = SagePaymentStatus.Pending;
                    orderSync.Attempts = 0;
                    orderSync.NextAttemptOnUtc = null;
                    orderSync.LastSource = UploadSource.Event;

                    await _orderSyncService.UpdateAsync(orderSync);
                }

                return;
            }

            // The upload part applies only when export is triggered by payment and the order falls
            // after the cutoff date.
            if (settings.ExportTrigger != ExportTrigger.OrderPaid || order.CreatedOnUtc < settings.ExportFromDateUtc)
                return;

            if (orderSync is null)
            {
                await _orderSyncService.GetOrCreateAsync(order, SageSyncStatus.Pending, UploadSource.Event);
            }
            else if (orderSync.Status == SageSyncStatus.Skipped)
            {
                // A record skipped earlier is revived as Pending with fresh attempts. Records in
                // any other status are left unchanged.
                orderSync.Status = SageSyncStatus.Pending;
                orderSync.Attempts = 0;
                orderSync.NextAttemptOnUtc = null;
                orderSync.LastSource = UploadSource.Event;

                await _orderSyncService.UpdateAsync(orderSync);
            }
        }
        catch (Exception exception)
        {
            await LogMessageAsync($"Could not queue order [{order.Id}] for upload: {exception.Message}");
        }
    }
    /// <summary>
    /// Counts one failed attempt, stores the error truncated to 4000 characters, and returns true
    /// when the refund should be abandoned. That happens when the failure isn't retryable or the
    /// attempt budget is used up; in that case no retry time is set.
    /// </summary>
    protected static bool RegisterFailedAttempt(SageRefundSync refund, SageAccountingSettings settings, string error, bool retryable)
    {
        // A MaxUploadAttempts of zero or less still allows one attempt.
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);

        refund.Attempts++;
        refund.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

        if (!retryable || refund.Attempts >= maxAttempts)
        {
            refund.NextAttemptOnUtc = null;

            return true;
        }

        var delays = SageAccountingDefaults.RetryDelays;
        // Picks a backoff by attempt number and reuses the last delay once the table runs out.
        // With three delays, attempt 1 uses delays[0], and attempts 3 and later use delays[2].
        var index = Math.Min(refund.Attempts, delays.Length) - 1;
        refund.NextAttemptOnUtc = DateTime.UtcNow.Add(delays[index]);

        return false;
    }
    /// <summary>
    /// For example, a 12.5 refund gives "Credit note for 12.50 on order 1001". With no order, the
    /// reference becomes "#" plus the order id.
    /// </summary>
    protected static string DescribeRefund(SageRefundSync refund, Order order)
    {
        var orderReference = order?.CustomOrderNumber ?? $"#{refund.OrderId}";
        if (refund.RefundType != SageRefundType.Void)
            return $"Credit note for {refund.Amount:0.00} on order {orderReference}";

        return $"Void of invoice on order {orderReference}";
    }

    /// <summary>
    /// Skipping is final: the status becomes Skipped, no retry time is set, and the attempts are
    /// not counted.
    /// </summary>
    protected virtual async Task SkipRefundAsync(SageRefundSync refund, Order order, SageAccountingSettings settings, string reason)
    {
        refund.Status = SageRefundStatus.Skipped;
        refund.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        refund.NextAttemptOnUtc = null;

        await _orderSyncService.UpdateRefundAsync(refund);

        await _logService.LogAsync(settings, refund.StoreId, SageLogType.CreditNote, SageLogLevel.Warning,
            $"{DescribeRefund(refund, order)}: {reason}", null, refund.OrderId);
    }

    /// <summary>
    /// Records a failed attempt. The status becomes Abandoned or Failed, the failure is logged, and
    /// an order note says whether another try is scheduled.
    /// </summary>
    protected virtual async Task FailRefundAsync(SageRefundSync refund, Order order, SageAccountingSettings settings,
        string error, string details, bool retryable)
    {
        // A blank error is replaced so that the log and the note always carry some text.
        if (string.IsNullOrWhiteSpace(error))
            error = "Unknown error.";

        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        var abandoned = RegisterFailedAttempt(refund, settings, error, retryable);

        refund.Status = abandoned ? SageRefundStatus.Abandoned : SageRefundStatus.Failed;

        await _orderSyncService.UpdateRefundAsync(refund);

        var description = DescribeRefund(refund, order);

        await _logService.LogAsync(settings, refund.StoreId, SageLogType.CreditNote,
            SageLogLevel.Error,
            $"{description} failed (attempt {refund.Attempts} of {maxAttempts}): {error}", details, refund.OrderId);

        var note = $"{description} failed (attempt {refund.Attempts} of {maxAttempts}): {error}";

        // The retry time in the note comes from the NextAttemptOnUtc that RegisterFailedAttempt
        // has just set.
        var noteSuffix = abandoned ? " Giving up." : $" Retrying after {refund.NextAttemptOnUtc:yyyy-MM-dd HH:mm:ss} UTC.";

        await AddOrderNoteAsync(refund.OrderId, note + noteSuffix);
    }

    /// <summary>
    /// Postponing changes neither the status nor the attempt count, so a connection outage doesn't
    /// use up the retry budget.
    /// </summary>
    protected virtual async Task PostponeRefundAsync(SageRefundSync refund, SageAccountingSettings settings, string error, DateTime? retryAtUtc)
    {
        refund.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        refund.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);

        await _orderSyncService.UpdateRefundAsync(refund);

        await _logService.LogAsync(settings, refund.StoreId, SageLogType.CreditNote, SageLogLevel.Error,
            $"Postponed the refund ({error}) until {refund.NextAttemptOnUtc:yyyy-MM-dd HH:mm:ss} UTC.", null, refund.OrderId);
    }

    /// <summary>
    /// For example, refund 12 on order 1001 with invoice SI-5 gives "NOP-RF-12-1001-SI-5".
    /// </summary>
    protected static string GetCreditNoteReference(SageRefundSync refund, Order order, SageOrderSync record)
    {
        var reference = $"NOP-RF-{refund.Id}-{order.CustomOrderNumber}-{record.InvoiceNumber}";
        if (reference.Length <= SageAccountingDefaults.MaxReferenceLength)
            return reference;

        // If the full reference is too long, the invoice number is dropped and the rest is
        // truncated to the maximum length.
        return CommonHelper.EnsureMaximumLength($"NOP-RF-{refund.Id}-{order.CustomOrderNumber}", SageAccountingDefaults.MaxReferenceLength);
    }

    #endregion

    #region Methods (refund management)

    /// <summary>
    /// Marks the refund Created and clears its retry state. An optional warning is stored in
    /// LastError and lowers the log level to Warning.
    /// </summary>
    protected virtual async Task CompleteRefundAsync(SageRefundSync refund, Order order, SageAccountingSettings settings,
        string message, string details, string warning = null)
    {
        refund.Status = SageRefundStatus.Created;
        refund.Attempts = 0;
        refund.LastError = string.IsNullOrEmpty(warning) ? null : CommonHelper.EnsureMaximumLength(warning, 4000);
        refund.NextAttemptOnUtc = null;
        refund.CompletedOnUtc = DateTime.UtcNow;

        await _orderSyncService.UpdateRefundAsync(refund);

        await _logService.LogAsync(settings, refund.StoreId, SageLogType.CreditNote,
            string.IsNullOrEmpty(warning) ? SageLogLevel.Success : SageLogLevel.Warning,
            message + (string.IsNullOrEmpty(warning) ? string.Empty : $" {warning}"), details, refund.OrderId);

        // The order note carries only the message, without the warning.
        await AddOrderNoteAsync(refund.OrderId, message);
    }

    /// <summary>
    /// Gives skipped credit-note refunds another chance. Voids and refunds that already have a
    /// credit note are left as they are.
    /// </summary>
    protected virtual async Task RequeueSkippedRefundsAsync(int orderId)
    {
        var refunds = await _orderSyncService.GetRefundsByOrderIdAsync(orderId);

        foreach (var refund in refunds)
        {
            if (refund.Status == SageRefundStatus.Skipped && string.IsNullOrWhiteSpace(refund.CreditNoteId)
                && refund.RefundType != SageRefundType.Void)
            {
                refund.Status = SageRefundStatus.Pending;
                refund.Attempts = 0;
                refund.NextAttemptOnUtc = null;

                await _orderSyncService.UpdateRefundAsync(refund);
            }
        }
    }

    /// <summary>
    /// The result is (true, false) when voided or already void, (null, false) when skipped, (null,
    /// true) when postponed for a connection problem, and (false, false) when failed.
    /// </summary>
    protected virtual async Task<(bool? success, bool retry)> VoidInvoiceAsync(
        SageRefundSync refund, SageOrderSync record, Order order, SageAccountingSettings settings,
        SageConnection connection, SageSalesInvoice invoice)
    {
        var status = invoice.StatusId;

        // The invoice was already voided from nopCommerce or directly in Sage.
        if (status == SageAccountingDefaults.StatusVoid)
        {
            // An invoice already void in Sage is treated as a success, without calling the void
            // endpoint.
            record.Status = SageSyncStatus.Voided;
            record.InvoiceStatus = status;

            await _orderSyncService.UpdateAsync(record);

            await CompleteRefundAsync(refund, order, settings,
                $"Invoice {record.InvoiceNumber} is voided in Sage.", null);

            return (true, false);
        }

        // Invoices with payments cannot be voided.
        var hasPaidAmount = invoice.TotalPaid.GetValueOrDefault() > 0
            || (invoice.PaymentsAllocations?.Any() ?? false);

        // Paid or part-paid invoices, and any invoice with paid amounts or payment allocations,
        // are skipped rather than voided.
        if (status == SageAccountingDefaults.StatusPaid || status == SageAccountingDefaults.StatusPartPaid || hasPaidAmount)
        {
            await SkipRefundAsync(refund, order, settings,
                $"Invoice {record.InvoiceNumber} cannot be voided in Sage while it has a completed payment. A credit note can be issued instead.");

            return (null, false);
        }

        var isDraft = status == SageAccountingDefaults.StatusDraft;

        // Drafts are voided without a reason, and the completion message reports them as deleted.
        var response = await _sageHttpClient.VoidSalesInvoiceAsync(connection, record.InvoiceId,
            isDraft ? null : "Voided after order refund");

        if (!response.IsSuccess)
        {
            if (response.IsConnectionProblem)
            {
                await PostponeRefundAsync(refund, settings, response.Error, response.RetryAtUtc);

                return (null, true);
            }

            // Failures other than connection problems are counted as attempts but still marked
            // retryable.
            await FailRefundAsync(refund, order, settings, response.Error, response.FormatDetails(), true);

            return (false, false);
        }

        record.Status = SageSyncStatus.Voided;
        record.InvoiceStatus = SageAccountingDefaults.StatusVoid;

        await _orderSyncService.UpdateAsync(record);

        // Records the business the void was made in before the refund is saved as completed.
        refund.BusinessId = connection.BusinessId;

        await CompleteRefundAsync(refund, order, settings,
            isDraft
                ? $"Draft invoice {record.InvoiceNumber} deleted in Sage under the order."
                : $"Invoice {record.InvoiceNumber} voided in Sage under the order.",
            response.FormatDetails());

        return (true, false);
    }
    #endregion
}
