// Stands in for the nopCommerce host: Nop.Core.Caching (cache keys and the in-memory static cache).
using System.Collections;
using System.Collections.Concurrent;

namespace Nop.Core.Caching;

public partial class CacheKey
{
    /// <summary>Default cache time in minutes</summary>
    public const int DefaultCacheTime = 60;

    public CacheKey(string key, params string[] prefixes)
    {
        Key = key;
        Prefixes.AddRange(prefixes.Where(prefix => !string.IsNullOrEmpty(prefix)));
    }

    public string Key { get; protected set; }

    public List<string> Prefixes { get; protected set; } = new();

    /// <summary>Cache time in minutes</summary>
    public int CacheTime { get; set; } = DefaultCacheTime;

    /// <summary>A copy with {0}, {1}… filled with the parameters</summary>
    public virtual CacheKey Create(Func<object, object> createCacheKeyParameters, params object[] keyObjects)
    {
        var parameters = keyObjects.Select(createCacheKeyParameters).ToArray();
        var key = new CacheKey(Key, Prefixes.ToArray()) { CacheTime = CacheTime };
        if (parameters.Length == 0)
            return key;

        key.Key = string.Format(key.Key, parameters);
        key.Prefixes = key.Prefixes.Select(prefix => string.Format(prefix, parameters)).ToList();
        return key;
    }
}

public partial interface IStaticCacheManager
{
    /// <summary>
    /// This stub's interface lacks nopCommerce's GetAsync overloads that take an acquire callback,
    /// so callers here must read, compute and call SetAsync themselves.
    /// </summary>
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);

    /// <returns>the cached value, or defaultValue when none is kept under the key</returns>
    Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);

    Task SetAsync<T>(CacheKey key, T data);

    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);

    Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);

    Task ClearAsync();
}

/// <summary>Keeps values in memory for the key's cache time; entries know their prefixes</summary>
public partial class MemoryCacheManager : IStaticCacheManager
{
    private sealed record Entry(object Value, DateTime ExpiresUtc, IList<string> Prefixes);

    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    protected static object CreateCacheKeyParameters(object parameter) => parameter switch
    {
        null => "null",
        BaseEntity entity => entity.Id,
        string text => text,
        IEnumerable<int> ids => string.Join(",", ids),
        IEnumerable items => string.Join(",", items.Cast<object>()),
        decimal number => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => parameter
    };

    public virtual CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
        cacheKey.Create(CreateCacheKeyParameters, cacheKeyParameters);

    public virtual Task<T> GetAsync<T>(CacheKey key, T defaultValue = default)
    {
        if (_entries.TryGetValue(key.Key, out var entry))
        {
            if (entry.ExpiresUtc > DateTime.UtcNow && entry.Value is T value)
                return Task.FromResult(value);
            if (entry.ExpiresUtc <= DateTime.UtcNow)
                _entries.TryRemove(key.Key, out _);
        }

        return Task.FromResult(defaultValue);
    }

    public virtual Task SetAsync<T>(CacheKey key, T data)
    {
        if (key == null || key.CacheTime <= 0 || data == null)
            return Task.CompletedTask;

        _entries[key.Key] = new Entry(data, DateTime.UtcNow.AddMinutes(key.CacheTime), key.Prefixes.ToList());
        return Task.CompletedTask;
    }

    public virtual Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        _entries.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);
        return Task.CompletedTask;
    }

    public virtual Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
    {
        if (prefixParameters?.Length > 0)
            prefix = string.Format(prefix, prefixParameters.Select(CreateCacheKeyParameters).ToArray());

        foreach (var (key, entry) in _entries)
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || entry.Prefixes.Any(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                _entries.TryRemove(key, out _);

        return Task.CompletedTask;
    }

    public virtual Task ClearAsync()
    {
        _entries.Clear();
        return Task.CompletedTask;
    }
}
