/*
 * Contract for writing, searching, counting and deleting SageLog entries. Settings are passed to
 * LogAsync with each entry.
 */
using System;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Nop.Core;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

public interface ISageLogService
{
    /// <summary>
    /// orderId defaults to 0 and sku to null when an entry is not about a given order or item.
    /// </summary>
    Task LogAsync(SageAccountingSettings settings, int storeId, SageLogType logType, SageLogLevel logLevel, string message, string? details = null, int orderId = 0, string? sku = null);
    /// <summary>
    /// Every filter is nullable and left out when null; pageSize defaults to int.MaxValue, so one
    /// page returns every match.
    /// </summary>
    Task<IPagedList<SageLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null, int? storeId = null, int? logTypeId = null,
        int? logLevelId = null, int? orderId = null, string? searchText = null, int pageIndex = 0, int pageSize = int.MaxValue);
    Task<int> CountByOrderAsync(int orderId);
    Task<SageLog?> GetByIdAsync(int id);
    Task DeleteAsync(SageLog logItem);
    Task DeleteAsync(int[] ids);
    Task ClearAsync();
    Task DeleteOldRecordsAsync();
}
