using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SageAccounting.Models;

/// <summary>
/// Represents a Sage log list model
/// </summary>
public record SageLogListModel : BasePagedListModel<SageLogModel>
{
}
