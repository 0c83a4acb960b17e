/*
 * Contract for the stored sync state: one SageOrderSync record per order for invoice and payment
 * upload, and SageRefundSync records that an order can have several of. The due queries take the
 * current UTC time and a batch size from the caller, so the time used and the batch size are under
 * the scheduler's control. GetOrCreateAsync returns an order's existing record or makes one with
 * the given status and source.
 */
using System;
using System.Collections.Generic;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

public interface ISageOrderSyncService
{
    Task<SageOrderSync?> GetByOrderIdAsync(int orderId);
    Task<IList<SageOrderSync>> GetByOrderIdsAsync(int[] orderIds);
    Task<SageOrderSync?> GetByIdAsync(int id);
    Task UpdateAsync(SageOrderSync record);
    /// <summary>
    /// Filters are nullable and skipped when null; the default page size returns all matches in one
    /// page.
    /// </summary>
    Task<IPagedList<SageOrderSync>> SearchAsync(int? storeId = null, int? statusId = null, int? paymentStatusId = null, int? orderId = null, string? invoiceText = null, int pageIndex = 0, int pageSize = int.MaxValue);

    /// <summary>
    /// Returns at most batchSize records for the store that are due at utcNow.
    /// </summary>
    Task<IList<SageOrderSync>> GetDueAsync(int storeId, DateTime utcNow, int batchSize);
    Task<IList<SageOrderSync>> GetDuePaymentsAsync(int storeId, DateTime utcNow, int batchSize);
    /// <summary>
    /// Returns how many payment entries were queued, at most batchSize per call.
    /// </summary>
    Task<int> QueueMissingPaymentsAsync(int storeId, int batchSize);
    Task<SageOrderSync> GetOrCreateAsync(Order order, SageSyncStatus initialStatus, UploadSource source);

    Task<IList<SageRefundSync>> GetRefundsByOrderIdAsync(int orderId);
    Task<IList<SageRefundSync>> GetRefundsByOrderIdsAsync(int[] orderIds);
    Task<SageRefundSync?> GetRefundByIdAsync(int id);
    Task InsertRefundAsync(SageRefundSync refund);
    Task UpdateRefundAsync(SageRefundSync refund);
    Task<IList<SageRefundSync>> GetDueRefundsAsync(int storeId, DateTime utcNow, int batchSize);
}
