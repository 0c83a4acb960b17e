/*
 * Turns a nopCommerce refund into Sage documents in three stages. It obtains a credit note by
 * creating it, reusing one found by reference, or fetching the stored one, then allocates it to
 * the original invoice, then records a customer refund payment from the remaining credit. Each
 * stage stores its Sage id on the refund record (CreditNoteId, AllocationId, RefundPaymentId), so
 * a rerun skips stages already done. The tuple result is (true, false) when completed and (false,
 * false) when failed. It is (null, true) when postponed after a connection problem, and (null,
 * false) when skipped because the invoice is still finalizing. Warnings collected along the way
 * are passed to CompleteRefundAsync rather than failing the refund.
 */
using System.Text.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

public partial class SageAccountingService : ISageAccountingService
{
    /// <summary>
    /// Creates a Sage credit note for an order refund, allocates it to the original Sage invoice and records the refund payment.
    /// </summary>
    protected virtual async Task<(bool? Completed, bool Deferred)> SendCreditNoteAsync(SageRefundSync refund, SageOrderSync record, Order order,
        SageAccountingSettings settings, SageConnection connection, SageSalesInvoice invoice)
    {
        // Collects the FormatDetails output of every Sage call, joined with blank lines for the
        // log entry.
        var details = new List<string>();
        var contactId = invoice.Contact?.Id ?? record.ContactId;
        var currencyCode = invoice.Currency?.Id ?? record.CurrencyCode;
        var rate = await GetInvoiceRateAsync(order, currencyCode);
        // The refund is converted into the invoice currency and rounded to two places, e.g. 10.00
        // at rate 1.25 gives 12.50.
        var refundedAmount = SageInvoiceBuilder.Round2(refund.Amount * rate);
        decimal creditNoteTotal;
        decimal remainingCredit;
        // A credit note is created or reused only while no credit note id is stored; otherwise the
        // stored one is fetched below.
        if (string.IsNullOrWhiteSpace(refund.CreditNoteId))
        {
            // Sage is still finalizing the invoice; the refund is skipped, not failed, so a later
            // run can retry it.
            if (invoice.StatusId is "SCHEDULED" or "ROUTING_PENDING")
            {
                await SkipRefundAsync(refund, order, settings,
                    $"Sage invoice {record.InvoiceNumber} is still finalizing ({invoice.Status?.DisplayedAs ?? invoice.StatusId}). This refund will be retried after Sage reaches a final invoice status.");
                return (null, false);
            }

            var foreign = !string.IsNullOrWhiteSpace(currencyCode) &&
                          !string.Equals(currencyCode, settings.BusinessCurrency, StringComparison.InvariantCultureIgnoreCase);
            // The inverse rate is 1 divided by the invoice rate, or else the record rate, rounded
            // to six places; e.g. 1.25 gives 0.8. It is null when that rate is not positive.
            var creditNote = new SageSalesCreditNoteRequest
            {
                IdempotencyId = SageHttpClient.NewIdempotencyId(),
                ContactId = contactId,
                Date = SageHttpClient.FormatDate(_sageInvoiceBuilder.ToStoreDate(DateTime.UtcNow)),
                OriginalInvoiceDate = invoice.Date,
                Reference = GetCreditNoteReference(refund, order, record),
                Notes = CommonHelper.EnsureMaximumLength($"Refund for nopCommerce order {order.CustomOrderNumber} ({record.InvoiceNumber})", SageAccountingDefaults.MaxNotesLength),
                CurrencyId = foreign ? currencyCode : null,
                ExchangeRate = foreign ? invoice.ExchangeRate ?? (record.ExchangeRate > 0 ? record.ExchangeRate : null) : null,
                InverseExchangeRate = foreign && (invoice.ExchangeRate ?? record.ExchangeRate) > 0
                    ? Math.Round(1m / (invoice.ExchangeRate ?? record.ExchangeRate), 6)
                    : null
            };

            // Canadian businesses need the tax address region, resolved here from the order's tax
            // address.
            if (SageInvoiceBuilder.IsCanada(settings))
            {
                var regionDraft = await _sageInvoiceBuilder.PrepareTaxAddressDraftAsync(order);
                await ResolveTaxRegionAsync(regionDraft, settings, order.StoreId);
                creditNote.TaxAddressRegionId = regionDraft.Invoice.TaxAddressRegionId;
            }

            // A full refund copies every invoice line. A missing quantity becomes 1, a zero
            // discount is omitted, and UnitPriceIncludesTax is sent only when true.
            if (refund.RefundType == SageRefundType.Full && invoice.InvoiceLines?.Any() == true)
                creditNote.CreditNoteLines = invoice.InvoiceLines.Select(line => new SageLineRequest
                {
                    Description = line.Description,
                    ProductId = line.Product?.Id,
                    LedgerAccountId = line.LedgerAccount?.Id,
                    Quantity = line.Quantity ?? 1,
                    UnitPrice = line.UnitPrice ?? 0,
                    UnitPriceIncludesTax = line.UnitPriceIncludesTax == true ? true : null,
                    DiscountAmount = line.DiscountAmount == 0 ? null : line.DiscountAmount,
                    TaxRateId = line.TaxRate?.Id,
                    TaxAmount = line.TaxAmount ?? 0
                }).ToList();
            else
            {
                // Partial refunds, and full refunds on an invoice without lines, become one line
                // for the converted amount, using a tax rate derived from the invoice.
                var (taxRateId, grossRate) = await GetPartialRefundTaxRateAsync(invoice, settings, order.StoreId);
                creditNote.CreditNoteLines = new List<SageLineRequest> { _sageInvoiceBuilder.PreparePartialRefundLine(order, settings, refund.Amount * rate, taxRateId, grossRate) };
            }

            SageSalesCreditNote created = null;
            // After an earlier attempt or error, Sage may already hold the credit note, so it is
            // searched by reference and contact before creating another.
            if (refund.Attempts > 0 || !string.IsNullOrWhiteSpace(refund.LastError))
            {
                var existing = await _sageHttpClient.FindSalesCreditNotesAsync(connection, creditNote.Reference, contactId);
                if (!existing.IsSuccess)
                {
                    if (existing.IsConnectionProblem)
                    {
                        await PostponeRefundAsync(refund, settings, existing.Error, existing.RetryAtUtc);
                        return (null, true);
                    }

                    await FailRefundAsync(refund, order, settings, "Could not look up existing Sage credit notes: " + existing.Error, existing.FormatDetails(), true);
                    return (false, false);
                }

                // Voided credit notes are ignored, and the trimmed reference must match exactly
                // (case-sensitive).
                created = existing.Data?.FirstOrDefault(item => item.StatusId != SageAccountingDefaults.StatusVoid && string.Equals(item.Reference?.Trim(), creditNote.Reference, StringComparison.InvariantCulture));
                if (created != null)
                    details.Add($"Reused existing Sage credit note {created.Number} before retrying the payment steps.");
            }

            if (created == null)
            {
                var createdResponse = await _sageHttpClient.CreateSalesCreditNoteAsync(connection, creditNote);
                details.Add(createdResponse.FormatDetails());
                if (!createdResponse.IsSuccess || string.IsNullOrWhiteSpace(createdResponse.Data?.Id))
                {
                    if (createdResponse.IsConnectionProblem)
                    {
                        await PostponeRefundAsync(refund, settings, createdResponse.Error, createdResponse.RetryAtUtc);
                        return (null, true);
                    }

                    await FailRefundAsync(refund, order, settings, createdResponse.Error ?? "Unknown Sage error", string.Join(Environment.NewLine + Environment.NewLine, details), true);
                    return (false, false);
                }

                created = createdResponse.Data;
            }

            // The ids are saved at once, so a failure in the later stages can't lead to a second
            // credit note on the next run.
            refund.CreditNoteId = CommonHelper.EnsureMaximumLength(created.Id, SageAccountingDefaults.MaxIdLength);
            refund.CreditNoteNumber = CommonHelper.EnsureMaximumLength(created.Number, SageAccountingDefaults.MaxInvoiceNumberLength);
            refund.CreditNoteUrl = SageAccountingDefaults.GetWebLink(created.Links);
            refund.BusinessId = connection.BusinessId;
            await _orderSyncService.UpdateRefundAsync(refund);
            creditNoteTotal = created.TotalAmount ?? 0;
            // When Sage omits the outstanding amount on a new credit note, the full total is
            // treated as still available.
            remainingCredit = created.OutstandingAmount ?? creditNoteTotal;
        }
        else
        {
            var existingCredit = await _sageHttpClient.GetSalesCreditNoteAsync(connection, refund.CreditNoteId);
            var existing = existingCredit.Data;
            if (!existingCredit.IsSuccess || string.IsNullOrWhiteSpace(existing?.Id))
            {
                if (existingCredit.IsConnectionProblem)
                {
                    await PostponeRefundAsync(refund, settings, existingCredit.Error, existingCredit.RetryAtUtc);
                    return (null, true);
                }

                await FailRefundAsync(refund, order, settings, $"Could not fetch Sage credit note {refund.CreditNoteNumber}: {existingCredit.Error}", existingCredit.FormatDetails(), true);
                return (false, false);
            }

            creditNoteTotal = existing.TotalAmount ?? 0;
            // Here a missing outstanding amount counts as 0, so no credit is left to allocate or
            // pay out.
            remainingCredit = existing.OutstandingAmount ?? 0;
            // A stored link is kept; Sage's link is used only when none is stored yet.
            refund.CreditNoteUrl ??= SageAccountingDefaults.GetWebLink(existing.Links);
        }

        // One store-local date is used for both the allocation and the refund payment.
        var date = SageHttpClient.FormatDate(_sageInvoiceBuilder.ToStoreDate(DateTime.UtcNow));
        var warnings = new List<string>();

        // Allocation runs only once, for the smaller of the invoice's outstanding amount and the
        // remaining credit, both floored at zero. E.g. outstanding 30 and credit 50 gives 30; a
        // fully paid invoice gives 0 and skips this stage.
        var allocation = string.IsNullOrWhiteSpace(refund.AllocationId)
            ? Math.Min(Math.Max(invoice.OutstandingAmount ?? 0, 0), Math.Max(remainingCredit, 0))
            : 0;
        if (allocation > 0)
        {
            // The allocation offsets the invoice by +allocation against the credit note by
            // -allocation.
            var allocated = await _sageHttpClient.CreateContactAllocationAsync(connection, new SageContactAllocationRequest
            {
                IdempotencyId = SageHttpClient.NewIdempotencyId(),
                TransactionTypeId = SageAccountingDefaults.CustomerAllocation,
                ContactId = contactId,
                Date = date,
                AllocatedArtefacts = new List<SageAllocatedArtefactRequest>
                {
                    new() { ArtefactId = record.InvoiceId, Amount = allocation },
                    new() { ArtefactId = refund.CreditNoteId, Amount = -allocation }
                }
            });
            details.Add(allocated.FormatDetails());
            if (allocated.IsSuccess)
            {
                // When Sage returns no allocation id, "LEGACY-ALLOCATED" is stored so the stage
                // still counts as done on later runs.
                refund.AllocationId = CommonHelper.EnsureMaximumLength(allocated.Data?.Id ?? "LEGACY-ALLOCATED", SageAccountingDefaults.MaxIdLength);
                await _orderSyncService.UpdateRefundAsync(refund);
                remainingCredit -= allocation;
            }
            else if (allocated.IsFeatureUnavailable)
            {
                // Setting remainingCredit to 0 also prevents any refund payment, since the credit
                // note must be allocated by hand first.
                warnings.Add($"Credit note {refund.CreditNoteNumber} was created, but Sage did not allow automatic allocation to invoice {record.InvoiceNumber} (HTTP {allocated.StatusCode}). Please allocate it manually in Sage before a refund payment is recorded.");
                allocation = 0;
                remainingCredit = 0;
            }
            else
            {
                if (allocated.IsConnectionProblem)
                {
                    await PostponeRefundAsync(refund, settings, allocated.Error, allocated.RetryAtUtc);
                    return (null, true);
                }

                await FailRefundAsync(refund, order, settings, $"Credit note {refund.CreditNoteNumber} was created, but allocating it to invoice {record.InvoiceNumber} failed: {allocated.Error}", string.Join(Environment.NewLine + Environment.NewLine, details), true);
                return (false, false);
            }
        }

        // Payout is the refunded amount minus the credit already used (total minus remaining),
        // capped at the remaining credit and floored at 0. E.g. refunded 50, total 50, 30
        // allocated leaves 20 remaining, and the payout is 50 - 30 = 20.
        var payout = Math.Min(remainingCredit, Math.Max(0m, refundedAmount - (creditNoteTotal - remainingCredit)));
        // A leftover of up to 0.005 is treated as a rounding difference and paid out in full; a
        // larger one is left for manual processing with a warning.
        if (remainingCredit - payout <= 0.005m)
            payout = remainingCredit;
        else
            warnings.Add($"The single Sage credit-note refund payment leaves {remainingCredit - payout} {currencyCode} of Sage's {refundedAmount} {currencyCode} refund for manual processing. This can happen when Sage pays out on a different exchange-rate basis than nopCommerce.");

        // The payment is created only once and only for a positive amount.
        if (payout > 0 && string.IsNullOrWhiteSpace(refund.RefundPaymentId))
        {
            // Without CreatePayments or a bank account mapping, no payment is made; the refund
            // still completes, but with a warning.
            var bankAccountId = !settings.CreatePayments ? null : await GetPaymentBankAccountIdAsync(order, settings);
            if (string.IsNullOrWhiteSpace(bankAccountId))
                warnings.Add($"{payout} {currencyCode} has been offset against the Sage invoice, but no automatic Sage payment or refund could be created because {(settings.CreatePayments ? "no target bank account mapping was found for the Sage invoice currency" : "customer payment creation was disabled")}");
            else
            {
                var foreign = !string.IsNullOrWhiteSpace(currencyCode) &&
                              !string.Equals(currencyCode, settings.BusinessCurrency, StringComparison.InvariantCultureIgnoreCase);
                // The customer refund payment is allocated to the credit note, not to the invoice.
                var paid = await _sageHttpClient.CreateContactPaymentAsync(connection, new SageContactPaymentRequest
                {
                    IdempotencyId = SageHttpClient.NewIdempotencyId(),
                    TransactionTypeId = SageAccountingDefaults.CustomerRefund,
                    ContactId = contactId,
                    BankAccountId = bankAccountId,
                    PaymentMethodId = await GetPaymentMethodIdAsync(settings, order.StoreId),
                    Date = date,
                    TotalAmount = payout,
                    Reference = CommonHelper.EnsureMaximumLength($"Refund {order.CustomOrderNumber}", SageAccountingDefaults.MaxReferenceLength),
                    CurrencyId = foreign ? currencyCode : null,
                    ExchangeRate = foreign ? invoice.ExchangeRate ?? (record.ExchangeRate > 0 ? record.ExchangeRate : null) : null,
                    AllocatedArtefacts = new List<SageAllocatedArtefactRequest> { new() { ArtefactId = refund.CreditNoteId, Amount = payout } }
                });
                details.Add(paid.FormatDetails());
                if (!paid.IsSuccess || string.IsNullOrWhiteSpace(paid.Data?.Id))
                {
                    if (paid.IsConnectionProblem)
                    {
                        await PostponeRefundAsync(refund, settings, paid.Error, paid.RetryAtUtc);
                        return (null, true);
                    }

                    await FailRefundAsync(refund, order, settings, $"Credit note {refund.CreditNoteNumber} was created, but the Sage customer refund payment failed: {paid.Error ?? "Unknown Sage error"}", string.Join(Environment.NewLine + Environment.NewLine, details), true);
                    return (false, false);
                }

                refund.RefundPaymentId = CommonHelper.EnsureMaximumLength(paid.Data.Id, SageAccountingDefaults.MaxIdLength);
            }
        }

        // Optional parts of the message appear only when there is a credit note total, an
        // allocation or a payment id.
        await CompleteRefundAsync(refund, order, settings,
            $"Refunded {refund.Amount:N2} with Sage credit note {refund.CreditNoteNumber}" +
            $"{(creditNoteTotal > 0 ? $" ({creditNoteTotal} {currencyCode} on Sage)" : string.Empty)}" +
            $"{(allocation > 0 ? $". Allocated {allocation} to invoice {record.InvoiceNumber}" : string.Empty)}" +
            $"{(!string.IsNullOrWhiteSpace(refund.RefundPaymentId) ? $". Created Sage customer payment ({refund.RefundPaymentId})" : string.Empty)}" +
            ".",
            string.Join(Environment.NewLine + Environment.NewLine, details),
            warnings.Any() ? string.Join(" ", warnings) : null);
        return (true, false);
    }
}
