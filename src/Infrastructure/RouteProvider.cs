/*
 * Maps the fixed path MelveVoSageAuth/Callback to the CallbackAuth action of the admin-area
 * SageAccountingSettings controller, although the path itself has no Admin segment.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.SageAccounting.Infrastructure;

/// <summary>
/// Maps the address Sage returns to after the sign-in
/// </summary>
public class RouteProvider : IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute("MelveVo.Plugin.Misc.SageAccounting.CallbackAuth", "MelveVoSageAuth/Callback",
            new { controller = "SageAccountingSettings", action = "CallbackAuth", area = "Admin" });
    }

    public int Priority => 0;
}
