/*
 * Keeps named text values per store in a repository and falls back from a store's own row to the
 * shared store 0 row when asked. Reads go through GetOrMoveRecordAsync, which copies a matching
 * setting into a new row when no row exists yet. Writes go through SaveTextAsync, which inserts or
 * updates and treats a failed insert as a concurrent one by re-reading. Removal stores a null
 * Value instead of deleting the row, and such a row counts as having no own value.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Nop.Core;
using Nop.Core.Domain.Configuration;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// SageAccountingStateService
/// </summary>
public class SageAccountingStateService : ISageAccountingStateService
{
    private readonly IRepository<SageAccountingState> _stateRepository;
    private readonly ISettingService _settingService;

    public SageAccountingStateService(IRepository<SageAccountingState> stateRepository, ISettingService settingService)
    {
        _stateRepository = stateRepository;
        _settingService  = settingService;
    }

    // -----------------------------------------------------------------

    protected static string CheckName(string name)
    {
        // Callers use the trimmed result as the lookup key, so " rate " and "rate" reach the same
        // row.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException(@"Must not be null, empty or whitespace.", nameof(name));

        name = name.Trim();
        // The length limit applies after trimming, so surrounding spaces do not count.
        if (name.Length > SageAccountingDefaults.MaxStateNameLength)
            throw new ArgumentException($@"Must not exceed {SageAccountingDefaults.MaxStateNameLength} chars.", nameof(name));

        return name;
    }

    protected virtual async Task<SageAccountingState> GetRecordAsync(string name, int storeId)
    {
        return await _stateRepository.Table
            .FirstOrDefaultAsync(s => s.Name == name && s.StoreId == storeId);
    }

    protected virtual async Task<SageAccountingState> GetOrMoveRecordAsync(string name, int storeId)
    {
        var existing = await GetRecordAsync(name, storeId);
        if (existing != null)
            return existing;

        // A missing setting yields null, which callers read as no value for this name and store.
        var setting = await _settingService.GetSettingAsync($@"MelveVo.SageAccounting.SageAccountingState.{name}", storeId, false);
        if (setting == null)
            return null;

        var record = new SageAccountingState
        {
            StoreId      = storeId,
            Name         = name,
            Value        = setting.Value ?? string.Empty,
            UpdatedOnUtc = DateTime.UtcNow
        };

        try
        {
            await _stateRepository.InsertAsync(record, false);
        }
        catch
        {
            // A failed insert is taken as another request having inserted the same name and store
            // first; if no row can be read back, a NopException replaces the original error.
            existing = await GetRecordAsync(name, storeId);
            if (existing == null)
                throw new NopException($"SageAccountingState record not found after concurrent insert attempt. Name: '{name}', StoreId: {storeId}.");

            record = existing;
        }

        return record;
    }

    protected static string ConvertToText<T>(T value)
    {
        if (value == null)
            return null;

        if (value is string textValue)
            return textValue;

        // Non-string values use invariant culture, so 1.5m is stored as "1.5" whatever the current
        // culture is.
        return TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value);
    }

    protected virtual async Task SaveTextAsync(string name, string value, int storeId)
    {
        name = CheckName(name);

        var record = await GetRecordAsync(name, storeId);
        if (record == null)
        {
            record = new SageAccountingState { StoreId = storeId, Name = name, Value = value, UpdatedOnUtc = DateTime.UtcNow };
            try
            {
                await _stateRepository.InsertAsync(record, false);
                return;
            }
            catch
            {
                record = await GetRecordAsync(name, storeId);
                if (record == null)
                    throw new NopException($"SageAccountingState record not found after concurrent insert attempt. Name: '{name}', StoreId: {storeId}.");
            }
        }

        // Ordinal equality, which also holds for null against null, skips unchanged writes so
        // UpdatedOnUtc moves only on real changes.
        if (string.Equals(record.Value, value, StringComparison.Ordinal))
            return;

        record.Value        = value;
        record.UpdatedOnUtc = DateTime.UtcNow;
        await _stateRepository.UpdateAsync(record, false);
    }

    // -----------------------------------------------------------------

    public virtual async Task<string> GetValueAsync(string name, int storeId, bool loadSharedValueIfNotFound = true)
    {
        name = CheckName(name);

        var record = await GetOrMoveRecordAsync(name, storeId);
        // A null Value means removed or never set; only then, and only for storeId above 0 with
        // the flag set, is store 0 consulted.
        if (record?.Value != null)
            return record.Value;

        if (storeId > 0 && loadSharedValueIfNotFound)
        {
            var sharedRecord = await GetOrMoveRecordAsync(name, 0);
            return sharedRecord?.Value;
        }

        return null;
    }

    public virtual async Task<T> GetValueAsync<T>(string name, int storeId, T defaultValue = default, bool loadSharedValueIfNotFound = true)
    {
        var value = await GetValueAsync(name, storeId, loadSharedValueIfNotFound);

        if (value == null)
            return defaultValue;

        // Stored text is converted back to T here; null has already returned defaultValue.
        return CommonHelper.To<T>(value);
    }

    public virtual async Task<bool> HasOwnValueAsync(string name, int storeId)
    {
        name = CheckName(name);

        var record = await GetOrMoveRecordAsync(name, storeId);

        return record?.Value != null;
    }

    public virtual async Task SetValueAsync<T>(string name, T value, int storeId)
    {
        // A null value is stored as an empty string, so it still counts as an own value, unlike
        // RemoveValueAsync.
        await SaveTextAsync(name, ConvertToText(value) ?? string.Empty, storeId);
    }

    public virtual async Task RemoveValueAsync(string name, int storeId)
    {
        // Keeping the row with a null Value also stops GetOrMoveRecordAsync from copying the
        // setting back in later.
        await SaveTextAsync(name, null, storeId);
    }
}
