/*
 * Exercises the plug-in's data services against a real host. A class fixture starts the host once
 * on its own temp SQLite file. Each test opens a fresh DI scope through UseAsync, writes rows
 * straight through repositories or the services, then checks what the services' queries return.
 * The tests cover which order, payment and refund sync records count as due, the queueing of
 * missing payments, log-level filtering, detail truncation and retention, and the precedence of
 * tax mappings. All tests share one database, so each works in its own store id, and the
 * tax-mapping test empties its table first.
 */
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.SageAccounting.Tests;

/// <summary>The host on a temp SQLite file, the plug-in installed by its first start.</summary>
public sealed class DataServicesHost : IAsyncLifetime
{
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;

    public Task InitializeAsync()
    {
        // A new file per fixture keeps these rows apart from any other host the run starts.
        var dataFile = Path.Combine(Path.GetTempPath(), $"nophost-data-services-{Guid.NewGuid():N}.db");
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host
            .UseSetting("Host:DataFile", dataFile).UseSetting("SageApi:Enabled", "false"));
        // Creating a client is what starts the host, so the plug-in is installed before any test
        // asks for a service.
        Factory.CreateClient();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await Factory.DisposeAsync();
}

public class DataServicesTests(DataServicesHost host) : IClassFixture<DataServicesHost>
{
    /// <summary>
    /// A fixed instant, so due times can be placed a few seconds either side of the query time.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Each call gets its own scope, so scoped services such as repositories and settings are not
    /// reused between calls; the scope is disposed only after the action's task completes.
    /// </summary>
    private async Task<T> UseAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = host.Factory.Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    /// <summary>
    /// Inserts a sync record through the repository, not the service; an orderId of 0 picks a
    /// random order id from 100000 upward.
    /// </summary>
    private static async Task<SageOrderSync> AddSyncAsync(IServiceProvider services, int storeId, SageSyncStatus status,
        DateTime? nextAttemptOnUtc, SagePaymentStatus paymentStatus = SagePaymentStatus.None, string? invoiceId = null, int orderId = 0)
    {
        var record = new SageOrderSync
        {
            OrderId = orderId > 0 ? orderId : Random.Shared.Next(100000, int.MaxValue), StoreId = storeId, Status = status,
            PaymentStatus = paymentStatus, InvoiceId = invoiceId, NextAttemptOnUtc = nextAttemptOnUtc, UpdatedOnUtc = Now
        };
        await services.GetRequiredService<IRepository<SageOrderSync>>().InsertAsync(record);
        return record;
    }

    /// <summary>
    /// Due means Pending or Failed, in the given store, with no next-attempt time or one at or
    /// before Now. Here a null time, a time equal to Now and one five minutes earlier qualify. A
    /// time one second after Now does not, and neither do the four other statuses or store 902.
    /// </summary>
    [Fact]
    public async Task DueQueriesTakePendingAndFailedRecordsDueByNowUpToTheBatchSize() => await UseAsync(async services =>
    {
        var sync = services.GetRequiredService<ISageOrderSyncService>();
        const int store = 901;
        var due = new[]
        {
            await AddSyncAsync(services, store, SageSyncStatus.Pending, null),
            await AddSyncAsync(services, store, SageSyncStatus.Failed, Now),
            await AddSyncAsync(services, store, SageSyncStatus.Pending, Now.AddMinutes(-5))
        };
        // One second past Now is not yet due.
        await AddSyncAsync(services, store, SageSyncStatus.Pending, Now.AddSeconds(1));
        foreach (var status in new[] { SageSyncStatus.Uploaded, SageSyncStatus.Abandoned, SageSyncStatus.Skipped, SageSyncStatus.Voided })
            await AddSyncAsync(services, store, status, null);
        await AddSyncAsync(services, store + 1, SageSyncStatus.Pending, null);

        // Ids are sorted on both sides because the query's order is not asserted.
        Assert.Equal(due.Select(r => r.Id).Order(), (await sync.GetDueAsync(store, Now, 50)).Select(r => r.Id).Order());
        // A batch size of 2 caps the three due records at two.
        Assert.Equal(2, (await sync.GetDueAsync(store, Now, 2)).Count);

        // payments: uploaded records whose payment is pending or failed, by the same time rule
        var payment = await AddSyncAsync(services, store, SageSyncStatus.Uploaded, Now, SagePaymentStatus.Failed, "inv-1");
        // Due one second after Now, so left out.
        await AddSyncAsync(services, store, SageSyncStatus.Uploaded, Now.AddSeconds(1), SagePaymentStatus.Pending, "inv-2");
        // Payment already Created, so left out.
        await AddSyncAsync(services, store, SageSyncStatus.Uploaded, null, SagePaymentStatus.Created, "inv-3");
        // Payment is Pending but the record itself is Failed, not Uploaded, so left out.
        await AddSyncAsync(services, store, SageSyncStatus.Failed, null, SagePaymentStatus.Pending);
        // Only the Uploaded record whose Failed payment is due at Now remains.
        Assert.Equal(new[] { payment.Id }, (await sync.GetDuePaymentsAsync(store, Now, 50)).Select(r => r.Id));

        // refunds
        var refunds = services.GetRequiredService<IRepository<SageRefundSync>>();
        // Refunds follow the same time rule: Failed at Now is due, Pending at Now plus one second
        // is not, and the Created refund with no time is not either.
        var dueRefund = new SageRefundSync { OrderId = 1, StoreId = store, Status = SageRefundStatus.Failed, NextAttemptOnUtc = Now, CreatedOnUtc = Now, UpdatedOnUtc = Now };
        await sync.InsertRefundAsync(dueRefund);
        await sync.InsertRefundAsync(new SageRefundSync { OrderId = 1, StoreId = store, Status = SageRefundStatus.Pending, NextAttemptOnUtc = Now.AddSeconds(1), CreatedOnUtc = Now, UpdatedOnUtc = Now });
        await sync.InsertRefundAsync(new SageRefundSync { OrderId = 1, StoreId = store, Status = SageRefundStatus.Created, CreatedOnUtc = Now, UpdatedOnUtc = Now });
        Assert.Equal(new[] { dueRefund.Id }, (await sync.GetDueRefundsAsync(store, Now, 50)).Select(r => r.Id));
        // UseAsync needs a result type, so each test returns 0.
        return 0;
    });

    /// <summary>
    /// Six uploaded orders are set up. Three are Paid or PartiallyRefunded with no payment id and
    /// payment status None, so they owe a payment. One Paid record carries the PaymentNotRequired
    /// marker as its payment id, one order is still Pending, and one already has a Created payment.
    /// With a batch of 2, successive calls queue the three owed records as 2, then 1, then 0, so a
    /// queued record is not picked again.
    /// </summary>
    [Fact]
    public async Task QueueMissingPaymentsQueuesPaidUploadedOrdersOnlyAndLeavesTheSentinelAlone() => await UseAsync(async services =>
    {
        var sync = services.GetRequiredService<ISageOrderSyncService>();
        var orders = services.GetRequiredService<IRepository<Order>>();
        const int store = 911;

        // Inserts a real order so the service can read its payment status, then an Uploaded sync
        // record linked to it; PaymentId is set afterwards through UpdateAsync because
        // AddSyncAsync takes no payment id.
        async Task<SageOrderSync> AddAsync(PaymentStatus orderPayment, string? paymentId = null, SagePaymentStatus paymentStatus = SagePaymentStatus.None)
        {
            var order = new Order { StoreId = store, PaymentStatus = orderPayment, CreatedOnUtc = Now, CustomOrderNumber = "T" };
            await orders.InsertAsync(order);
            var record = await AddSyncAsync(services, store, SageSyncStatus.Uploaded, null, paymentStatus, "inv", order.Id);
            record.PaymentId = paymentId;
            await sync.UpdateAsync(record);
            return record;
        }

        var owed = new[] { await AddAsync(PaymentStatus.Paid), await AddAsync(PaymentStatus.PartiallyRefunded), await AddAsync(PaymentStatus.Paid) };
        var sentinel = await AddAsync(PaymentStatus.Paid, SageAccountingDefaults.PaymentNotRequired);
        await AddAsync(PaymentStatus.Pending);
        await AddAsync(PaymentStatus.Paid, "pay-1", SagePaymentStatus.Created);

        Assert.Equal(2, await sync.QueueMissingPaymentsAsync(store, 2));
        Assert.Equal(1, await sync.QueueMissingPaymentsAsync(store, 2));
        Assert.Equal(0, await sync.QueueMissingPaymentsAsync(store, 2));
        // Each owed record ends with payment status Pending.
        foreach (var record in owed)
            Assert.Equal(SagePaymentStatus.Pending, (await sync.GetByIdAsync(record.Id))!.PaymentStatus);
        // The marker record keeps None.
        Assert.Equal(SagePaymentStatus.None, (await sync.GetByIdAsync(sentinel.Id))!.PaymentStatus);
        return 0;
    });

    /// <summary>
    /// Every LogMode is paired with every SageLogLevel, and each message names its mode, so the
    /// saved rows show what each mode lets through. All is expected to keep three rows,
    /// WarningsAndErrors keeps Warning and Error, and ErrorsOnly keeps Error alone. Details ten
    /// characters longer than MaxLoggedDetailsLength must come back cut to exactly that length.
    /// </summary>
    [Fact]
    public async Task LogModeFiltersLevelsAndDetailsAreCut() => await UseAsync(async services =>
    {
        var log = services.GetRequiredService<ISageLogService>();
        const int store = 921;
        foreach (var mode in Enum.GetValues<IntegrationLogMode>())
            foreach (var level in Enum.GetValues<SageLogLevel>())
                await log.LogAsync(new SageAccountingSettings { LogMode = mode }, store, SageLogType.Payment, level, $"{mode}", orderId: 7);

        var written = await log.SearchAsync(storeId: store);
        Assert.Equal(3, written.Count(l => l.Message == nameof(IntegrationLogMode.All)));
        // Level ids are sorted because the search order is not asserted.
        Assert.Equal(new[] { (int)SageLogLevel.Warning, (int)SageLogLevel.Error },
            written.Where(l => l.Message == nameof(IntegrationLogMode.WarningsAndErrors)).Select(l => l.LogLevelId).Order());
        Assert.Equal(new[] { (int)SageLogLevel.Error },
            written.Where(l => l.Message == nameof(IntegrationLogMode.ErrorsOnly)).Select(l => l.LogLevelId));

        // Default settings must let this Error entry through, since the Single below needs exactly
        // one "long" row.
        await log.LogAsync(new SageAccountingSettings(), store, SageLogType.Payment, SageLogLevel.Error, "long",
            new string('x', SageAccountingDefaults.MaxLoggedDetailsLength + 10));
        var details = (await log.SearchAsync(storeId: store, searchText: "long")).Single().Details;
        Assert.Equal(SageAccountingDefaults.MaxLoggedDetailsLength, details.Length);
        return 0;
    });

    /// <summary>
    /// Retention of 7 days is saved first. A log one minute older than seven days is then deleted
    /// and one a minute younger stays; store 931 keeps other logs out of the search.
    /// </summary>
    [Fact]
    public async Task DeleteOldRecordsKeepsTheRetentionDays() => await UseAsync(async services =>
    {
        var log = services.GetRequiredService<ISageLogService>();
        var settingService = services.GetRequiredService<ISettingService>();
        // Loading, changing and saving the settings object writes the retention to the database
        // before the deletion runs.
        var settings = await settingService.LoadSettingAsync<SageAccountingSettings>();
        settings.LogRetentionDays = 7;
        await settingService.SaveSettingAsync(settings);

        var repository = services.GetRequiredService<IRepository<SageLog>>();
        var old = new SageLog { StoreId = 931, Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-7).AddMinutes(-1) };
        var kept = new SageLog { StoreId = 931, Message = "kept", CreatedOnUtc = DateTime.UtcNow.AddDays(-7).AddMinutes(1) };
        await repository.InsertAsync(old);
        await repository.InsertAsync(kept);

        await log.DeleteOldRecordsAsync();
        Assert.Equal(new[] { "kept" }, (await log.SearchAsync(storeId: 931)).Select(l => l.Message));
        return 0;
    });

    /// <summary>
    /// Zero in a mapping's store, country, state or tax category matches any value. Query (1,1,2,5)
    /// finds the store-1 mapping ahead of the state one. For store 2, (1,2,5) falls to the state
    /// mapping, state 3 falls to the country mapping, and country 9 falls to the two category-5
    /// mappings, where DisplayOrder 0 beats 1. Category 0 leaves only "any". "other category" never
    /// matches because category 6 is never asked for. Once "any" is deleted, Resolve returns null.
    /// </summary>
    [Fact]
    public async Task ResolveTakesTheMostSpecificMappingThenDisplayOrderAndNullWhenNoneApplies() => await UseAsync(async services =>
    {
        var taxMappings = services.GetRequiredService<ISageTaxMappingService>();
        // Mappings left by the install or other code would take part in the resolution, so the
        // table is emptied first.
        foreach (var existing in await taxMappings.GetAllAsync())
            await taxMappings.DeleteAsync(existing);

        async Task<SageTaxMapping> AddAsync(string name, int store, int country, int state, int taxCategory, int displayOrder = 0)
        {
            var mapping = new SageTaxMapping { TaxName = name, StoreId = store, CountryId = country, StateProvinceId = state, TaxCategoryId = taxCategory, DisplayOrder = displayOrder };
            await taxMappings.InsertAsync(mapping);
            return mapping;
        }

        var any = await AddAsync("any", 0, 0, 0, 0);
        await AddAsync("category later", 0, 0, 0, 5, 1);
        await AddAsync("category", 0, 0, 0, 5);
        await AddAsync("state", 0, 1, 2, 0);
        await AddAsync("country", 0, 1, 0, 0);
        await AddAsync("store", 1, 0, 0, 0);
        await AddAsync("other category", 1, 1, 2, 6);

        async Task<string?> ResolveAsync(int store, int country, int state, int category) =>
            (await taxMappings.ResolveAsync(store, country, state, category))?.TaxName;
        Assert.Equal("store", await ResolveAsync(1, 1, 2, 5));
        Assert.Equal("state", await ResolveAsync(2, 1, 2, 5));
        Assert.Equal("country", await ResolveAsync(2, 1, 3, 5));
        Assert.Equal("category", await ResolveAsync(2, 9, 3, 5));
        Assert.Equal("any", await ResolveAsync(2, 9, 3, 0));

        await taxMappings.DeleteAsync(any);
        Assert.Null(await ResolveAsync(2, 9, 3, 0));
        return 0;
    });
}
