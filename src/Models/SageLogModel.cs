/*
 * Holds one accounting-sync log entry for the admin grid. As a record deriving from
 * BaseNopEntityModel, it also carries the entry's Id. Each property with a NopResourceDisplayName
 * attribute takes its caption from that localized resource key.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SageAccounting.Models;

/// <summary>
/// Represents a Sage log model
/// </summary>
public record SageLogModel : BaseNopEntityModel
{
    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Log.Store")]
    public string StoreName { get; set; }

    /// <summary>
    /// The numeric type sits beside the LogType text and has no caption attribute of its own, so
    /// only the text gets a localized label.
    /// </summary>
    public int LogTypeId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Log.LogType")]
    public string LogType { get; set; }

    public int LogLevelId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Log.LogLevel")]
    public string LogLevel { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Log.OrderId")]
    public int OrderId { get; set; }


    /// <summary>
    /// Unlike OrderId, this has no display-name attribute, so it gets no localized caption.
    /// </summary>
    public string CustomOrderNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Log.Sku")]
    public string Sku { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Log.Message")]
    public string Message { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Log.Details")]
    public string Details { get; set; }

    /// <summary>
    /// Non-nullable, so every entry carries a creation date.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Log.CreatedOn")]
    public DateTime CreatedOn { get; set; }

    #endregion
}
