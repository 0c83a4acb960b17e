// Stands in for the nopCommerce host: enum to select list, with the localized enum names.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services;

public static class EnumExtensions
{
    /// <summary>
    /// Always localizes and excludes no values, unlike nopCommerce's overload with those options.
    /// </summary>
    public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true)
        where TEnum : struct, Enum
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        var items = new List<SelectListItem>();
        foreach (var value in Enum.GetValues<TEnum>())
            items.Add(new SelectListItem(await localizationService.GetLocalizedEnumAsync(value),
                Convert.ToInt32(value).ToString()));

        return new SelectList(items, "Value", "Text", markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
    }
}
