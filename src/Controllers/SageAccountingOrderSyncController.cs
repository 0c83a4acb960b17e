/*
 * Serves the admin grid that lists Sage sync records for orders, and the AJAX actions that push
 * single orders, payments and refunds to Sage or queue many orders at once. The list page loads
 * empty filters, and the grid then posts to SyncList, which pages the sync records and fetches
 * their orders, refunds and store names in batches before turning each record into a row. The
 * action methods hand the work to the accounting service and report the outcome twice: as an admin
 * notification, and as a small JSON object that the page script reads. Vendor accounts are refused
 * by the order-changing actions, except RetrySelected, which has no such check.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SageAccounting;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Models;
using MelveVo.Plugin.Misc.SageAccounting.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.SageAccounting.Controllers;

/// <summary>
/// The dependencies come in through the primary constructor and are used directly as captured
/// parameters, not copied into fields.
/// </summary>
public class SageAccountingOrderSyncController(IDateTimeHelper dateTimeHelper, ILocalizationService localizationService,
    INotificationService notificationService, IOrderService orderService, ISettingService settingService,
    IStoreService storeService, IWorkContext workContext, ISageAccountingService sageAccountingService,
    ISageOrderSyncService orderSyncService)
    : BaseAdminController
{
    #region Utilities

    /// <summary>
    /// Any user with a current vendor counts as a third party, so the check is true whenever a
    /// vendor is set, whatever the permission grants.
    /// </summary>
    private async Task<bool> ThirdPartyAccessDeniedAsync()
        => await workContext.GetCurrentVendorAsync() != null;

    /// <summary>
    /// Queues the access-denied notification before returning, so the page shows it when
    /// notifications next render; the JSON carries only Result = false.
    /// </summary>
    private async Task<IActionResult> AccessDeniedJsonAsync()
    {
        notificationService.ErrorNotification(
            await localizationService.GetResourceAsync("Admin.AccessDenied.Description"));
        return Json(new { Result = false });
    }

    private static string PluginResourcePath(string file)
        => SageAccountingDefaults.PluginViewsPath + file;

    /// <summary>
    /// Fills the filter dropdowns on the search model; each list gets an "All" entry whose value
    /// SyncList reads as no filter.
    /// </summary>
    private async Task PrepareOrderSyncSearchModelAsync(SageOrderSyncSearchModel searchModel)
    {
        searchModel.SetGridPageSize();

        var allText = await localizationService.GetResourceAsync("Admin.Common.All");
        // Store "All" is 0, which SyncList turns into null because it filters only on StoreId > 0.
        searchModel.AvailableStores.Add(new SelectListItem(allText, 0.ToString()));
        foreach (var store in await storeService.GetAllStoresAsync())
            searchModel.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

        // The Pending value only picks the enum type; every SageSyncStatus member becomes an item,
        // then is copied into a plain SelectListItem.
        searchModel.AvailableStatuses = (await SageSyncStatus.Pending.ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        searchModel.AvailableStatuses.Insert(0, new SelectListItem(allText, 0.ToString()));

        searchModel.AvailablePaymentStatuses = (await SagePaymentStatus.None.ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        // Payment status "All" uses -1, and SyncList filters on PaymentStatusId >= 0, so a payment
        // status whose value is 0 stays usable as a filter.
        searchModel.AvailablePaymentStatuses.Insert(0, new SelectListItem(allText, (-1).ToString()));
        searchModel.PaymentStatusId = -1;
    }

    /// <summary>
    /// Turns a comma list into positive, distinct ids; for example "3, x,,3,-2,7" gives 3, 0, 3,
    /// -2, 7 after parsing, then 3 and 7, and null gives an empty list.
    /// </summary>
    private static IList<int> ParseSelectedIds(string selectedIds)
        => (selectedIds ?? string.Empty)
            .Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .Select(id => int.TryParse(id, out var value) ? value : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList();

    /// <summary>
    /// Builds one grid row from a sync record using the batch-loaded lookups, so rendering a page
    /// runs no per-row order or store queries.
    /// </summary>
    private async Task<SageOrderSyncModel> PrepareOrderSyncModelAsync(SageOrderSync record,
        IReadOnlyDictionary<int, Order> orders, ILookup<int, SageRefundSync> refunds,
        IReadOnlyDictionary<int, string> storeNames)
    {
        // An ILookup indexer yields an empty sequence for a missing key, so orders with no refunds
        // need no special case here.
        var refundList = refunds[record.OrderId].ToList();

        // A missing order falls back to the numeric id as its order number; the total shows only
        // once an invoice id exists, e.g. 12.5 and GBP give "12.50 GBP", and Trim drops the
        // trailing space when the currency code is empty; each optional UTC date is converted only
        // when present.
        var model = new SageOrderSyncModel
        {
            Id = record.Id,
            OrderId = record.OrderId,
            CustomOrderNumber = orders.GetValueOrDefault(record.OrderId)?.CustomOrderNumber ?? record.OrderId.ToString(),
            StoreName = storeNames.GetValueOrDefault(record.StoreId),
            StatusId = record.StatusId,
            Status = await localizationService.GetLocalizedEnumAsync(record.Status),
            PaymentStatusId = record.PaymentStatusId,
            PaymentStatus = await localizationService.GetLocalizedEnumAsync(record.PaymentStatus),
            InvoiceId = record.InvoiceId,
            InvoiceNumber = record.InvoiceNumber,
            InvoiceStatus = record.InvoiceStatus,
            InvoiceTotal = string.IsNullOrWhiteSpace(record.InvoiceId) ? null : $"{record.InvoiceTotal:0.00} {record.CurrencyCode}".Trim(),
            PaymentId = record.PaymentId,
            LastSource = await localizationService.GetLocalizedEnumAsync(record.LastSource),
            Attempts = record.Attempts,
            LastError = record.LastError,
            NextAttemptOn = record.NextAttemptOnUtc.HasValue ? await dateTimeHelper.ConvertToUserTimeAsync(record.NextAttemptOnUtc.Value, System.DateTimeKind.Utc) : null,
            UploadedOn = record.UploadedOnUtc.HasValue ? await dateTimeHelper.ConvertToUserTimeAsync(record.UploadedOnUtc.Value, System.DateTimeKind.Utc) : null,
            PaymentCreatedOn = record.PaymentCreatedOnUtc.HasValue ? await dateTimeHelper.ConvertToUserTimeAsync(record.PaymentCreatedOnUtc.Value, System.DateTimeKind.Utc) : null,
            UpdatedOn = await dateTimeHelper.ConvertToUserTimeAsync(record.UpdatedOnUtc, System.DateTimeKind.Utc),
            OpenInSageUrl = record.InvoiceUrl
        };

        // RefundsSummary is set to null, not to an empty string, when the order has no refunds.
        if (refundList.Any())
        {
            // Counts the refunds per status with localized names, e.g. two sent and one pending
            // become "2 Sent, 1 Pending", with groups in order of first appearance.
            var summary = await refundList
                .GroupBy(refund => refund.Status)
                .SelectAwait(async group =>
                {
                    var status = await localizationService.GetLocalizedEnumAsync(group.Key);
                    return $"{group.Count()} {status}";
                })
                .ToListAsync();

            model.RefundsSummary = string.Join(", ", summary);
            // Voids get no amount text, and a refund can be sent manually only when its status is
            // neither Created nor Pending.
            model.Refunds = refundList.Select(refund => new SageRefundModel
            {
                Id = refund.Id,
                RefundType = refund.RefundType.ToString(),
                StatusId = refund.StatusId,
                Amount = refund.RefundType != SageRefundType.Void ? refund.Amount.ToString(SageAccountingDefaults.Numbers.FormatString) : null,
                CanSend = refund.Status != SageRefundStatus.Created && refund.Status != SageRefundStatus.Pending
            }).ToList();
        }
        else
            model.RefundsSummary = null;

        return model;
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List()
    {
        var model = new SageOrderSyncSearchModel();
        await PrepareOrderSyncSearchModelAsync(model);

        // The view is resolved from the plugin's views folder, not from the admin area's default
        // view location.
        return View(PluginResourcePath("OrderSync.cshtml"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> SyncList(SageOrderSyncSearchModel searchModel)
    {
        // Filter values of zero or below become null, meaning no filter, and the grid's one-based
        // page becomes the zero-based index the service expects.
        var records = await orderSyncService.SearchAsync(
            searchModel.StoreId > 0 ? searchModel.StoreId : null,
            searchModel.StatusId > 0 ? searchModel.StatusId : null,
            searchModel.PaymentStatusId >= 0 ? searchModel.PaymentStatusId : null,
            searchModel.OrderId > 0 ? searchModel.OrderId : null,
            searchModel.InvoiceText,
            searchModel.Page - 1,
            searchModel.PageSize);

        // Order ids are deduplicated, so the order and refund fetches cover each order once even
        // if several records share it.
        var orderIds = records.Select(record => record.OrderId).Distinct().ToArray();
        var orders = (await orderService.GetOrdersByIdsAsync(orderIds)).ToDictionary(order => order.Id);
        var refunds = (await orderSyncService.GetRefundsByOrderIdsAsync(orderIds)).ToLookup(refund => refund.OrderId);
        var storeNames = (await storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

        // The row factory runs inside PrepareToGridAsync and reads the lookups captured above,
        // which must be filled before this call.
        var model = await new SageOrderSyncListModel().PrepareToGridAsync(searchModel, records, () =>
            records.SelectAwait(async record => await PrepareOrderSyncModelAsync(record, orders, refunds, storeNames)));

        return Json(model);
    }

    [HttpPost]
    [CheckPermission("Orders.OrdersCreateEditDelete")]
    public async Task<IActionResult> ExportOrder(int orderId)
    {
        // Vendor users are refused before anything is sent to Sage.
        if (await ThirdPartyAccessDeniedAsync())
            return await AccessDeniedJsonAsync();

        // Only the upload result is used; the first tuple element is discarded.
        var (_, result) = await sageAccountingService.ExportOrderManuallyAsync(orderId);
        // An order counts as exported only with no error message and an outcome of Uploaded or
        // AlreadyUploaded; any other outcome fails even without an error text.
        var succeeded = string.IsNullOrEmpty(result.ErrorMessage)
            && (result.Outcome == SageUploadResult.UploadOutcome.Uploaded
                || result.Outcome == SageUploadResult.UploadOutcome.AlreadyUploaded);

        if (succeeded)
        {
            notificationService.SuccessNotification(
                string.Format(await localizationService.GetResourceAsync(
                    $"{SageAccountingDefaults.LocaleKeyPrefix}SyncOrders.Upload.Success"), result.InvoiceNumber));
            // After a successful upload, warnings and a payment error show as extra warnings
            // without turning the result into a failure.
            if (!string.IsNullOrEmpty(result.Warnings))
                notificationService.WarningNotification(result.Warnings);
            if (!string.IsNullOrEmpty(result.PaymentError))
                notificationService.WarningNotification(result.PaymentError);
        }
        else
        {
            // The failure text uses the error message when present, otherwise the outcome's enum
            // name.
            notificationService.ErrorNotification(
                string.Format(await localizationService.GetResourceAsync(
                    $"{SageAccountingDefaults.LocaleKeyPrefix}SyncOrders.Upload.Failed"),
                    string.IsNullOrEmpty(result.ErrorMessage) ? result.Outcome.ToString() : result.ErrorMessage));
        }

        return Json(new { Result = succeeded });
    }

    [HttpPost]
    [CheckPermission("Orders.OrdersCreateEditDelete")]
    public async Task<IActionResult> CreatePayment(int orderId)
    {
        if (await ThirdPartyAccessDeniedAsync())
            return await AccessDeniedJsonAsync();

        var (_, result) = await sageAccountingService.CreatePaymentManuallyAsync(orderId);
        // A payment succeeds only when its status is Created, a payment id came back and no error
        // message is set; all three must hold.
        var succeeded = result.PaymentStatus == SagePaymentStatus.Created
            && !string.IsNullOrEmpty(result.PaymentId)
            && string.IsNullOrEmpty(result.ErrorMessage);

        if (succeeded)
        {
            notificationService.SuccessNotification(
                string.Format(await localizationService.GetResourceAsync(
                    $"{SageAccountingDefaults.LocaleKeyPrefix}SyncOrders.CreatePayment.Success"), result.PaymentId));
        }
        else
        {
            // The failure reason falls back in order: ErrorMessage, then PaymentError, then the
            // payment status name.
            notificationService.ErrorNotification(
                string.Format(await localizationService.GetResourceAsync(
                    $"{SageAccountingDefaults.LocaleKeyPrefix}SyncOrders.CreatePayment.Failed"),
                    string.IsNullOrEmpty(result.ErrorMessage) ? result.PaymentError ?? result.PaymentStatus.ToString() : result.ErrorMessage));
        }

        return Json(new { Result = succeeded });
    }

    [HttpPost]
    [CheckPermission("Orders.OrdersCreateEditDelete")]
    public async Task<IActionResult> SendRefund(int refundId)
    {
        if (await ThirdPartyAccessDeniedAsync())
            return await AccessDeniedJsonAsync();

        // An empty error string is the success signal here; the returned refund may still carry a
        // LastError, shown as a warning next to the success notice.
        var (refund, error) = await sageAccountingService.SendRefundManuallyAsync(refundId);

        if (string.IsNullOrEmpty(error))
        {
            notificationService.SuccessNotification(
                await localizationService.GetResourceAsync($"{SageAccountingDefaults.LocaleKeyPrefix}SyncOrders.Refunds.Sent"));
            if (!string.IsNullOrEmpty(refund?.LastError))
                notificationService.WarningNotification(refund.LastError);
        }
        else
        {
            notificationService.ErrorNotification(
                string.Format(await localizationService.GetResourceAsync(
                    $"{SageAccountingDefaults.LocaleKeyPrefix}SyncOrders.Refunds.SendFailed"), error));
        }

        return Json(new { Result = string.IsNullOrEmpty(error) });
    }

    [HttpPost]
    [CheckPermission("Orders.OrdersCreateEditDelete")]
    public async Task<IActionResult> QueueSelected(string selectedIds)
    {
        // Unlike the other actions, this one returns a Message for the page to display instead of
        // a Result flag and adds no notification.
        if (await ThirdPartyAccessDeniedAsync())
            return Json(new { Message = await localizationService.GetResourceAsync("Admin.AccessDenied.Description") });

        // The ids posted here are order ids, not sync record ids.
        var orderIds = ParseSelectedIds(selectedIds);
        if (!orderIds.Any())
            return Json(new { Message = await localizationService.GetResourceAsync($"{SageAccountingDefaults.LocaleKeyPrefix}SyncOrders.Select.Empty") });

        // The service reports how many orders it queued and how many it skipped, and both counts
        // fill the localized message.
        var (queued, skipped) = await sageAccountingService.QueueOrdersAsync(orderIds, UploadSource.Bulk);

        return Json(new
        {
            Message = string.Format(await localizationService.GetResourceAsync(
                $"{SageAccountingDefaults.LocaleKeyPrefix}SyncOrders.Select.Queued"), queued, skipped)
        });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RetrySelected(ICollection<int> selectedIds)
    {
        if (selectedIds == null || !selectedIds.Any())
            return Json(new { Message = await localizationService.GetResourceAsync("Admin.Orders.Shipments.NoShipmentsSelected") });

        var orderIds = new List<int>();
        // Each record id is looked up once; unknown ids are dropped without notice, and two
        // records for the same order add that order id twice.
        foreach (var id in selectedIds.Distinct())
        {
            var record = await orderSyncService.GetByIdAsync(id);
            if (record != null)
                orderIds.Add(record.OrderId);
        }

        // Records are retried by queueing their orders again with the same Bulk source that
        // QueueSelected uses.
        var (queued, skipped) = await sageAccountingService.QueueOrdersAsync(orderIds, UploadSource.Bulk);

        return Json(new
        {
            Message = string.Format(await localizationService.GetResourceAsync(
                $"{SageAccountingDefaults.LocaleKeyPrefix}SyncOrders.Select.Queued"), queued, skipped)
        });
    }

    #endregion
}
