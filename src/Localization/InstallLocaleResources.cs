using System.Xml.Linq;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.SageAccounting;

/// <summary>
/// Installs the plug-in's default locale resources from the embedded Localization/defaultResources.en.xml
/// </summary>
public static class InstallLocaleResources
{
    private const string ResourceFileName = "defaultResources.en.xml";

    /// <summary>
    /// Reads the default resources (name → text)
    /// </summary>
    public static IDictionary<string, string> GetDefaultResources()
    {
        var assembly = typeof(InstallLocaleResources).Assembly;
        var resourceName = assembly.GetManifestResourceNames().Single(name => name.EndsWith(ResourceFileName, StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(resourceName)!;

        return XDocument.Load(stream).Root!.Elements("LocaleResource")
            .ToDictionary(element => (string)element.Attribute("Name"), element => (string)element.Element("Value") ?? string.Empty);
    }

    /// <summary>
    /// Adds the default resources, or restores their default text
    /// </summary>
    public static async Task InstallAsync()
    {
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(GetDefaultResources());
    }

    /// <summary>
    /// Deletes the plug-in's own default resources (the host's shared ones, e.g. Admin.Common.*, stay)
    /// </summary>
    public static async Task UninstallAsync()
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        foreach (var name in GetDefaultResources().Keys.Where(name => name.Replace(" ", string.Empty).Contains("SageAccounting", StringComparison.OrdinalIgnoreCase)))
            await localizationService.DeleteLocaleResourcesAsync(name);
    }
}
