using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SageAccounting.Models
{
    /// <summary>
    /// Represents a Sage tax mapping list model (for grid data)
    /// </summary>
    public record SageTaxMappingListModel : BasePagedListModel<SageTaxMappingModel>
    {
    }
}
