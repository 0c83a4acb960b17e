using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Configuration;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.SageAccounting.Tests;

public class NopDataTests
{
    [Fact]
    public async Task PluginTablesFromMigrations_RoundTripThroughRepositoryAndSettings()
    {
        var file = Path.Combine(Path.GetTempPath(), $"nop-data-{Guid.NewGuid():N}.db");
        await using var services = new ServiceCollection().AddNopStandIn(file).BuildServiceProvider();
        await services.InitializeNopStandInAsync();
        var migrations = services.GetRequiredService<IMigrationManager>();
        migrations.ApplyUpMigrations(typeof(SageOrderSync).Assembly);

        using var scope = services.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<IRepository<SageOrderSync>>();
        var due = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        await repository.InsertAsync([
            new SageOrderSync { OrderId = 1, Status = SageSyncStatus.Failed, InvoiceTotal = 12.3456m, NextAttemptOnUtc = due, UpdatedOnUtc = due },
            new SageOrderSync { OrderId = 2, Status = SageSyncStatus.Failed, NextAttemptOnUtc = due.AddDays(2), UpdatedOnUtc = due }
        ], false);

        var found = await repository.Table
            .Where(r => r.StatusId == (int)SageSyncStatus.Failed && (r.NextAttemptOnUtc == null || r.NextAttemptOnUtc <= due.AddHours(1)))
            .ToListAsync();
        var record = Assert.Single(found);
        Assert.Equal((1, 12.3456m, due, null), (record.OrderId, record.InvoiceTotal, record.NextAttemptOnUtc!.Value, record.LastError));

        // orders searched as the export scan does: status filters, date, paging; joined with the sync table
        var orders = scope.ServiceProvider.GetRequiredService<IRepository<Order>>();
        foreach (var (orderStatus, paymentStatus, created) in new[] { (OrderStatus.Processing, PaymentStatus.Paid, due),
                     (OrderStatus.Cancelled, PaymentStatus.Paid, due), (OrderStatus.Pending, PaymentStatus.Pending, due.AddDays(-1)),
                     (OrderStatus.Complete, PaymentStatus.Paid, due.AddMinutes(1)) })
            await orders.InsertAsync(new Order { StoreId = 1, OrderStatus = orderStatus, PaymentStatus = paymentStatus, CreatedOnUtc = created });
        var page = await scope.ServiceProvider.GetRequiredService<IOrderService>().SearchOrdersAsync(storeId: 1, createdFromUtc: due,
            osIds: [(int)OrderStatus.Processing, (int)OrderStatus.Complete], psIds: [(int)PaymentStatus.Paid], pageIndex: 0, pageSize: 1);
        Assert.Equal((2, true, OrderStatus.Complete), (page.TotalCount, page.HasNextPage, page.Single().OrderStatus));
        var joined = await (from o in orders.Table
            join r in repository.Table on o.Id equals r.OrderId
            where !repository.Table.Any(x => x.OrderId == o.Id && x.StatusId != (int)SageSyncStatus.Failed)
            select new { o.Id, r.InvoiceTotal }).ToListAsync();
        Assert.Equal(2, joined.Count);

        var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
        await settingService.SaveSettingAsync(new TaxSettings { TaxBasedOn = TaxBasedOn.ShippingAddress, ShippingTaxClassId = 3 }, 2);
        var settings = await settingService.LoadSettingAsync<TaxSettings>(2);
        Assert.Equal((TaxBasedOn.ShippingAddress, 3), (settings.TaxBasedOn, settings.ShippingTaxClassId));

        migrations.ApplyDownMigrations(typeof(SageOrderSync).Assembly);
        await Assert.ThrowsAnyAsync<Exception>(() => scope.ServiceProvider.GetRequiredService<IRepository<SageLog>>().Table.ToListAsync());
    }
}
