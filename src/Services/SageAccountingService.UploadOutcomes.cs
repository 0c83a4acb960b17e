using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Logger;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Service for Sage Accounting plugin
/// </summary>
public partial class SageAccountingService : ISageAccountingService
{
    #region Methods

    /// <summary>
    /// Mark the queued row as uploaded and apply any configured follow-up payment
    /// </summary>
    protected virtual async Task<SageUploadResult> LinkUploadedAsync(
        SageOrderSync record,
        Order order,
        SageAccountingSettings settings,
        SageConnection connection,
        SageSalesInvoice invoice,
        SageInvoiceDraft draft,
        ContactOutcome contact,
        SageResponse<SageSalesInvoice> response)
    {
        record.Status = SageSyncStatus.Uploaded;
        record.InvoiceId = CommonHelper.EnsureMaximumLength(invoice.Id, SageAccountingDefaults.MaxIdLength);
        record.InvoiceNumber = CommonHelper.EnsureMaximumLength(invoice.Number, SageAccountingDefaults.MaxInvoiceNumberLength);
        record.InvoiceStatus = invoice.StatusId;
        record.InvoiceTotal = invoice.TotalAmount ?? draft.ExpectedTotal;
        record.CurrencyCode = invoice.Currency?.Id ?? draft.Currency.Code;
        record.ExchangeRate = draft.Currency.IsForeign
            ? invoice.ExchangeRate ?? draft.Currency.ExchangeRate ?? 1M
            : 1M;
        record.InvoiceUrl = SageAccountingDefaults.GetWebLink(invoice.Links);
        record.ContactId = CommonHelper.EnsureMaximumLength(invoice.Contact?.Id ?? draft.Invoice.ContactId, SageAccountingDefaults.MaxIdLength);
        record.ContactUrl = SageAccountingDefaults.GetWebLink(invoice.Contact?.Links) ?? contact?.ContactUrl;
        record.BusinessId = connection.BusinessId;
        record.UploadedOnUtc = DateTime.UtcNow;
        record.Attempts = 0;
        record.LastError = null;
        record.NextAttemptOnUtc = null;

        await _orderSyncService.UpdateAsync(record);

        var warnings = draft.Warnings.ToList();

        if (invoice.TotalAmount.HasValue && invoice.TotalAmount.Value != draft.ExpectedTotal)
            warnings.Add($"{(global::b.a("", 60505))}{invoice.TotalAmount.Value}{(global::b.a("", 63067))}{record.CurrencyCode}{(global::b.a("", 61370))}{draft.ExpectedTotal}{(global::b.a("", 63067))}{record.CurrencyCode}{(global::b.a("", 60770))}" + global::b.a("", 61980));
        if (draft.Currency.IsForeign && invoice.BaseCurrencyTotalAmount.HasValue &&
            string.Equals(await _sageInvoiceBuilder.GetPrimaryCurrencyCodeAsync(), settings.BusinessCurrency, StringComparison.InvariantCultureIgnoreCase))
        {
            if (Math.Abs(invoice.BaseCurrencyTotalAmount.Value - draft.ExpectedPrimaryTotal) > SageAccountingDefaults.BaseTotalTolerance)
                warnings.Add($"{(global::b.a("", 59758))}{invoice.BaseCurrencyTotalAmount.Value}{(global::b.a("", 63067))}{settings.BusinessCurrency}{(global::b.a("", 62073))}{(global::b.a("", 63607))}{draft.ExpectedPrimaryTotal}{(global::b.a("", 63067))}{settings.BusinessCurrency}{(global::b.a("", 58784))}");
        }

        var result = new SageUploadResult
        {
            Outcome = SageUploadResult.UploadOutcome.Uploaded,
            InvoiceId = record.InvoiceId,
            InvoiceNumber = record.InvoiceNumber,
            InvoiceStatus = record.InvoiceStatus,
            InvoiceTotal = record.InvoiceTotal,
            AmountDue = invoice.OutstandingAmount ?? record.InvoiceTotal,
            CurrencyCode = record.CurrencyCode,
            ContactId = record.ContactId,
            RequestJson = response.RequestBody,
            ResponseJson = response.Body,
            Warnings = warnings.Any() ? string.Join(Environment.NewLine, warnings) : null
        };

        await _logService.LogAsync(settings, order.StoreId, SageLogType.OrderUpload,
            warnings.Any() ? SageLogLevel.Warning : SageLogLevel.Success,
            $"{(global::b.a("", 58813))}{order.CustomOrderNumber}{(global::b.a("", 60374))}{record.InvoiceNumber}{(global::b.a("", 63300))}{record.InvoiceStatus}{(global::b.a("", 62403))}{record.InvoiceTotal}{(global::b.a("", 63067))}{record.CurrencyCode}{(global::b.a("", 62369))}" +
            (settings.IsDemoBusiness ? global::b.a("", 61017) : string.Empty) +
            (warnings.Any() ? global::b.a("", 58015) + string.Join(global::b.a("", 63067), warnings) : string.Empty),
            response.FormatDetails(),
            orderId: order.Id);

        await AddOrderNoteAsync(order.Id,
            $"{(global::b.a("", 59637))}{record.InvoiceNumber}{(global::b.a("", 63300))}{record.InvoiceStatus}{(global::b.a("", 57558))}{record.InvoiceId}{(global::b.a("", 59413))}");

        await ApplyPaymentAfterExportAsync(record, order, settings, connection, invoice, result);

        await RequeueSkippedRefundsAsync(order.Id);

        return result;
    }

    /// <summary>
    /// Link the queued row to an invoice that already exists in Sage
    /// </summary>
    protected virtual async Task<SageUploadResult> LinkExistingAsync(
        SageOrderSync record,
        Order order,
        SageAccountingSettings settings,
        SageConnection connection,
        SageSalesInvoice invoice,
        SageInvoiceDraft draft,
        ContactOutcome contact,
        string comment)
    {
        var response = await _sageHttpClient.GetSalesInvoiceAsync(connection, invoice.Id);
        if (response.IsSuccess && !string.IsNullOrWhiteSpace(response.Data?.Id))
            invoice = response.Data;

        record.Status = SageSyncStatus.Uploaded;
        record.InvoiceId = CommonHelper.EnsureMaximumLength(invoice.Id, SageAccountingDefaults.MaxIdLength);
        record.InvoiceNumber = CommonHelper.EnsureMaximumLength(invoice.Number, SageAccountingDefaults.MaxInvoiceNumberLength);
        record.InvoiceStatus = invoice.StatusId;
        record.InvoiceTotal = invoice.TotalAmount ?? default;
        record.CurrencyCode = invoice.Currency?.Id ?? draft.Currency.Code;
        record.ExchangeRate = draft.Currency.IsForeign
            ? invoice.ExchangeRate ?? draft.Currency.ExchangeRate ?? 1M
            : 1M;
        record.InvoiceUrl = SageAccountingDefaults.GetWebLink(invoice.Links);
        record.ContactId = CommonHelper.EnsureMaximumLength(invoice.Contact?.Id ?? draft.Invoice.ContactId, SageAccountingDefaults.MaxIdLength);
        record.ContactUrl = SageAccountingDefaults.GetWebLink(invoice.Contact?.Links) ?? contact?.ContactUrl;
        record.BusinessId = connection.BusinessId;
        record.UploadedOnUtc = record.UploadedOnUtc ?? DateTime.UtcNow;
        record.Attempts = 0;
        record.LastError = null;
        record.NextAttemptOnUtc = null;

        await _orderSyncService.UpdateAsync(record);

        await _logService.LogAsync(settings, record.StoreId, SageLogType.OrderUpload, SageLogLevel.Warning,
            $"{(global::b.a("", 58186))}{order.CustomOrderNumber}{(global::b.a("", 58032))}{record.InvoiceNumber}{(global::b.a("", 60789))}{record.InvoiceStatus}{(global::b.a("", 60292))}{comment}{(global::b.a("", 63595))}",
            orderId: record.OrderId);

        await AddOrderNoteAsync(order.Id,
            $"{(global::b.a("", 57924))}{record.InvoiceNumber}{(global::b.a("", 58836))}{record.InvoiceId}{(global::b.a("", 62555))}");

        var result = GetExistingResult(record);
        await ApplyPaymentAfterExportAsync(record, order, settings, connection, invoice, result);

        await RequeueSkippedRefundsAsync(order.Id);

        return result;
    }

    /// <summary>
    /// Set the row to skipped and return the outcome the hosting task reports for it
    /// </summary>
    protected virtual async Task<SageUploadResult> SkipRecordAsync(SageOrderSync record, Order order,
        SageAccountingSettings settings, string reason)
    {
        record.Status = SageSyncStatus.Skipped;
        record.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        record.NextAttemptOnUtc = null;

        await _orderSyncService.UpdateAsync(record);

        await _logService.LogAsync(settings, record.StoreId, SageLogType.OrderUpload, SageLogLevel.Warning,
            global::b.a("", 61555) + GetOrderNumber(order, record) + global::b.a("", 61279) + reason, orderId: record.OrderId);

        return new SageUploadResult { Outcome = SageUploadResult.UploadOutcome.Skipped, ErrorMessage = reason, Retryable = false };
    }

    /// <summary>
    /// Requeue the row to be retried later. The retry is postponed to the given UTC time and the whole run stops
    /// </summary>
    protected virtual async Task<SageUploadResult> PostponeAsync(SageOrderSync record, Order order,
        SageAccountingSettings settings, string error, DateTime? retryAtUtc)
    {
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        record.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);

        await _orderSyncService.UpdateAsync(record);

        await _logService.LogAsync(settings, record.StoreId, SageLogType.Connection, SageLogLevel.Error,
            $"{(global::b.a("", 57620))}{error}{(global::b.a("", 62631))}{GetOrderNumber(order, record)}{(global::b.a("", 60901))}{record.NextAttemptOnUtc?.ToString(global::b.a("", 60160))}{(global::b.a("", 59261))}", orderId: record.OrderId);

        return new SageUploadResult { Outcome = SageUploadResult.UploadOutcome.Failed, ErrorMessage = error, StopRun = true };
    }

    /// <summary>
    /// Register a failed attempt; the row is retried later or given up. Returns the result the hosting task reports for it
    /// </summary>
    protected virtual async Task<SageUploadResult> FailUploadAsync(SageOrderSync record, Order order,
        SageAccountingSettings settings, string error, string details = null, SageLogType logType = SageLogType.OrderUpload,
        bool retryable = true, string sku = null)
    {
        if (string.IsNullOrWhiteSpace(error))
            error = global::b.a("", 60819);

        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        var abandoned = RegisterFailedAttempt(record, settings, error, retryable);

        record.Status = abandoned ? SageSyncStatus.Abandoned : SageSyncStatus.Failed;
        await _orderSyncService.UpdateAsync(record);

        await _logService.LogAsync(settings, record.StoreId, logType, SageLogLevel.Error,
            $"{(global::b.a("", 60519))}{GetOrderNumber(order, record)}{(global::b.a("", 60251))}{record.Attempts}{(global::b.a("", 58498))}{maxAttempts}{(global::b.a("", 63576))}{error}", details, record.OrderId, sku);

        await AddOrderNoteAsync(record.OrderId,
            $"{(global::b.a("", 58990))}{record.Attempts}{(global::b.a("", 58498))}{maxAttempts}{(global::b.a("", 63576))}{error}" +
            (abandoned ? global::b.a("", 59767) : $"{(global::b.a("", 57751))}{record.NextAttemptOnUtc?.ToString(global::b.a("", 62297))}{(global::b.a("", 62681))}"));

        return new SageUploadResult
        {
            Outcome = SageUploadResult.UploadOutcome.Failed,
            ErrorMessage = error,
            ErrorDetails = details,
            FailedStep = logType,
            Retryable = retryable,
            Sku = sku
        };
    }

    #endregion
}
