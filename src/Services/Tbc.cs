using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Reads the plug-in's locale resources where their text is needed synchronously
/// </summary>
public static class Tbc
{
    /// <summary>
    /// Gets the locale resource text of a key
    /// </summary>
    public static string _(string key)
    {
        return EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(key).GetAwaiter().GetResult();
    }
}
