/*
 * Collects recent order lines that already reduce stock in nopCommerce but are not yet counted by
 * the accounting system, so the stock download can subtract them from the downloaded figures. It
 * returns, per product id, each line's attribute XML and quantity, and leaves the match against
 * attribute combinations to GetQuantityNotInSageAsync.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Microsoft.Extensions.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Vendors;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

public partial class SageAccountingService : ISageAccountingService
{
    public async Task<Dictionary<int, List<(string AttributesXml, int Quantity)>>> GetQuantitiesNotInSageAsync()
    {
        var cancelledId = (int)OrderStatus.Cancelled;
        var uploadedId = (int)SageSyncStatus.Uploaded;
        // Only orders created in the last 30 days are considered; older open orders are not
        // subtracted at all.
        var createdFromUtc = DateTime.UtcNow.AddDays(-30);

        // An order is left out when it is deleted, cancelled, or has an uploaded sync record whose
        // invoice is unpaid, part paid or paid; an uploaded record with any other invoice status
        // still lets its lines count.
        var orderLines = await _orderItemRepository.Table
            .Join(_orderRepository.Table,
                orderItem => orderItem.OrderId,
                order => order.Id,
                (orderItem, order) => new { orderItem, order })
            .Where(x => !x.order.Deleted
                        && x.order.OrderStatusId != cancelledId
                        && x.order.CreatedOnUtc >= createdFromUtc
                        && !_orderSyncRepository.Table.Any(sync => sync.OrderId == x.order.Id
                                                                       && sync.StatusId == uploadedId
                                                                       && (sync.InvoiceStatus == SageAccountingDefaults.StatusUnpaid
                                                                           || sync.InvoiceStatus == SageAccountingDefaults.StatusPartPaid
                                                                           || sync.InvoiceStatus == SageAccountingDefaults.StatusPaid)))
            .Select(x => new { x.orderItem.ProductId, x.orderItem.AttributesXml, x.orderItem.Quantity })
            .ToListAsync();

        // Grouping runs in memory after the query; lines of one product stay separate because
        // their attributes can differ.
        return orderLines
            .GroupBy(line => line.ProductId)
            .ToDictionary(group => group.Key,
                group => group.Select(line => (line.AttributesXml, line.Quantity)).ToList());
    }
}
