using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SageAccounting.Models
{
    /// <summary>
    /// Represents a Sage tax mapping search model (for listing page)
    /// </summary>
    public record SageTaxMappingSearchModel : BaseSearchModel
    {
    }
}
