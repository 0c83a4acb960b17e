/*
 * Stores, filters and prunes the Sage export log entries in one repository. Writes pass through
 * the configured log mode, so lower levels can be dropped before they are stored. The search,
 * count, delete and clear methods work on the stored rows directly, and old entries are removed by
 * age using the retention days from the settings loaded without a store.
 */
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Sage export log
/// </summary>
public class SageLogService : ISageLogService
{
    private readonly IRepository<SageLog> _logRepository;
    private readonly ISettingService _settingService;

    public SageLogService(IRepository<SageLog> logRepository, ISettingService settingService)
    {
        _logRepository = logRepository;
        _settingService = settingService;
    }

    // -----------------------------------------------------------------

    public virtual async Task LogAsync(SageAccountingSettings settings, int storeId, SageLogType logType, SageLogLevel logLevel, string message,
        string? details = null, int orderId = 0, string? sku = null)
    {
        // With warnings and errors mode, success entries are dropped; with errors only, anything
        // but an error is dropped; any other mode stores every level.
        if (settings.LogMode == IntegrationLogMode.WarningsAndErrors && logLevel == SageLogLevel.Success
            || settings.LogMode == IntegrationLogMode.ErrorsOnly && logLevel != SageLogLevel.Error)
            return;

        // Details longer than the maximum logged length are cut to it; a null stays null.
        await _logRepository.InsertAsync(new SageLog
        {
            StoreId = storeId,
            LogTypeId = (int)logType,
            LogLevelId = (int)logLevel,
            Message = message,
            Details = details == null ? null : CommonHelper.EnsureMaximumLength(details, SageAccountingDefaults.MaxLoggedDetailsLength),
            OrderId = orderId,
            Sku = sku,
            CreatedOnUtc = DateTime.UtcNow
        }, false);
    }

    /// <summary>
    /// Every given filter narrows the query; both date bounds include their ends. The default page
    /// size returns all matches in one page.
    /// </summary>
    public virtual async Task<IPagedList<SageLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null, int? storeId = null,
        int? logTypeId = null, int? logLevelId = null, int? orderId = null, string? searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _logRepository.Table;

        if (createdFromUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc >= createdFromUtc.Value);
        if (createdToUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc <= createdToUtc.Value);
        if (storeId.HasValue)
            query = query.Where(log => log.StoreId == storeId.Value);
        if (logTypeId.HasValue)
            query = query.Where(log => log.LogTypeId == logTypeId.Value);
        if (logLevelId.HasValue)
            query = query.Where(log => log.LogLevelId == logLevelId.Value);
        if (orderId.HasValue)
            query = query.Where(log => log.OrderId == orderId.Value);
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var text = searchText.Trim();
            // The trimmed text is matched as a substring of the message, the details or the SKU.
            query = query.Where(log => log.Message.Contains(text) || log.Details.Contains(text) || log.Sku.Contains(text));
        }

        // Newest entries come first, and the id breaks ties in time so the paging order stays
        // fixed.
        return await query.OrderByDescending(log => log.CreatedOnUtc).ThenByDescending(log => log.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task<int> CountByOrderAsync(int orderId)
    {
        return await _logRepository.Table.CountAsync(log => log.OrderId == orderId);
    }

    public virtual async Task<SageLog?> GetByIdAsync(int id)
    {
        return await _logRepository.GetByIdAsync(id);
    }

    public virtual async Task DeleteAsync(SageLog logItem)
    {
        await _logRepository.DeleteAsync(logItem, false);
    }

    public virtual async Task DeleteAsync(int[] ids)
    {
        // A null or empty id list returns without touching the table.
        if (ids == null || ids.Length == 0)
            return;

        await _logRepository.DeleteAsync(log => ids.Contains(log.Id));
    }

    public virtual async Task ClearAsync()
    {
        // Removes every entry of every store.
        await _logRepository.DeleteAsync(log => true);
    }

    public virtual async Task DeleteOldRecordsAsync()
    {
        // The retention is kept for all stores; 0 keeps the log.
        var settings = await _settingService.LoadSettingAsync<SageAccountingSettings>();
        if (settings.LogRetentionDays <= 0)
            return;

        // With 30 retention days, entries created more than 30 days before now are deleted.
        var olderThanUtc = DateTime.UtcNow.AddDays(-settings.LogRetentionDays);
        await _logRepository.DeleteAsync(log => log.CreatedOnUtc < olderThanUtc);
    }
}
