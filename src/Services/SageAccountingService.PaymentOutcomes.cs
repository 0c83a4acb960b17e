/*
 * Turns the result of a receipt attempt into the sync record's payment state, and drives the
 * receipts that follow an invoice export. ApplyPaymentAfterExportAsync works out what is owed from
 * the exported invoice. It posts one receipt per pending promotion redemption, then one receipt
 * for the remainder, and hands each final outcome to ApplyPaymentOutcomeAsync. That method saves
 * the record, writes the log entry and order note, and copies the payment fields onto the upload
 * result the caller reads. A failure that asks to stop the run sets StopRun on that shared result
 * rather than throwing.
 */
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Applies payment outcomes to the sync records, and the payments that follow an export.
/// </summary>
public partial class SageAccountingService : ISageAccountingService
{
    /// <summary>
    /// Every branch saves the record, so a caller can change record fields just before handing over
    /// an outcome and rely on this call to persist them.
    /// </summary>
    protected virtual async Task ApplyPaymentOutcomeAsync(SageOrderSync record, Order order,
        SageAccountingSettings settings, PaymentOutcome outcome, SageUploadResult result)
    {
        var number = GetOrderNumber(order, record);

        // Created and Skipped are handled by name; any other status falls to the default branch
        // and is treated as a failure.
        switch (outcome.Status)
        {
            case SagePaymentStatus.Created:
                record.PaymentStatus = SagePaymentStatus.Created;
                record.PaymentId = outcome.PaymentId;
                record.PaymentCreatedOnUtc = DateTime.UtcNow;
                // A success clears the retry state, so a receipt that succeeds on its third try
                // leaves Attempts at 0 and no next attempt scheduled.
                record.Attempts = 0;
                record.LastError = null;
                record.NextAttemptOnUtc = null;
                await _orderSyncService.UpdateAsync(record);

                await _logService.LogAsync(settings, record.StoreId, SageLogType.Payment, SageLogLevel.Success,
                    $"Created Sage payment (receipt) {record.InvoiceNumber} for order {number}: {outcome.PaymentId}",
                    outcome.Details, record.OrderId);

                await AddOrderNoteAsync(record.OrderId,
                    $"Sage receipt {record.InvoiceNumber} created ({outcome.PaymentId}).");
                break;

            case SagePaymentStatus.Skipped:
                // Not retryable.
                record.PaymentStatus = SagePaymentStatus.Skipped;
                // The error is cut to 4000 characters; only the next attempt time is cleared, and
                // the attempt count stays as it was.
                record.LastError = CommonHelper.EnsureMaximumLength(outcome.Error, 4000);
                record.NextAttemptOnUtc = null;
                await _orderSyncService.UpdateAsync(record);

                await _logService.LogAsync(settings, record.StoreId, SageLogType.Payment, SageLogLevel.Warning,
                    $"Skipped Sage payment for order {number}: {outcome.Error}.", orderId: record.OrderId);
                break;

            default:
                if (outcome.StopRun)
                {
                    // Sage itself is in trouble: postpone the record so a later run retries, and stop the run.
                    record.PaymentStatus = SagePaymentStatus.Pending;
                    record.LastError = CommonHelper.EnsureMaximumLength(outcome.Error, 4000);
                    record.NextAttemptOnUtc = GetPostponeUntilUtc(outcome.RetryAtUtc);
                    await _orderSyncService.UpdateAsync(record);

                    // No attempt is counted and no log entry or order note is written on this
                    // path; the ??= keeps the first error when several records stop the same run.
                    result.StopRun = true;
                    result.ErrorMessage ??= outcome.Error;
                }
                else
                {
                    // Clamped only for the messages, so a setting of 0 reads as "attempt 1 of 1";
                    // the return of RegisterFailedAttempt alone chooses Abandoned over Failed.
                    var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
                    var abandoned = RegisterFailedAttempt(record, settings, outcome.Error, retryable: true);
                    record.PaymentStatus = abandoned ? SagePaymentStatus.Abandoned : SagePaymentStatus.Failed;
                    await _orderSyncService.UpdateAsync(record);

                    await _logService.LogAsync(settings, record.StoreId, SageLogType.Payment, SageLogLevel.Error,
                        $"Failed to create Sage payment {record.InvoiceNumber} for order {number} (attempt {record.Attempts} of {maxAttempts}): {outcome.Error}",
                        outcome.Details, record.OrderId);

                    // The note reads Attempts and NextAttemptOnUtc after RegisterFailedAttempt has
                    // run, so it shows whatever values that call left on the record.
                    var noteText = $"Sage receipt {record.InvoiceNumber} attempt {record.Attempts} of {maxAttempts} failed: {outcome.Error}." +
                        (abandoned ? " (no further automatic retries)." : $" Retry scheduled for {record.NextAttemptOnUtc:G} UTC.");
                    await AddOrderNoteAsync(record.OrderId, noteText);
                }

                break;
        }

        // The result mirrors the saved record, so a StopRun postponement reports Pending; the
        // error is cleared only for a created receipt, while the details are copied in every case.
        result.PaymentStatus = record.PaymentStatus;
        result.PaymentId = record.PaymentId;
        result.PaymentError = outcome.Status == SagePaymentStatus.Created ? null : outcome.Error;
        result.PaymentErrorDetails = outcome.Details;
    }

    protected virtual async Task ApplyPaymentAfterExportAsync(SageOrderSync record, Order order,
        SageAccountingSettings settings, SageConnection connection, SageSalesInvoice invoice, SageUploadResult result)
    {
        // The redemption mapping applies whether or not a payment follows below: a stored code is
        // a money event and must never be silently dropped.
        var redemptions = await GetPendingRedemptionsAsync(order, settings, record);

        // A resolved invoice with nothing owed needs no receipt; and with no payment asked for
        //    there is nothing else to do.
        var outstanding = invoice.OutstandingAmount ?? invoice.TotalAmount ?? 0;
        // A receipt for the order itself is owed only when payments are switched on and the order
        // counts as paid; redemptions are handled whatever this flag says.
        var receiptOwed = settings.CreatePayments && IsPaid(order);
        if (invoice.StatusId is SageAccountingDefaults.StatusPaid or SageAccountingDefaults.StatusVoid)
        {
            // && binds tighter than ||: the skip is recorded when a receipt was owed with money
            // outstanding, or when any redemption is pending; otherwise the method returns without
            // touching the record.
            if (receiptOwed && outstanding > 0 || redemptions.Any())
                await ApplyPaymentOutcomeAsync(record, order, settings, new PaymentOutcome
                {
                    Status = SagePaymentStatus.Skipped,
                    Error = $"Payment for invoice {record.InvoiceNumber} was not processed as the invoice is already locked."
                }, result);
            return;
        }

        // Promotion redemptions and the payment method's bank account may route to different
        //    bank accounts, so the two do not share a single receipt (which would carry the wrong bank account
        //    and split the payment records).
        if (redemptions.Any())
        {
            // The map starts from the ids stored on the record and gains each redemption's receipt
            // id or "skipped"; it is written back after every step so progress survives a failure
            // part way.
            var done = ParseRedemptionIds(record.RedemptionPaymentIds);
            foreach (var redemption in redemptions)
            {
                // Each receipt is capped by what is still outstanding: with 30 outstanding and
                // redemptions of 50 and 10, the first receipt is for 30 and the second is marked
                // skipped.
                var amount = Math.Min(redemption.Amount, outstanding);
                if (amount <= 0)
                {
                    done[redemption.Key] = "skipped";
                    continue;
                }

                var outcome = await CreateReceiptAsync(order, settings, connection, record, invoice,
                    redemption.BankAccountId, amount, redemption.Reference, _sageInvoiceBuilder.ToStoreDate(order.CreatedOnUtc));
                if (outcome.Status != SagePaymentStatus.Created)
                {
                    // The progress is stored here but saved by ApplyPaymentOutcomeAsync, which
                    // saves in every branch; returning means the order's own payment is not
                    // attempted in this run.
                    record.RedemptionPaymentIds = CommonHelper.EnsureMaximumLength(FormatRedemptionIds(done), SageAccountingDefaults.MaxRedemptionIdsLength);
                    outcome.Error = $"{redemption.Reference}: {outcome.Error}";
                    await ApplyPaymentOutcomeAsync(record, order, settings, outcome, result);
                    return;
                }

                // The id is read as set because the status is Created.
                done[redemption.Key] = outcome.PaymentId!;
                outstanding -= amount;
                record.RedemptionPaymentIds = CommonHelper.EnsureMaximumLength(FormatRedemptionIds(done), SageAccountingDefaults.MaxRedemptionIdsLength);
                await _orderSyncService.UpdateAsync(record);

                await _logService.LogAsync(settings, record.StoreId, SageLogType.Payment, SageLogLevel.Success,
                    $"Created Sage promotion receipt for {redemption.Reference} ({amount} {record.CurrencyCode}) on {record.InvoiceNumber} for order {GetOrderNumber(order, record)}: {outcome.PaymentId}",
                    outcome.Details, record.OrderId);
                await AddOrderNoteAsync(record.OrderId,
                    $"Sage promotion receipt for {redemption.Reference} created against {record.InvoiceNumber} ({outcome.PaymentId}).");
            }

            // Saved once more after the loop because redemptions marked skipped only changed the
            // in-memory map.
            record.RedemptionPaymentIds = CommonHelper.EnsureMaximumLength(FormatRedemptionIds(done), SageAccountingDefaults.MaxRedemptionIdsLength);
            await _orderSyncService.UpdateAsync(record);
        }

        // Nothing left to pay, or the admin asked for no payment writes: settle the status from
        //    what the record already holds.
        if (!receiptOwed || outstanding <= 0)
        {
            // The PaymentNotRequired sentinel counts as unpaid here, so a record carrying it ends
            // with status None.
            var paid = !string.IsNullOrWhiteSpace(record.PaymentId) && record.PaymentId != SageAccountingDefaults.PaymentNotRequired;
            // Example: a paid order whose 40 outstanding was covered by redemptions arrives with
            // outstanding 0 and no PaymentId, so it ends as None with the sentinel; with payments
            // switched off and money still owed, the id becomes null.
            record.PaymentStatus = paid ? SagePaymentStatus.Created : SagePaymentStatus.None;
            // Store the sentinel rather than clearing it: the order-level check above cannot see the
            // redemption receipts, so on a later export a blank would read as never attempted.
            record.PaymentId = paid ? record.PaymentId
                : IsPaid(order) && outstanding <= 0 ? SageAccountingDefaults.PaymentNotRequired : null;
            // Retry state is reset only for None, so a record already Created keeps its counters.
            if (record.PaymentStatus == SagePaymentStatus.None)
            {
                record.Attempts = 0;
                record.LastError = null;
                record.NextAttemptOnUtc = null;
            }

            await _orderSyncService.UpdateAsync(record);
            // Only status and id are copied; the payment error fields on the result keep whatever
            // they already held.
            result.PaymentStatus = record.PaymentStatus;
            result.PaymentId = record.PaymentId;
            return;
        }

        // The payment itself. With no paying account configured it is skipped.
        var bankAccountId = await GetPaymentBankAccountIdAsync(order, settings);
        if (string.IsNullOrWhiteSpace(bankAccountId))
        {
            // The skip goes through ApplyPaymentOutcomeAsync so it is saved and logged as a
            // warning without counting an attempt.
            await ApplyPaymentOutcomeAsync(record, order, settings, new PaymentOutcome
            {
                Status = SagePaymentStatus.Skipped,
                Error = $"No Sage paying account is configured for payment method '{await _sageInvoiceBuilder.GetPaymentMethodNameAsync(order)}'."
            }, result);
            return;
        }

        // The reference is the gateway transaction id when there is one.
        var reference = !string.IsNullOrWhiteSpace(order.CaptureTransactionId)
            ? order.CaptureTransactionId.Trim()
            : !string.IsNullOrWhiteSpace(order.AuthorizationTransactionId)
                ? order.AuthorizationTransactionId.Trim()
                : "WEB" + order.CustomOrderNumber;

        // Whatever is still outstanding after redemption receipts is posted in full, dated from
        // the order's paid date, or the current time when unset, converted to the store date.
        var paymentOutcome = await CreateReceiptAsync(order, settings, connection, record, invoice, bankAccountId, outstanding,
            reference, _sageInvoiceBuilder.ToStoreDate(order.PaidDateUtc ?? DateTime.UtcNow));
        await ApplyPaymentOutcomeAsync(record, order, settings, paymentOutcome, result);
    }
}
