/*
 * Carries the filter values and dropdown option lists for the admin log grid. It derives from
 * BaseSearchModel, which in nopCommerce supplies the paging values sent with grid requests. Each
 * numeric Id filter sits beside the Available list whose items would fill its dropdown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.SageAccounting.Models;

/// <summary>
/// Represents a Sage log search model
/// </summary>
public record SageLogSearchModel : BaseSearchModel
{
    #region Ctor

    /// <summary>
    /// The lists start empty rather than null, so code that adds options or renders dropdowns needs
    /// no null check.
    /// </summary>
    public SageLogSearchModel()
    {
        AvailableStores = new List<SelectListItem>();
        AvailableLogTypes = new List<SelectListItem>();
        AvailableLogLevels = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// The nullable type and DateNullable hint let a blank date bind to null instead of a default
    /// date.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Log.Search.CreatedFrom")]
    [UIHint("DateNullable")]
    public DateTime? CreatedFrom { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Log.Search.CreatedTo")]
    [UIHint("DateNullable")]
    public DateTime? CreatedTo { get; set; }

    /// <summary>
    /// Non-nullable, so a store that is not posted binds as 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Log.Search.Store")]
    public int StoreId { get; set; }
    public IList<SelectListItem> AvailableStores { get; set; }


    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Log.Search.LogType")]
    public int LogTypeId { get; set; }
    public IList<SelectListItem> AvailableLogTypes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Log.Search.LogLevel")]
    public int LogLevelId { get; set; }
    public IList<SelectListItem> AvailableLogLevels { get; set; }

    /// <summary>
    /// Unlike the other Id filters this is nullable, so an empty box binds to null rather than 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Log.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.SageAccounting.Log.Search.SearchText")]
    public string SearchText { get; set; }

    #endregion
}
