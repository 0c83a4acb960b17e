using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SageAccounting.Models;

/// <summary>
/// Represents a list model for Sage order sync grid
/// </summary>
public record SageOrderSyncListModel : BasePagedListModel<SageOrderSyncModel>
{
}
