/*
 * Carries the admin-screen data for one order's sync record: numeric keys beside display strings,
 * timestamps, refund rows and per-user flags. Labels resolve from localized resource keys through
 * NopResourceDisplayName, and as a record deriving from BaseNopEntityModel it also gets that base
 * model's members. It holds no logic, so whoever builds it fills every property, and only Refunds
 * starts with a value.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SageAccounting.Models;

/// <summary>
/// Represents a SageOrderSync model
/// </summary>
public record SageOrderSyncModel : BaseNopEntityModel
{
    #region Ctor

    /// <summary>
    /// Starts Refunds as an empty list so a view can loop over it without a null check when there
    /// are no refunds, though the public setter can still replace it or set it to null.
    /// </summary>
    public SageOrderSyncModel()
    {
        Refunds = new List<SageRefundModel>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Numeric key with no display label, kept beside CustomOrderNumber, whose label uses the
    /// OrderId resource key.
    /// </summary>
    public int OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.OrderId")]
    public string CustomOrderNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.Store")]
    public string StoreName { get; set; }

    /// <summary>
    /// Raw id paired with the Status text below; the two are set separately, so nothing here keeps
    /// them in step.
    /// </summary>
    public int StatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.Status")]
    public string Status { get; set; }

    public int PaymentStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.PaymentStatus")]
    public string PaymentStatus { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.Invoice")]
    public string InvoiceId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.InvoiceNumber")]
    public string InvoiceNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.InvoiceStatus")]
    public string InvoiceStatus { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.InvoiceTotal")]
    public string InvoiceTotal { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.PaymentId")]
    public string PaymentId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.LastSource")]
    public string LastSource { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.Attempts")]
    public int Attempts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.LastError")]
    public string LastError { get; set; }

    /// <summary>
    /// These three dates can be null, while UpdatedOn is not nullable and reads as
    /// DateTime.MinValue unless assigned.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.NextAttemptOn")]
    public DateTime? NextAttemptOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.UploadedOn")]
    public DateTime? UploadedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.PaymentCreatedOn")]
    public DateTime? PaymentCreatedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.UpdatedOn")]
    public DateTime UpdatedOn { get; set; }

    /// <summary>
    /// A single display string kept apart from the Refunds list; nothing here derives one from the
    /// other.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Sync.Refunds")]
    public string RefundsSummary { get; set; }

    public string OpenInSageUrl { get; set; }

    public string ContactUrl { get; set; }

    /// <summary>
    /// Plain flags filled by whoever builds the model; this type never checks them.
    /// </summary>
    public bool IsEnabled { get; set; }
    
    public bool CanEdit { get; set; }
    
    public bool CanViewLog { get; set; }
    
    public bool CanCreatePayment { get; set; }

    public int LogCount { get; set; }

    public IList<SageRefundModel> Refunds { get; set; }

    #endregion
}
