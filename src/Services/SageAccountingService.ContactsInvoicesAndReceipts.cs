/*
 * Resolves the Sage contact for an order, finds a Sage sales invoice already raised for the order,
 * and records a customer receipt against an invoice. Each method returns an outcome object that
 * carries either the Sage id or an error with its details. On failure it also sets StopRun when
 * the failure was a connection problem, and passes on Sage's RetryAtUtc, so the caller can halt
 * the run or reschedule. Contact ids and their web links are kept in the static cache per Sage
 * business. Receipts are looked up before creation whenever the sync record shows an earlier
 * attempt or error.
 */
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

public partial class SageAccountingService : ISageAccountingService
{
    #region Methods

    /// <summary>
    /// Returns a contact id from the cache, from a Sage search, or from a newly created contact, in
    /// that order. Only the creation path sanitizes addresses and logs success.
    /// </summary>
    protected virtual async Task<ContactOutcome> ResolveContactAsync(Order order, SageAccountingSettings settings, SageConnection connection)
    {
        var prepared = await _sageInvoiceBuilder.PrepareContactAsync(order, settings);
        // A blank email forces single-contact mode even when email matching is configured, so an
        // order without an email always lands on the shared named contact.
        var single = settings.ContactMode == ContactMode.SingleContact || string.IsNullOrWhiteSpace(prepared.Email);

        var outcome = new ContactOutcome();

        if (single)
        {
            // The prepared request is replaced entirely, so in single mode the new contact carries
            // only a name and the customer type, with no address or tax number from the order.
            var name = string.IsNullOrWhiteSpace(settings.SingleContactName)
                ? "Guest" : settings.SingleContactName.Trim();
            prepared = new SageContactRequest
            {
                Name = CommonHelper.EnsureMaximumLength(name, SageAccountingDefaults.MaxContactNameLength),
                ContactTypeIds = new List<string> { "customer" }
            };
            // The key uses the truncated, lowercased name, so "Guest" and "GUEST" share one cache
            // entry.
            outcome.CacheKey = $"name:{prepared.Name.ToLowerInvariant()}";
        }
        else
        {
            outcome.CacheKey = $"email:{prepared.Email.ToLowerInvariant()}";
        }

        // The business id is part of the key, so switching to another Sage business never reuses
        // contact ids cached for the old one.
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(SageCacheKeys.ContactIdCacheKey, connection.BusinessId, outcome.CacheKey!);

        var cached = await _staticCacheManager.GetAsync<string>(cacheKey);
        if (!string.IsNullOrEmpty(cached))
        {
            // Cached values are "id|url". Splitting into at most two parts keeps any '|' inside
            // the url; "abc|" yields id "abc" and a null url.
            var parts = cached.Split('|', 2);
            outcome.ContactId = parts[0];
            outcome.ContactUrl = parts.Length > 1 && !string.IsNullOrEmpty(parts[1]) ? parts[1] : null;
            return outcome;
        }

        var search = single
            ? await _sageHttpClient.SearchContactsAsync(connection, prepared.Name!)
            : await _sageHttpClient.FindContactsByEmailAsync(connection, prepared.Email!);

        // StopRun is set only for connection problems; other search failures still return an error
        // but let the caller continue with other orders.
        if (!search.IsSuccess)
        {
            outcome.Error = search.Error;
            outcome.Details = search.FormatDetails();
            outcome.StopRun = search.IsConnectionProblem;
            outcome.RetryAtUtc = search.RetryAtUtc;
            return outcome;
        }

        var existing = (search.Data ?? new List<SageContact>())
            .Where(contact => !string.IsNullOrWhiteSpace(contact.Id) && contact.GdprObfuscated != true)
            .Where(contact => single
                ? string.Equals(contact.Name?.Trim(), prepared.Name!, StringComparison.InvariantCultureIgnoreCase)
                : string.Equals(contact.Email?.Trim(), prepared.Email!, StringComparison.InvariantCultureIgnoreCase) ||
                  string.Equals(contact.MainContactPerson?.Email?.Trim(), prepared.Email!, StringComparison.InvariantCultureIgnoreCase))
            .OrderBy(contact => contact.IsActive == false ? 1 : 0)
            .FirstOrDefault();

        if (existing != null)
        {
            outcome.ContactId = existing.Id!;
            outcome.ContactUrl = SageAccountingDefaults.GetWebLink(existing.Links);
            await _staticCacheManager.SetAsync(cacheKey, $"{outcome.ContactId}|{outcome.ContactUrl}");
            return outcome;
        }

        prepared.MainAddress = await SanitizeAddressAsync(settings, order.StoreId, prepared.MainAddress);
        prepared.DeliveryAddress = await SanitizeAddressAsync(settings, order.StoreId, prepared.DeliveryAddress);
        // A fresh idempotency id per creation request lets Sage recognise a resent identical
        // request.
        prepared.IdempotencyId = SageHttpClient.NewIdempotencyId();

        // The loop runs a second time only after the tax-number retry below. Any other failure on
        // either attempt returns from inside the loop.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            var response = await _sageHttpClient.CreateContactAsync(connection, prepared);
            var created = response.Data;

            if (response.IsSuccess && !string.IsNullOrWhiteSpace(created?.Id))
            {
                outcome.ContactId = created.Id;
                outcome.ContactUrl = SageAccountingDefaults.GetWebLink(created.Links);
                await _staticCacheManager.SetAsync(cacheKey, $"{outcome.ContactId}|{outcome.ContactUrl}");
                await _logService.LogAsync(settings, order.StoreId, SageLogType.Contact, SageLogLevel.Success,
                    $"Created contact '{created.Name ?? prepared.Name}' for order #{order.CustomOrderNumber}", response.FormatDetails(), order.Id);
                return outcome;
            }

            // The retry needs a validation error on the first attempt, a non-blank tax number and
            // an error text mentioning "tax". The body then changes, so it also gets a new
            // idempotency id.
            if (attempt == 1 && response.IsValidationError && !string.IsNullOrWhiteSpace(prepared.TaxNumber) &&
                (response.Error?.Contains("tax", StringComparison.InvariantCultureIgnoreCase) ?? false))
            {
                await _logService.LogAsync(settings, order.StoreId, SageLogType.Contact, SageLogLevel.Warning,
                    $"Sage rejected tax number '{prepared.TaxNumber}' for order #{order.CustomOrderNumber}, retrying without it", response.FormatDetails(), order.Id);
                prepared.TaxNumber = null;
                prepared.IdempotencyId = SageHttpClient.NewIdempotencyId();
                continue;
            }

            // A missing error text is replaced, so the caller always sees a non-null Error on this
            // path.
            outcome.Error = response.Error ?? "Could not create the contact.";
            outcome.Details = response.FormatDetails();
            outcome.StopRun = response.IsConnectionProblem;
            outcome.RetryAtUtc = response.RetryAtUtc;
            return outcome;
        }

        return outcome;
    }

    /// <summary>
    /// Returns an empty lookup, with no match and no error, when the draft reference is blank or
    /// doesn't contain the order number. The order number is CustomOrderNumber, or the order id
    /// when that is null.
    /// </summary>
    protected virtual async Task<InvoiceLookup> FindExistingInvoiceAsync(Order order, SageConnection connection, SageInvoiceDraft draft)
    {
        var result = new InvoiceLookup();

        // Only ever reconcile against an invoice reference that contains the order number.
        if (string.IsNullOrWhiteSpace(draft.Invoice.Reference) ||
            !draft.Invoice.Reference.Contains(order.CustomOrderNumber ?? order.Id.ToString(), StringComparison.InvariantCultureIgnoreCase))
            return result;

        // The search is narrowed by both reference and contact; BelongsToOrder then decides which
        // result, if any, is this order's invoice.
        var found = await _sageHttpClient.FindSalesInvoicesAsync(connection, draft.Invoice.Reference, draft.Invoice.ContactId);
        if (!found.IsSuccess)
        {
            result.Error = found.Error;
            result.Details = found.FormatDetails();
            result.StopRun = found.IsConnectionProblem;
            result.RetryAtUtc = found.RetryAtUtc;
            return result;
        }

        // Match stays null when Sage returns no invoice or none passes BelongsToOrder.
        result.Match = (found.Data ?? new List<SageSalesInvoice>())
            .FirstOrDefault(item => BelongsToOrder(item, draft));

        return result;
    }

    protected virtual async Task<PaymentOutcome> CreateReceiptAsync(Order order, SageAccountingSettings settings, SageConnection connection, SageOrderSync record, SageSalesInvoice invoice, string bankAccountId, decimal amount, string reference, DateTime date)
    {
        var outcome = new PaymentOutcome();
        // The invoice's own contact wins over the one stored on the sync record.
        var contactId = invoice.Contact?.Id ?? record.ContactId;
        // Sage rejects reference > 25 characters
        reference = CommonHelper.EnsureMaximumLength(reference, SageAccountingDefaults.MaxReferenceLength);

        // Duplicate-receipt prevention: never create a second receipt while a previous run may already have.
        if (record.Attempts > 0 || !string.IsNullOrWhiteSpace(record.LastError))
        {
            // Receipts are searched from one day before the receipt date, e.g. a receipt dated the
            // 10th searches from the 9th.
            var existing = await _sageHttpClient.FindContactPaymentsAsync(connection, contactId!, SageAccountingDefaults.CustomerReceipt, date.AddDays(-1));
            if (!existing.IsSuccess)
            {
                outcome.Details = existing.FormatDetails();
                outcome.StopRun = existing.IsConnectionProblem;
                outcome.RetryAtUtc = existing.RetryAtUtc;
                outcome.Error = "Could not look up existing Sage receipts: " + existing.Error;
                return outcome;
            }

            // A receipt is reused only if the trimmed reference matches the truncated reference
            // exactly (case-sensitive), the total equals the amount, and it is allocated to this
            // invoice id. It is reported as Created so the caller treats the step as done.
            var existingReceipt = existing.Data?.FirstOrDefault(payment =>
                string.Equals(payment.Reference?.Trim(), reference, StringComparison.InvariantCulture) &&
                payment.TotalAmount == amount &&
                payment.AllocatedArtefacts != null &&
                payment.AllocatedArtefacts.Any(artefact => string.Equals(artefact.Artefact?.Id, invoice.Id, StringComparison.InvariantCultureIgnoreCase)));
            if (existingReceipt != null && !string.IsNullOrWhiteSpace(existingReceipt.Id))
            {
                outcome.Status = SagePaymentStatus.Created;
                outcome.PaymentId = existingReceipt.Id;
                outcome.Details = existing.FormatDetails();
                return outcome;
            }
        }

        // A foreign-currency receipt has to state its exchange rate explicitly. Taken from the
        // invoice first, falling back to the rate stored with the sync record.
        var foreign = !string.IsNullOrWhiteSpace(invoice.Currency?.Id) &&
            !string.Equals(invoice.Currency.Id, settings.BusinessCurrency, StringComparison.InvariantCultureIgnoreCase);

        // Each call gets a new idempotency id, so duplicate prevention across runs rests on the
        // lookup above, not on this id.
        var request = new SageContactPaymentRequest
        {
            IdempotencyId = SageHttpClient.NewIdempotencyId(),
            TransactionTypeId = SageAccountingDefaults.CustomerReceipt,
            ContactId = contactId,
            BankAccountId = bankAccountId,
            PaymentMethodId = await GetPaymentMethodIdAsync(settings, order.StoreId),
            Date = SageHttpClient.FormatDate(date),
            TotalAmount = amount,
            Reference = reference,
            CurrencyId = foreign ? invoice.Currency!.Id : null,
            ExchangeRate = foreign
                ? (invoice.ExchangeRate ?? (record.ExchangeRate > 0 ? record.ExchangeRate : (decimal?)null))
                : null,
            AllocatedArtefacts = new List<SageAllocatedArtefactRequest>
            {
                new() { ArtefactId = invoice.Id, Amount = amount }
            }
        };
        var response = await _sageHttpClient.CreateContactPaymentAsync(connection, request);
        outcome.Details = response.FormatDetails();

        // Success also requires a non-blank id in the response; a success without an id falls
        // through to the error path.
        if (response.IsSuccess && !string.IsNullOrWhiteSpace(response.Data?.Id))
        {
            outcome.Status = SagePaymentStatus.Created;
            outcome.PaymentId = response.Data.Id;
            return outcome;
        }

        outcome.StopRun = response.IsConnectionProblem;
        outcome.RetryAtUtc = response.RetryAtUtc;
        outcome.Error = response.Error ?? "Could not create the receipt.";
        return outcome;
    }

    #endregion
}
