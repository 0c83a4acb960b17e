/*
 * Contract for named values stored per store. Reads can fall back to a shared value when the store
 * has none, unless the caller turns that off. HasOwnValueAsync tells whether the store has its own
 * value.
 */
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

public interface ISageAccountingStateService
{
    Task<string?> GetValueAsync(string name, int storeId, bool loadSharedValueIfNotFound = true);
    Task<T> GetValueAsync<T>(string name, int storeId, T? defaultValue = default, bool loadSharedValueIfNotFound = true);
    Task<bool> HasOwnValueAsync(string name, int storeId);
    Task SetValueAsync<T>(string name, T value, int storeId);
    Task RemoveValueAsync(string name, int storeId);
}
