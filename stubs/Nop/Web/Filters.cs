// Stands in for the nopCommerce host: MVC filters and attributes the plug-in's controllers and models carry.
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Services.Security;

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Lets the action run only for an admin: the host's current user (no sign-in) is one.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
    public sealed class AuthorizeAdminAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var workContext = context.HttpContext.RequestServices.GetRequiredService<IWorkContext>();
            if (await workContext.GetCurrentCustomerAsync() == null)
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
        }
    }

    /// <summary>Lets the action run only when the permission service grants the named permission.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CheckPermissionAttribute(string permissionSystemName) : Attribute, IAsyncAuthorizationFilter
    {
        public string PermissionSystemName { get; } = permissionSystemName;

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var permissionService = context.HttpContext.RequestServices.GetRequiredService<IPermissionService>();
            if (!await permissionService.AuthorizeAsync(PermissionSystemName))
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
        }
    }

    /// <summary>Sets the named bool action argument to whether the posted form holds the given key.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName)
        : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var request = context.HttpContext.Request;
            context.ActionArguments[actionParameterName] =
                request.HasFormContentType && request.Form.ContainsKey(formKeyName);
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    /// <summary>Selects the action only when the posted form holds the given key (the pressed button's name).</summary>
    public sealed class FormValueRequiredAttribute(string submitButtonName) : ActionMethodSelectorAttribute
    {
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && request.Form.ContainsKey(submitButtonName);
        }
    }
}

namespace Nop.Web.Framework.Mvc
{
    /// <summary>Marks a property whose posted value is kept as typed (the host trims no values).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NoTrimAttribute : Attribute
    {
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>A display name read from the locale resources each time a label is rendered.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public string ResourceKey { get; } = resourceKey;

        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }
}
