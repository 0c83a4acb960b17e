// Stands in for the nopCommerce host: admin models the plug-in reads (order, system warnings).
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Orders
{
    public record OrderModel : BaseNopEntityModel
    {
        public string CustomOrderNumber { get; set; }
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass = 0,
        Warning = 10,
        Fail = 20
    }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }

        public string Text { get; set; }

        public bool DontEncode { get; set; }
    }

    /// <summary>Published by the system warnings page so that consumers can add their warnings.</summary>
    public class SystemWarningCreatedEvent(IList<SystemWarningModel> systemWarnings)
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = systemWarnings;
    }
}

namespace Nop.Web.Areas.Admin.Models.Stores
{
    // imported by the plug-in; nothing in it is used
    internal static class NamespacePlaceholder { }
}
