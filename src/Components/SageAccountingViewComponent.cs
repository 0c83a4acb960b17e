/*
 * Renders the Sage accounting widgets on the admin order pages, picking what to show from the
 * widget zone it is invoked for. The order list zone gets a button view. The order details buttons
 * zone gets a button view only while the order has no uploaded or voided invoice. The order
 * details block zone gets a status panel built from the order's sync row, its refunds and the
 * viewer's permissions. Store settings are loaded through a helper that returns null on failure,
 * and callers treat null as a reason to render nothing. Vendor accounts, unknown zones, missing
 * orders and exceptions all produce empty content.
 */
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Logger;
using MelveVo.Plugin.Misc.SageAccounting.Models;
using MelveVo.Plugin.Misc.SageAccounting.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Misc.SageAccounting.Components
{
    /// <summary>
    /// ASP.NET Core resolves this component by the Name given here rather than by the class name.
    /// </summary>
    [ViewComponent(Name = "SageAccounting")]
    public class SageAccountingViewComponent : NopViewComponent
    {
        #region Ctor

        /// <summary>
        /// All services are set once in the constructor and only read afterwards. ZENDATRALogger is
        /// used only for the messages written when showDebugInfo is on.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;
        private readonly IDateTimeHelper _dateTimeHelper;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ILocalizationService _localizationService;
        private readonly IOrderService _orderService;
        private readonly IPermissionService _permissionService;
        private readonly ISettingService _settingService;
        private readonly IWorkContext _workContext;
        private readonly ISageAccountingService _sageAccountingService;
        private readonly ISageLogService _logService;
        private readonly ISageOrderSyncService _orderSyncService;

        public SageAccountingViewComponent(
            ZENDATRALogger zendatraLogger,
            IDateTimeHelper dateTimeHelper,
            IGenericAttributeService genericAttributeService,
            ILocalizationService localizationService,
            IOrderService orderService,
            IPermissionService permissionService,
            ISettingService settingService,
            IWorkContext workContext,
            ISageAccountingService sageAccountingService,
            ISageLogService logService,
            ISageOrderSyncService orderSyncService)
        {
            _zendatraLogger = zendatraLogger;
            _dateTimeHelper = dateTimeHelper;
            _genericAttributeService = genericAttributeService;
            _localizationService = localizationService;
            _orderService = orderService;
            _permissionService = permissionService;
            _settingService = settingService;
            _workContext = workContext;
            _sageAccountingService = sageAccountingService;
            _logService = logService;
            _orderSyncService = orderSyncService;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Returns the store-specific settings from the Sage service. On any exception it returns
        /// null, and both callers turn null into empty content.
        /// </summary>
        private async Task<SageAccountingSettings> GetSettingsInternalAsync(int storeId)
        {
            try
            {
                return await _sageAccountingService.LoadSettingsAsync(storeId);
            }
            catch (Exception exc)
            {
                // This second load passes no store id and is used only to read the showDebugInfo
                // flag, which decides whether the failure gets logged.
                var settings = await _settingService.LoadSettingAsync<SageAccountingSettings>();

                if (settings.showDebugInfo)
                    await _zendatraLogger.LogMessageAsync($"Unable to load plugin settings for store {storeId}. Details: {exc.Message}");

                return null;
            }
        }

        /// <summary>
        /// Builds the action buttons for one order. The order is re-read by id so the real StoreId
        /// picks the right settings.
        /// </summary>
        private async Task<IViewComponentResult> GetOrderDetailsButtonsWidgetAsync(OrderModel orderModel)
        {
            if (!await _permissionService.AuthorizeAsync(SageAccountingPermissionProvider.ViewSageButtons))
                return Content(string.Empty);

            var order = await _orderService.GetOrderByIdAsync(orderModel.Id);

            if (order == null)
                return Content(string.Empty);

            var settings = await GetSettingsInternalAsync(order.StoreId);

            // The buttons need settings that are both present and enabled-and-configured. The
            // details block in InvokeAsync is less strict.
            if (settings == null || !_sageAccountingService.IsEnabledAndConfigured(settings))
                return Content(string.Empty);

            try
            {
                var syncRow = await _orderSyncService.GetByOrderIdAsync(order.Id);

                // The buttons are hidden once an invoice id exists and the status is Uploaded or
                // Voided. A row with an invoice id but a failed status still shows them, as does
                // an Uploaded row with an empty invoice id.
                if (syncRow != null && !string.IsNullOrEmpty(syncRow.InvoiceId)
                    && (syncRow.Status == SageSyncStatus.Uploaded || syncRow.Status == SageSyncStatus.Voided))
                    return Content(string.Empty);

                // The view's model is only the order id, not the full order.
                return View(SageAccountingDefaults.Views.ComponentsOrderDetailsButtons, order.Id);
            }
            catch (Exception ex)
            {
                // Here settings is known to be non-null, because the null case returned earlier.
                if (settings.showDebugInfo)
                    await _zendatraLogger.LogMessageAsync($"Unable to render Sage buttons for order {order.Id}. Details: {ex.Message}");

                return Content(string.Empty);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Checks the vendor first, then handles the list buttons, the details buttons and the
        /// details block in that order. Any other zone falls through to empty content.
        /// </summary>
        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
        {
            // Vendor accounts never see Sage widgets, whatever their permissions.
            if (!(await _workContext.GetCurrentVendorAsync() is null))
                return Content(string.Empty);

            if (widgetZone.Equals(AdminWidgetZones.OrderListButtons))
            {
                if (!await _permissionService.AuthorizeAsync(SageAccountingPermissionProvider.EditSageOrders))
                    return Content(string.Empty);

                return View(SageAccountingDefaults.Views.ComponentsOrderListButtons);
            }

            if (widgetZone.Equals(AdminWidgetZones.OrderDetailsButtons))
            {
                var buttonsOrderModel = additionalData as OrderModel;
                // The details buttons need an OrderModel with a real id. Id 0 is treated as no
                // order.
                if (buttonsOrderModel == null || buttonsOrderModel.Id == 0)
                    return Content(string.Empty);

                return await GetOrderDetailsButtonsWidgetAsync(buttonsOrderModel);
            }

            if (!widgetZone.Equals(AdminWidgetZones.OrderDetailsBlock) || additionalData is not OrderModel orderModel
                || orderModel.Id == 0)
                return Content(string.Empty);

            // Viewing the block needs ViewSageOrders. The edit and resync permissions below only
            // switch features inside it.
            if (!await _permissionService.AuthorizeAsync(SageAccountingPermissionProvider.ViewSageOrders))
                return Content(string.Empty);

            var order = await _orderService.GetOrderByIdAsync(orderModel.Id);

            if (order is null)
                return Content(string.Empty);

            var settings = await GetSettingsInternalAsync(order.StoreId);

            // Only missing settings stop the block here. A store that is enabled but not fully
            // configured still reaches the view, with IsEnabled false.
            if (settings is null)
                return Content(string.Empty);

            // Computed once and reused for IsEnabled, CanCreatePayment and every refund's CanSend.
            var isEnabledAndConfigured = _sageAccountingService.IsEnabledAndConfigured(settings);

            try
            {
                var syncRow = await _orderSyncService.GetByOrderIdAsync(order.Id);

                // When the plugin is disabled the block still appears if a sync row exists, so
                // past history stays visible. It is hidden only when the plugin is disabled and
                // there is no row.
                if (!settings.Enabled && syncRow is null)
                    return Content(string.Empty);

                // EditSageOrders controls editing, payments and refund sending. ResyncSageOrders
                // controls log access, and the log count query runs only when that is granted,
                // otherwise it is 0.
                var canManage = await _permissionService.AuthorizeAsync(SageAccountingPermissionProvider.EditSageOrders);
                var canSync = await _permissionService.AuthorizeAsync(SageAccountingPermissionProvider.ResyncSageOrders);
                var model = new SageOrderSyncModel
                {
                    OrderId = order.Id,
                    CustomOrderNumber = order.CustomOrderNumber,

                    IsEnabled = isEnabledAndConfigured,
                    CanEdit = canManage,
                    CanViewLog = canSync,

                    LogCount = canSync ? await _logService.CountByOrderAsync(order.Id) : 0
                };

                if (syncRow is not null)
                {
                    model.Id = syncRow.Id;

                    model.StatusId = syncRow.StatusId;
                    model.Status = await _localizationService.GetLocalizedEnumAsync(syncRow.Status);

                    model.PaymentStatusId = syncRow.PaymentStatusId;
                    model.PaymentStatus = await _localizationService.GetLocalizedEnumAsync(syncRow.PaymentStatus);

                    model.InvoiceId = syncRow.InvoiceId;
                    model.InvoiceNumber = syncRow.InvoiceNumber;
                    model.InvoiceStatus = syncRow.InvoiceStatus;
                    // The total is shown only when an invoice id exists. Trim removes the trailing
                    // space left when CurrencyCode is null or empty.
                    model.InvoiceTotal = !string.IsNullOrWhiteSpace(syncRow.InvoiceId)
                        ? $"{syncRow.InvoiceTotal.ToString(SageAccountingDefaults.Numbers.FormatString)} {syncRow.CurrencyCode}".Trim()
                        : null;
                    model.PaymentId = syncRow.PaymentId;

                    model.LastSource = await _localizationService.GetLocalizedEnumAsync(syncRow.LastSource);
                    model.Attempts = syncRow.Attempts;
                    model.LastError = syncRow.LastError;
                    // Stored UTC timestamps are converted to the viewer's time. Nullable ones stay
                    // null when unset.
                    model.NextAttemptOn = syncRow.NextAttemptOnUtc.HasValue
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(syncRow.NextAttemptOnUtc.Value, DateTimeKind.Utc)
                        : null;
                    model.UploadedOn = syncRow.UploadedOnUtc.HasValue
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(syncRow.UploadedOnUtc.Value, DateTimeKind.Utc)
                        : null;
                    model.PaymentCreatedOn = syncRow.PaymentCreatedOnUtc.HasValue
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(syncRow.PaymentCreatedOnUtc.Value, DateTimeKind.Utc)
                        : null;
                    model.UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(syncRow.UpdatedOnUtc, DateTimeKind.Utc);

                    model.OpenInSageUrl = syncRow.InvoiceUrl;
                    model.ContactUrl = syncRow.ContactUrl;
                    // A payment can be created only when every check below holds. The user can
                    // edit, Sage is enabled and configured, and the row is Uploaded with an
                    // invoice id. No payment id is recorded and the payment is not Pending. The
                    // order itself is Paid or PartiallyRefunded.
                    model.CanCreatePayment = canManage &&
                        isEnabledAndConfigured &&
                        syncRow.Status == SageSyncStatus.Uploaded &&
                        !string.IsNullOrWhiteSpace(syncRow.InvoiceId) &&
                        string.IsNullOrWhiteSpace(syncRow.PaymentId) &&
                        syncRow.PaymentStatus != SagePaymentStatus.Pending &&
                        (order.PaymentStatus == Nop.Core.Domain.Payments.PaymentStatus.Paid || order.PaymentStatus == Nop.Core.Domain.Payments.PaymentStatus.PartiallyRefunded);
                }

                // Refunds are read even when no sync row exists, so a disabled store with only
                // refund records still lists them.
                var refunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
                foreach (var refund in refunds)
                {
                    // Void refunds carry no amount, so Amount stays null for them. Sending is
                    // blocked while a refund is Created or Pending, and also needs edit rights and
                    // an enabled configuration.
                    model.Refunds.Add(new SageRefundModel
                    {
                        Id = refund.Id,

                        RefundType = await _localizationService.GetLocalizedEnumAsync(refund.RefundType),

                        StatusId = refund.StatusId,
                        Status = await _localizationService.GetLocalizedEnumAsync(refund.Status),

                        Amount = refund.RefundType != SageRefundType.Void
                            ? refund.Amount.ToString(SageAccountingDefaults.Numbers.FormatString)
                            : null,
                        CreditNoteNumber = refund.CreditNoteNumber,
                        CreditNoteUrl = refund.CreditNoteUrl,
                        RefundPaymentId = refund.RefundPaymentId,

                        Attempts = refund.Attempts,
                        LastError = refund.LastError,
                        NextAttemptOn = refund.NextAttemptOnUtc.HasValue
                            ? await _dateTimeHelper.ConvertToUserTimeAsync(refund.NextAttemptOnUtc.Value, DateTimeKind.Utc)
                            : null,
                        CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(refund.CreatedOnUtc, DateTimeKind.Utc),
                        CompletedOn = refund.CompletedOnUtc.HasValue
                            ? await _dateTimeHelper.ConvertToUserTimeAsync(refund.CompletedOnUtc.Value, DateTimeKind.Utc)
                            : null,

                        CanSend = canManage &&
                            isEnabledAndConfigured &&
                            refund.Status != SageRefundStatus.Created &&
                            refund.Status != SageRefundStatus.Pending
                    });
                }

                // This is a per-admin preference read from the current customer's generic
                // attributes. It travels through ViewBag rather than the model.
                ViewBag.AutoFocusOrderNumber = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), SageAccountingDefaults.Preferences.AutoFocusOrderNumberAttribute);

                return View(SageAccountingDefaults.Views.ComponentsOrderDetailsBlock, model);
            }
            catch (Exception ex)
            {
                // Any failure while building the block is logged only when debug info is on. It
                // then renders empty content instead of breaking the order page.
                if (settings.showDebugInfo)
                    await _zendatraLogger.LogMessageAsync($"Unable to render Sage integration block for order {order.Id}. Details: {ex.Message}");

                return Content(string.Empty);
            }
        }

        #endregion
    }
}
