/*
 * Keeps the Sage sync state of orders and refunds and serves it as work queues for export runs.
 * Invoice uploads, payments and refunds each have a due query. Each due query filters by store, by
 * a Pending or Failed status and by a NextAttemptOnUtc that is empty or not later than the given
 * time, and returns the oldest Id first, at most batchSize rows. Payments become due only after
 * QueueMissingPaymentsAsync moves uploaded invoices of paid orders from None to Pending.
 * GetOrCreateAsync reuses an order's record before inserting one. Every insert and update passes
 * false as nopCommerce's publishEvent flag, so no entity events fire.
 */
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Stored sync state of orders and refunds
/// </summary>
public class SageOrderSyncService : ISageOrderSyncService
{
    private readonly IRepository<SageOrderSync> _syncRepository;
    private readonly IRepository<SageRefundSync> _refundRepository;
    /// <summary>
    /// Read only by the join in QueueMissingPaymentsAsync, to check the order's deleted flag and
    /// payment status.
    /// </summary>
    private readonly IRepository<Order> _orderRepository;

    public SageOrderSyncService(IRepository<SageOrderSync> syncRepository, IRepository<SageRefundSync> refundRepository,
        IRepository<Order> orderRepository)
    {
        _syncRepository = syncRepository;
        _refundRepository = refundRepository;
        _orderRepository = orderRepository;
    }

    // -----------------------------------------------------------------

    public virtual async Task<SageOrderSync?> GetByOrderIdAsync(int orderId)
    {
        // Null when the order has no record yet, which GetOrCreateAsync takes as the cue to insert
        // one.
        return await _syncRepository.Table.FirstOrDefaultAsync(record => record.OrderId == orderId);
    }

    public virtual async Task<IList<SageOrderSync>> GetByOrderIdsAsync(int[] orderIds)
    {
        // A null or empty id list returns an empty list without querying, so no empty IN filter
        // reaches the database.
        if (orderIds == null || orderIds.Length == 0)
            return new List<SageOrderSync>();

        return await _syncRepository.Table.Where(record => orderIds.Contains(record.OrderId)).ToListAsync();
    }

    public virtual async Task<SageOrderSync?> GetByIdAsync(int id)
    {
        return await _syncRepository.GetByIdAsync(id);
    }

    public virtual async Task UpdateAsync(SageOrderSync record)
    {
        // The timestamp is set on the caller's object before saving, so the caller holds the
        // stored value afterwards.
        record.UpdatedOnUtc = DateTime.UtcNow;
        await _syncRepository.UpdateAsync(record, false);
    }

    public virtual async Task<IPagedList<SageOrderSync>> SearchAsync(int? storeId = null, int? statusId = null, int? paymentStatusId = null,
        int? orderId = null, string? invoiceText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _syncRepository.Table;

        if (storeId.HasValue)
            query = query.Where(record => record.StoreId == storeId.Value);
        if (statusId.HasValue)
            query = query.Where(record => record.StatusId == statusId.Value);
        if (paymentStatusId.HasValue)
            query = query.Where(record => record.PaymentStatusId == paymentStatusId.Value);
        if (orderId.HasValue)
            query = query.Where(record => record.OrderId == orderId.Value);
        // Filters are ANDed. The text is trimmed and matched as a substring of either the invoice
        // number or the invoice id, so " INV-12 " finds INV-120 as well as INV-12.
        if (!string.IsNullOrWhiteSpace(invoiceText))
        {
            var text = invoiceText.Trim();
            query = query.Where(record => record.InvoiceNumber.Contains(text) || record.InvoiceId.Contains(text));
        }

        // Newest orders come first, and the int.MaxValue default page size returns every match in
        // one page.
        return await query.OrderByDescending(record => record.OrderId).ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task<IList<SageOrderSync>> GetDueAsync(int storeId, DateTime utcNow, int batchSize)
    {
        // A record whose NextAttemptOnUtc is 10:05 is left out of a run at 10:00 and offered to
        // the first run at or after 10:05; an empty value is due at once.
        return await _syncRepository.Table
            .Where(record => record.StoreId == storeId
                && (record.StatusId == (int)SageSyncStatus.Pending || record.StatusId == (int)SageSyncStatus.Failed)
                && (record.NextAttemptOnUtc == null || record.NextAttemptOnUtc <= utcNow))
            .OrderBy(record => record.Id)
            .Take(batchSize)
            .ToListAsync();
    }

    public virtual async Task<IList<SageOrderSync>> GetDuePaymentsAsync(int storeId, DateTime utcNow, int batchSize)
    {
        // Only records whose invoice is Uploaded qualify, so this queue offers only payments whose
        // invoice is already in Sage; they share NextAttemptOnUtc with the invoice step.
        return await _syncRepository.Table
            .Where(record => record.StoreId == storeId && record.StatusId == (int)SageSyncStatus.Uploaded
                && (record.PaymentStatusId == (int)SagePaymentStatus.Pending || record.PaymentStatusId == (int)SagePaymentStatus.Failed)
                && (record.NextAttemptOnUtc == null || record.NextAttemptOnUtc <= utcNow))
            .OrderBy(record => record.Id)
            .Take(batchSize)
            .ToListAsync();
    }

    public virtual async Task<int> QueueMissingPaymentsAsync(int storeId, int batchSize)
    {
        // Uploaded invoices of paid orders whose payment was never queued; a PaymentId (a receipt or
        // the "not required" sentinel) means there is nothing to queue.
        var records = await (from record in _syncRepository.Table
                             join order in _orderRepository.Table on record.OrderId equals order.Id
                             where record.StoreId == storeId && record.StatusId == (int)SageSyncStatus.Uploaded
                                 && record.InvoiceId != null && record.InvoiceId != string.Empty
                                 && record.PaymentStatusId == (int)SagePaymentStatus.None
                                 && (record.PaymentId == null || record.PaymentId == string.Empty)
                                 && !order.Deleted
                                 && (order.PaymentStatusId == (int)PaymentStatus.Paid || order.PaymentStatusId == (int)PaymentStatus.PartiallyRefunded)
                             orderby record.Id
                             select record)
            .Take(batchSize)
            .ToListAsync();

        foreach (var record in records)
        {
            // Attempts and NextAttemptOnUtc are cleared so GetDuePaymentsAsync offers the payment
            // on its next call, whatever an earlier invoice retry left there.
            record.PaymentStatus = SagePaymentStatus.Pending;
            record.Attempts = 0;
            record.NextAttemptOnUtc = null;
            await UpdateAsync(record);
        }

        // The count is at most batchSize, and 0 when nothing qualified.
        return records.Count;
    }

    public virtual async Task<SageOrderSync> GetOrCreateAsync(Order order, SageSyncStatus initialStatus, UploadSource source)
    {
        var record = await GetByOrderIdAsync(order.Id);
        // An existing record is returned unchanged; initialStatus and source only shape a newly
        // inserted one.
        if (record != null)
            return record;

        record = new SageOrderSync
        {
            OrderId = order.Id,
            StoreId = order.StoreId,
            Status = initialStatus,
            PaymentStatus = SagePaymentStatus.None,
            LastSource = source,
            UpdatedOnUtc = DateTime.UtcNow
        };
        await _syncRepository.InsertAsync(record, false);

        return record;
    }

    // -----------------------------------------------------------------

    public virtual async Task<IList<SageRefundSync>> GetRefundsByOrderIdAsync(int orderId)
    {
        return await _refundRepository.Table.Where(refund => refund.OrderId == orderId).OrderBy(refund => refund.Id).ToListAsync();
    }

    public virtual async Task<IList<SageRefundSync>> GetRefundsByOrderIdsAsync(int[] orderIds)
    {
        if (orderIds == null || orderIds.Length == 0)
            return new List<SageRefundSync>();

        return await _refundRepository.Table.Where(refund => orderIds.Contains(refund.OrderId)).OrderBy(refund => refund.Id).ToListAsync();
    }

    public virtual async Task<SageRefundSync?> GetRefundByIdAsync(int id)
    {
        return await _refundRepository.GetByIdAsync(id);
    }

    public virtual async Task InsertRefundAsync(SageRefundSync refund)
    {
        // Unlike UpdateRefundAsync, this leaves UpdatedOnUtc as the caller set it.
        await _refundRepository.InsertAsync(refund, false);
    }

    public virtual async Task UpdateRefundAsync(SageRefundSync refund)
    {
        refund.UpdatedOnUtc = DateTime.UtcNow;
        await _refundRepository.UpdateAsync(refund, false);
    }

    public virtual async Task<IList<SageRefundSync>> GetDueRefundsAsync(int storeId, DateTime utcNow, int batchSize)
    {
        // Same due rule as GetDueAsync, applied to the refund statuses.
        return await _refundRepository.Table
            .Where(refund => refund.StoreId == storeId
                && (refund.StatusId == (int)SageRefundStatus.Pending || refund.StatusId == (int)SageRefundStatus.Failed)
                && (refund.NextAttemptOnUtc == null || refund.NextAttemptOnUtc <= utcNow))
            .OrderBy(refund => refund.Id)
            .Take(batchSize)
            .ToListAsync();
    }
}
