// Stands in for the nopCommerce host: Nop.Services.Configuration (settings kept as Setting rows, one per property,
// named "{settingsclass}.{property}" in lower case, per store with the shared value under store 0).
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

public static partial class NopSettingsDefaults
{
    public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", NopEntityCacheDefaults.Prefix);
}

internal static class NopEntityCacheDefaults
{
    public const string Prefix = "Nop.setting.";
}

public partial interface ISettingService
{
    Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false);

    Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);

    Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);

    Task DeleteSettingAsync(Setting setting);

    Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new();

    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

    Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);

    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
        where T : ISettings, new();

    Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();

    Task DeleteSettingAsync<T>() where T : ISettings, new();

    Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new();

    Task ClearCacheAsync();

    string GetSettingKey<TSettings, T>(TSettings settings, Expression<Func<TSettings, T>> keySelector) where TSettings : ISettings, new();
}

public partial class SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager) : ISettingService
{
    protected virtual async Task<IDictionary<string, IList<Setting>>> GetAllSettingsDictionaryAsync()
    {
        var key = staticCacheManager.PrepareKeyForDefaultCache(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
        var cached = await staticCacheManager.GetAsync<Dictionary<string, IList<Setting>>>(key);
        if (cached != null)
            return cached;

        var dictionary = (await settingRepository.Table.OrderBy(s => s.Name).ThenBy(s => s.StoreId).ToListAsync())
            .GroupBy(s => s.Name.ToLowerInvariant())
            .ToDictionary(g => g.Key, g => (IList<Setting>)g.ToList());
        await staticCacheManager.SetAsync(key, dictionary);
        return dictionary;
    }

    /// <summary>Settings classes keep public properties and public fields</summary>
    protected static IEnumerable<(string Name, Type Type, Func<object, object> Get, Action<object, object> Set)> GetMembers(Type type)
    {
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                yield return (property.Name, property.PropertyType, property.GetValue, property.SetValue);

        // Public writable fields are loaded and saved as settings too. nopCommerce's setting
        // service goes over properties only.
        foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            if (!field.IsInitOnly)
                yield return (field.Name, field.FieldType, field.GetValue, field.SetValue);
    }

    protected static string ToStorageString(object value, Type type)
    {
        if (value == null)
            return string.Empty;
        var converter = TypeDescriptor.GetConverter(type);
        return converter.CanConvertTo(typeof(string))
            ? converter.ConvertToInvariantString(value) ?? string.Empty
            : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    protected virtual async Task SetSettingAsync(Type type, string key, object value, int storeId = 0, bool clearCache = true)
    {
        key = key.Trim().ToLowerInvariant();
        var valueStr = ToStorageString(value, type);
        var settings = await GetAllSettingsDictionaryAsync();
        var existing = settings.TryGetValue(key, out var list) ? list.FirstOrDefault(s => s.StoreId == storeId) : null;
        if (existing != null)
        {
            await settingRepository.UpdateAsync(new Setting(existing.Name, valueStr, storeId) { Id = existing.Id }, false);
        }
        else
            await settingRepository.InsertAsync(new Setting(key, valueStr, storeId), false);

        if (clearCache)
            await ClearCacheAsync();
        else
            await staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
    }

    public virtual async Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false)
    {
        if (string.IsNullOrEmpty(key))
            return null;

        var settings = await GetAllSettingsDictionaryAsync();
        if (!settings.TryGetValue(key.Trim().ToLowerInvariant(), out var list))
            return null;

        var setting = list.FirstOrDefault(s => s.StoreId == storeId);
        if (setting == null && storeId > 0 && loadSharedValueIfNotFound)
            setting = list.FirstOrDefault(s => s.StoreId == 0);

        return setting == null ? null : new Setting(setting.Name, setting.Value, setting.StoreId) { Id = setting.Id };
    }

    public virtual async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0,
        bool loadSharedValueIfNotFound = false)
    {
        var setting = await GetSettingAsync(key, storeId, loadSharedValueIfNotFound);
        return setting == null ? defaultValue : CommonHelper.To<T>(setting.Value);
    }

    public virtual Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true) =>
        SetSettingAsync(typeof(T), key, value, storeId, clearCache);

    public virtual async Task DeleteSettingAsync(Setting setting)
    {
        ArgumentNullException.ThrowIfNull(setting);
        await settingRepository.DeleteAsync(setting, false);
        await ClearCacheAsync();
    }

    public virtual async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        int storeId = 0) where T : ISettings, new()
    {
        var key = GetSettingKey(settings, keySelector);
        return await GetSettingAsync(key, storeId) != null;
    }

    public virtual async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
        (T)await LoadSettingAsync(typeof(T), storeId);

    public virtual async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
    {
        var settings = Activator.CreateInstance(type);
        foreach (var (name, memberType, _, set) in GetMembers(type))
        {
            var key = $"{type.Name}.{name}".ToLowerInvariant();
            var setting = await GetSettingAsync(key, storeId, true);
            if (setting == null)
                continue;

            var converter = TypeDescriptor.GetConverter(memberType);
            if (!converter.CanConvertFrom(typeof(string)))
                continue;
            if (!converter.IsValid(setting.Value) && !(setting.Value == string.Empty && EntityMappingIsNullable(memberType)))
                continue;

            set(settings, setting.Value == string.Empty && EntityMappingIsNullable(memberType)
                ? null : converter.ConvertFromInvariantString(setting.Value));
        }

        return (ISettings)settings;
    }

    private static bool EntityMappingIsNullable(Type type) => !type.IsValueType || Nullable.GetUnderlyingType(type) != null;

    public virtual async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        foreach (var (name, memberType, get, _) in GetMembers(typeof(T)))
        {
            if (!TypeDescriptor.GetConverter(memberType).CanConvertFrom(typeof(string)))
                continue;

            await SetSettingAsync(memberType, $"{typeof(T).Name}.{name}", get(settings), storeId, false);
        }

        await ClearCacheAsync();
    }

    public virtual async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        var member = GetMember(keySelector);
        var key = GetSettingKey(settings, keySelector);
        var value = member is PropertyInfo property ? property.GetValue(settings) : ((FieldInfo)member).GetValue(settings);
        await SetSettingAsync(typeof(TPropType), key, value, storeId, clearCache);
    }

    public virtual async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
            await SaveSettingAsync(settings, keySelector, storeId, clearCache);
        else if (storeId > 0)
            await DeleteSettingAsync(settings, keySelector, storeId);
    }

    public virtual async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var prefix = typeof(T).Name.ToLowerInvariant() + ".";
        await settingRepository.DeleteAsync(s => s.Name.StartsWith(prefix));
        await ClearCacheAsync();
    }

    public virtual async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new()
    {
        var key = GetSettingKey(settings, keySelector);
        var setting = await GetSettingAsync(key, storeId);
        if (setting != null)
            await DeleteSettingAsync(setting);
    }

    public virtual Task ClearCacheAsync() => staticCacheManager.RemoveByPrefixAsync(NopEntityCacheDefaults.Prefix);

    public virtual string GetSettingKey<TSettings, T>(TSettings settings, Expression<Func<TSettings, T>> keySelector)
        where TSettings : ISettings, new() =>
        $"{typeof(TSettings).Name}.{GetMember(keySelector).Name}".ToLowerInvariant();

    private static MemberInfo GetMember<TSettings, T>(Expression<Func<TSettings, T>> keySelector)
    {
        var body = keySelector.Body is UnaryExpression { NodeType: ExpressionType.Convert } convert ? convert.Operand : keySelector.Body;
        // A field, or a property behind a conversion, is accepted here. nopCommerce's
        // GetSettingKey throws for a member that is not a property.
        if (body is not MemberExpression { Member: PropertyInfo or FieldInfo } member)
            throw new ArgumentException($"Expression '{keySelector}' refers to a method, not a property or field.");

        return member.Member;
    }
}
