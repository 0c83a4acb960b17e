// Stands in for the nopCommerce host: Nop.Services.Localization (locale resources kept as LocaleStringResource rows
// of the one language, Id 1).
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

public partial interface ILocalizationService
{
    /// <returns>the resource text; the key itself when there is none</returns>
    Task<string> GetResourceAsync(string resourceKey);

    Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "",
        bool returnEmptyIfNotFound = false);

    /// <returns>the resource "Enums.{enum type full name}.{value}", else the value's name in words</returns>
    Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;

    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);

    Task AddOrUpdateLocaleResourceAsync(string resourceName, string resourceValue, string languageCulture = null);

    Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);

    Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
}

public partial class LocalizationService(IRepository<LocaleStringResource> lsrRepository, IStaticCacheManager staticCacheManager)
    : ILocalizationService
{
    public const int DefaultLanguageId = 1;

    protected static CacheKey AllResourcesCacheKey => new("Nop.lsr.all.{0}", "Nop.lsr.");

    protected virtual async Task<Dictionary<string, string>> GetAllResourceValuesAsync(int languageId)
    {
        var key = staticCacheManager.PrepareKeyForDefaultCache(AllResourcesCacheKey, languageId);
        var cached = await staticCacheManager.GetAsync<Dictionary<string, string>>(key);
        if (cached != null)
            return cached;

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var resource in await lsrRepository.Table.Where(r => r.LanguageId == languageId).ToListAsync())
            values[resource.ResourceName] = resource.ResourceValue;

        await staticCacheManager.SetAsync(key, values);
        return values;
    }

    protected virtual Task ClearCacheAsync() => staticCacheManager.RemoveByPrefixAsync("Nop.lsr.");

    /// <summary>
    /// This form always reads language 1 here, while nopCommerce reads the working language of the
    /// current customer.
    /// </summary>
    public virtual Task<string> GetResourceAsync(string resourceKey) => GetResourceAsync(resourceKey, DefaultLanguageId);

    public virtual async Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true,
        string defaultValue = "", bool returnEmptyIfNotFound = false)
    {
        resourceKey = (resourceKey ?? string.Empty).Trim();
        if ((await GetAllResourceValuesAsync(languageId)).TryGetValue(resourceKey, out var value))
            return value;

        // logIfNotFound is ignored, so a missing key is never logged here. nopCommerce writes a
        // warning to its log when the flag is set.
        if (!string.IsNullOrEmpty(defaultValue))
            return defaultValue;

        return returnEmptyIfNotFound ? string.Empty : resourceKey;
    }

    public virtual async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
    {
        if (!typeof(TEnum).IsEnum)
            throw new ArgumentException("T must be an enumerated type");

        var key = $"Enums.{typeof(TEnum)}.{enumValue}";
        var result = await GetResourceAsync(key, languageId ?? DefaultLanguageId, false, string.Empty, true);
        return string.IsNullOrEmpty(result) ? CommonHelper.SplitCamelCaseWord(enumValue.ToString()) : result;
    }

    public virtual async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        var language = languageId ?? DefaultLanguageId;
        var existing = (await lsrRepository.Table.Where(r => r.LanguageId == language).ToListAsync())
            .GroupBy(r => r.ResourceName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var inserts = new List<LocaleStringResource>();
        foreach (var (name, value) in resources)
        {
            if (existing.TryGetValue(name, out var resource))
            {
                if (resource.ResourceValue == value)
                    continue;
                resource.ResourceValue = value;
                await lsrRepository.UpdateAsync(resource, false);
            }
            else
                inserts.Add(new LocaleStringResource { LanguageId = language, ResourceName = name, ResourceValue = value });
        }

        if (inserts.Count > 0)
            await lsrRepository.InsertAsync(inserts, false);

        await ClearCacheAsync();
    }

    /// <summary>
    /// languageCulture is ignored and the resource always goes to language 1. When a culture is
    /// given, nopCommerce writes the resource only to the languages of that culture.
    /// </summary>
    public virtual Task AddOrUpdateLocaleResourceAsync(string resourceName, string resourceValue, string languageCulture = null) =>
        AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { [resourceName] = resourceValue });

    public virtual async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
    {
        await lsrRepository.DeleteAsync(r => (languageId == null || r.LanguageId == languageId)
                                             && r.ResourceName.StartsWith(resourceNamePrefix));
        await ClearCacheAsync();
    }

    public virtual async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
    {
        await lsrRepository.DeleteAsync(r => (languageId == null || r.LanguageId == languageId)
                                             && resourceNames.Contains(r.ResourceName));
        await ClearCacheAsync();
    }
}
