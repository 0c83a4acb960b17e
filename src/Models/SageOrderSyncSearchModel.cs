/*
 * Holds the admin filter inputs for the synced-order grid. Store, status and payment status ids
 * each pair with an option list for their dropdown, alongside an optional order id and invoice
 * text. Paging comes from the base search model, and labels come from each property's resource
 * key.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SageAccounting.Models;

/// <summary>
/// Represents a search model for Sage order sync
/// </summary>
public record SageOrderSyncSearchModel : BaseSearchModel
{
    #region Ctor

    /// <summary>
    /// The option lists start empty, so a view can enumerate them before any options are added.
    /// </summary>
    public SageOrderSyncSearchModel()
    {
        AvailableStores = [];
        AvailableStatuses = [];
        AvailablePaymentStatuses = [];
    }

    #endregion

    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.Search.Store")]
    public int StoreId { get; set; }

    public IList<SelectListItem> AvailableStores { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.Search.Status")]
    public int StatusId { get; set; }

    public IList<SelectListItem> AvailableStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.Search.PaymentStatus")]
    public int PaymentStatusId { get; set; }

    public IList<SelectListItem> AvailablePaymentStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.Search.InvoiceText")]
    public string InvoiceText { get; set; }

    #endregion
}
