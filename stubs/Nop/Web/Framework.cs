// Stands in for the nopCommerce host: area names, widget zones, the view component base, route providers.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class AdminWidgetZones
    {
        public const string OrderListButtons = "admin_order_list_buttons";
        public const string OrderDetailsButtons = "admin_order_details_buttons";
        public const string OrderDetailsBlock = "admin_order_details_block";
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    /// <summary>Registers a plug-in's own routes; the host runs every one it finds, lowest priority first.</summary>
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Extensions
{
    // imported by the plug-in; nothing in it is used
    internal static class NamespacePlaceholder { }
}
