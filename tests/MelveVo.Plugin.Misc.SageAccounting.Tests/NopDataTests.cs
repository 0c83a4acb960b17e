using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Configuration;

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
            new SageOrderSync { OrderId = 7, Status = SageSyncStatus.Failed, InvoiceTotal = 12.3456m, NextAttemptOnUtc = due, UpdatedOnUtc = due },
            new SageOrderSync { OrderId = 8, Status = SageSyncStatus.Failed, NextAttemptOnUtc = due.AddDays(2), UpdatedOnUtc = due }
        ], false);

        var found = await repository.Table
            .Where(r => r.StatusId == (int)SageSyncStatus.Failed && (r.NextAttemptOnUtc == null || r.NextAttemptOnUtc <= due.AddHours(1)))
            .ToListAsync();
        var record = Assert.Single(found);
        Assert.Equal((7, 12.3456m, due, null), (record.OrderId, record.InvoiceTotal, record.NextAttemptOnUtc!.Value, record.LastError));

        var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
        await settingService.SaveSettingAsync(new TaxSettings { TaxBasedOn = TaxBasedOn.ShippingAddress, ShippingTaxClassId = 3 }, 2);
        var settings = await settingService.LoadSettingAsync<TaxSettings>(2);
        Assert.Equal((TaxBasedOn.ShippingAddress, 3), (settings.TaxBasedOn, settings.ShippingTaxClassId));

        migrations.ApplyDownMigrations(typeof(SageOrderSync).Assembly);
        await Assert.ThrowsAnyAsync<Exception>(() => scope.ServiceProvider.GetRequiredService<IRepository<SageLog>>().Table.ToListAsync());
    }
}
