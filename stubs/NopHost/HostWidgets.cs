// Stands in for the nopCommerce host's widget zones and notification display.
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Services.Cms;
using Nop.Services.Messages;
using Nop.Services.Plugins;

namespace NopHost;

public static class HostWidgets
{
    /// <summary>Renders, for one widget zone, the view component of every installed widget plug-in that names the zone.</summary>
    public static async Task<IHtmlContent> RenderWidgetZoneAsync(this IViewComponentHelper component,
        IServiceProvider services, string widgetZone, object additionalData = null)
    {
        var html = new HtmlContentBuilder();
        foreach (var descriptor in await services.GetRequiredService<IPluginService>().GetPluginDescriptorsAsync<IWidgetPlugin>())
        {
            if (!descriptor.Installed || descriptor.Instance(services) is not IWidgetPlugin plugin
                || !(await plugin.GetWidgetZonesAsync()).Contains(widgetZone))
                continue;

            html.AppendHtml(await component.InvokeAsync(plugin.GetWidgetViewComponent(widgetZone),
                new { widgetZone, additionalData }));
        }

        return html;
    }
}

public static class HostNotifications
{
    private static readonly JsonSerializerOptions _options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>The notifications kept for this page; reading them clears them.</summary>
    public static IList<NotifyData> Take(ITempDataDictionary tempData) =>
        tempData["nop.notifications"] is string json
            ? JsonSerializer.Deserialize<List<NotifyData>>(json, _options) ?? []
            : [];
}
