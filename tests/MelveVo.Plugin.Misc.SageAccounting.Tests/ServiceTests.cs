/*
 * Tests the Sage accounting plug-in at three depths: the service's protected static rules, invoice
 * building against a shared data host, and the export task run through the admin pages of a full
 * web host. The rule tests reach those statics through a nested subclass that is never created.
 * The invoice test stores an address, products, an order and its items through repositories, then
 * checks every draft line against the order's totals. The host test scrapes the schedule-task list
 * page for a task id and anti-forgery token, posts RunNow, then checks log retention and an empty
 * export.
 */
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Events;

namespace MelveVo.Plugin.Misc.SageAccounting.Tests;

public class ServiceTests
{
    /// <summary>
    /// Reaches the service's protected rules; never constructed
    /// </summary>
    private class Rules : SageAccountingService
    {
        /// <summary>
        /// Base constructor arguments are all null because no instance is ever built; the private
        /// constructor exists only to satisfy the base signature so the static helpers compile.
        /// </summary>
        private Rules() : base(null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!) { }

        /// <summary>
        /// Settings carry only MaxUploadAttempts; the fixed "error" text lets the test check
        /// LastError, and a true result means the record was given up.
        /// </summary>
        public static bool Fail(SageOrderSync record, int maxAttempts, bool retryable) =>
            RegisterFailedAttempt(record, new SageAccountingSettings { MaxUploadAttempts = maxAttempts }, "error", retryable);

        /// <summary>
        /// Only ExportTrigger is set, so each case turns on the order, the trigger and the upload
        /// source alone.
        /// </summary>
        public static string Blocker(Order order, ExportTrigger trigger, UploadSource source) =>
            GetExportBlocker(order, new SageAccountingSettings { ExportTrigger = trigger }, source);

        public static Dictionary<string, string> Parse(string text) => ParseRedemptionIds(text);

        public static string Format(Dictionary<string, string> ids) => FormatRedemptionIds(ids);
    }

    [Fact]
    public void FailedAttemptsAreRetriedAfterGrowingDelaysThenGivenUp()
    {
        var record = new SageOrderSync();
        // Captured before the first call, so each range below allows about a minute for elapsed
        // run time.
        var start = DateTime.UtcNow;

        // Limit 3: the first failure schedules a retry about 5 minutes out, the second about 15
        // minutes out, and the third returns true, clears NextAttemptOnUtc and leaves Attempts at
        // 3.
        Assert.False(Rules.Fail(record, 3, true));
        Assert.InRange(record.NextAttemptOnUtc!.Value - start, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(6));
        Assert.False(Rules.Fail(record, 3, true));
        Assert.InRange(record.NextAttemptOnUtc!.Value - start, TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(16));
        Assert.True(Rules.Fail(record, 3, true));
        Assert.Null(record.NextAttemptOnUtc);
        Assert.Equal(3, record.Attempts);
        Assert.Equal("error", record.LastError);

        // Twenty earlier attempts under a limit of 50 still give a delay of 24 hours, so the
        // growth is capped there.
        var many = new SageOrderSync { Attempts = 20 };
        Assert.False(Rules.Fail(many, 50, true));
        Assert.InRange(many.NextAttemptOnUtc!.Value - start, TimeSpan.FromHours(24), TimeSpan.FromHours(24.1));

        // A non-retryable failure gives up on the first attempt even though the limit of 5 is not
        // reached.
        var rejected = new SageOrderSync();
        Assert.True(Rules.Fail(rejected, 5, false));
        Assert.Null(rejected.NextAttemptOnUtc);
    }

    [Fact]
    public void ExportBlockerFollowsTheOrderAndTheTrigger()
    {
        // Only payment status, order status and the deleted flag vary; the custom number is fixed.
        Order Make(PaymentStatus payment, OrderStatus status = OrderStatus.Pending, bool deleted = false) => new()
        {
            CustomOrderNumber = "7", PaymentStatus = payment, OrderStatus = status, Deleted = deleted
        };

        // A null order and a deleted paid order are both blocked, whatever the trigger.
        Assert.NotNull(Rules.Blocker(null!, ExportTrigger.OrderPaid, UploadSource.Scheduled));
        Assert.NotNull(Rules.Blocker(Make(PaymentStatus.Paid, deleted: true), ExportTrigger.OrderPaid, UploadSource.Scheduled));
        Assert.Contains("cancelled", Rules.Blocker(Make(PaymentStatus.Paid, OrderStatus.Cancelled), ExportTrigger.OrderPaid, UploadSource.Manual));
        // Under the OrderPaid trigger, Paid and PartiallyRefunded orders both pass.
        Assert.Null(Rules.Blocker(Make(PaymentStatus.Paid), ExportTrigger.OrderPaid, UploadSource.Scheduled));
        Assert.Null(Rules.Blocker(Make(PaymentStatus.PartiallyRefunded), ExportTrigger.OrderPaid, UploadSource.Scheduled));
        // Refunded and voided orders are blocked even under OrderPlaced with a manual upload.
        Assert.Contains("refunded", Rules.Blocker(Make(PaymentStatus.Refunded), ExportTrigger.OrderPlaced, UploadSource.Manual));
        Assert.Contains("voided", Rules.Blocker(Make(PaymentStatus.Voided), ExportTrigger.OrderPlaced, UploadSource.Manual));
        // A pending order passes under OrderPlaced, and under OrderPaid when uploaded manually;
        // only the scheduled case below is blocked as not paid.
        Assert.Null(Rules.Blocker(Make(PaymentStatus.Pending), ExportTrigger.OrderPlaced, UploadSource.Scheduled));
        Assert.Null(Rules.Blocker(Make(PaymentStatus.Pending), ExportTrigger.OrderPaid, UploadSource.Manual));
        Assert.Null(Rules.Blocker(Make(PaymentStatus.Authorized), ExportTrigger.OrderPaid, UploadSource.Bulk));
        Assert.Contains("not paid", Rules.Blocker(Make(PaymentStatus.Pending), ExportTrigger.OrderPaid, UploadSource.Scheduled));
    }

    [Fact]
    public void RedemptionIdsSurviveTheTextRoundTrip()
    {
        // Surrounding spaces are trimmed, keys come back lower-cased, and the empty segment, the
        // segment without '=' and the one with an empty key are dropped, leaving 2 entries;
        // "skipped" is kept as an ordinary value.
        var ids = Rules.Parse(" Nop.GiftCardUsage.4 = PAY-1 ;nop.rewardpointshistory.9=skipped;;broken;=x");

        Assert.Equal(2, ids.Count);
        Assert.Equal("PAY-1", ids["nop.giftcardusage.4"]);
        Assert.Equal(ids, Rules.Parse(Rules.Format(ids)));
        // An empty map formats to null, not to an empty string.
        Assert.Null(Rules.Format(new Dictionary<string, string>()));
    }

    [Fact]
    public void ReferenceKeepsTheOrderNumberWithinSageLimit()
    {
        // An empty prefix falls back to "Order"; a long prefix is cut so that prefix, space and
        // number make 25 characters ("A very long shop ref" is 20, plus " 1001").
        Assert.Equal("Order 1001", SageInvoiceBuilder.EnsureReference("", "1001"));
        Assert.Equal("Web Order 1001", SageInvoiceBuilder.EnsureReference("Web", "1001"));
        Assert.Equal("A very long shop ref 1001", SageInvoiceBuilder.EnsureReference("A very long shop reference text", "1001"));
    }
}

/// <summary>
/// The DataServicesHost fixture is shared by every test in this class.
/// </summary>
public class InvoiceBuilderTests(DataServicesHost host) : IClassFixture<DataServicesHost>
{
    [Fact]
    public async Task InvoiceCarriesTaxShippingDiscountRoundingAndTheTemplates()
    {
        // A scope is created so scoped repositories and the builder resolve together.
        using var scope = host.Factory.Services.CreateScope();
        var services = scope.ServiceProvider;
        var address = new Address { FirstName = "Ann", LastName = "Lee", Email = "ann@example.com", Address1 = "1 Road", City = "Leeds" };
        await services.GetRequiredService<IRepository<Address>>().InsertAsync(address);
        var mug = new Product { Name = "Mug", Sku = "MUG-1" };
        var tea = new Product { Name = "Tea", Sku = "TEA-1" };
        await services.GetRequiredService<IRepository<Product>>().InsertAsync(new List<Product> { mug, tea });
        // Items give 36 including tax, shipping gives 6 and the discount removes 3.60, which makes
        // 38.40, so a 0.01 rounding line is needed to reach the 38.41 total.
        var order = new Order
        {
            StoreId = 1, BillingAddressId = address.Id, CustomOrderNumber = "1001", CaptureTransactionId = "TX-9",
            PaymentMethodSystemName = "Payments.Manual", CreatedOnUtc = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc),
            OrderSubtotalExclTax = 30, OrderSubtotalInclTax = 36, OrderShippingExclTax = 5, OrderShippingInclTax = 6,
            OrderSubTotalDiscountExclTax = 3, OrderSubTotalDiscountInclTax = 3.6m, OrderTotal = 38.41m
        };
        await services.GetRequiredService<IRepository<Order>>().InsertAsync(order);
        await services.GetRequiredService<IRepository<OrderItem>>().InsertAsync(new List<OrderItem>
        {
            new() { OrderId = order.Id, ProductId = mug.Id, Quantity = 2, PriceExclTax = 20, PriceInclTax = 24, AttributeDescription = "Colour: <b>Blue</b><br />Size:  Large" },
            new() { OrderId = order.Id, ProductId = tea.Id, Quantity = 1, PriceExclTax = 10, PriceInclTax = 12 }
        });
        var settings = new SageAccountingSettings
        {
            SalesAccountId = "SALES", ShippingAccountId = "SHIP", RoundingAccountId = "ROUND", DefaultTaxRateId = "GB_STANDARD",
            ShippingTaxRateId = "GB_SHIPPING", ZeroTaxRateId = "GB_ZERO", DueDays = 14,
            InvoiceReferenceTemplate = "{StoreName} {OrderNumber}",
            InvoiceNotesTemplate = "Paid by {PaymentMethod} ({TransactionId}) for {CustomerEmail}, order {OrderId}"
        };

        // A currency rate of 1 keeps the expected line amounts equal to the order's own amounts;
        // the store name feeds {StoreName}.
        var draft = await services.GetRequiredService<SageInvoiceBuilder>().BuildInvoiceAsync(order, settings,
            new Store { Name = "Demo" }, new SageInvoiceCurrency { Code = "GBP", Rate = 1 });

        // the 3.00 discount and its 0.60 tax go onto the item lines 2:1; the 0.01 left to the order total is a zero-rated line
        Assert.Null(draft.Error);
        var lines = draft.Invoice.InvoiceLines!;
        Assert.Equal(new[] { "SALES", "SALES", "SHIP", "ROUND" }, lines.Select(line => line.LedgerAccountId));
        // Mug: 20 for a quantity of 2 gives a unit price of 10. Its tax is 4 less 0.40 of discount
        // tax, which gives 3.60; tea's tax is 2 less 0.20, which gives 1.80.
        Assert.Equal(new[] { 10m, 10m, 5m, 0.01m }, lines.Select(line => line.UnitPrice));
        Assert.Equal(new decimal?[] { 2m, 1m, null, null }, lines.Select(line => line.DiscountAmount));
        Assert.Equal(new[] { 3.6m, 1.8m, 1m, 0m }, lines.Select(line => line.TaxAmount));
        Assert.Equal(new[] { "GB_STANDARD", "GB_STANDARD", "GB_SHIPPING", "GB_ZERO" }, lines.Select(line => line.TaxRateId));
        Assert.Equal(38.41m, draft.ExpectedTotal);
        // 21.60 + 10.80 + 6 + 0.01 = 38.41, so the lines reproduce the order total exactly.
        Assert.Equal(draft.ExpectedTotal, lines.Sum(line => line.Quantity * line.UnitPrice - (line.DiscountAmount ?? 0) + line.TaxAmount));
        // Tags are removed, the line break becomes a space and the double space collapses to one.
        Assert.Equal("Mug (MUG-1)" + Environment.NewLine + "Colour: Blue Size: Large", lines[0].Description);
        Assert.Equal("Demo 1001", draft.Invoice.Reference);
        // The payment system name appears as its friendly name, and {OrderId} is the database id,
        // not the custom number.
        Assert.Equal($"Paid by Credit Card (manual) (TX-9) for ann@example.com, order {order.Id}", draft.Invoice.Notes);
        // Dates use day-month-year format; the due date is the order date plus DueDays (14).
        Assert.Equal(("01-06-2026", "15-06-2026"), (draft.Invoice.Date, draft.Invoice.DueDate));
    }
}

public class ExportTaskHostTests
{
    [Fact]
    public async Task ExportTaskRunsFromTheHostAgainstTheInstalledPlugin()
    {
        // A fresh database file per run keeps runs from sharing installed state.
        var dataFile = Path.Combine(Path.GetTempPath(), $"nophost-{Guid.NewGuid():N}.db");
        await using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
            .UseSetting("Host:DataFile", dataFile).UseSetting("SageApi:Enabled", "false"));
        var client = factory.CreateClient();
        // Loading the list page supplies the task id and the token, and its anti-forgery cookie
        // stays with the client for the POST.
        var list = await client.GetStringAsync("/Admin/ScheduleTask/List");

        using var scope = factory.Services.CreateScope();
        var services = scope.ServiceProvider;
        Assert.IsType<SageAccountingService>(services.GetRequiredService<ISageAccountingService>());
        Assert.Contains(services.GetServices<IConsumer<OrderPlacedEvent>>(), consumer => consumer is OrderEventConsumer);
        Assert.Contains(services.GetServices<IConsumer<OrderStatusChangedEvent>>(), consumer => consumer is OrderEventConsumer);
        Assert.NotNull(services.GetRequiredService<SageStockTask>());
        Assert.NotNull(services.GetRequiredService<SageAccountingTask>());

        // the task clears the log past its retention only once it found the plug-in installed and ran the export
        var logs = services.GetRequiredService<IRepository<SageLog>>();
        var old = new SageLog { Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-60) };
        var recent = new SageLog { Message = "recent", CreatedOnUtc = DateTime.UtcNow };
        await logs.InsertAsync(new List<SageLog> { old, recent });

        // The lazy match takes the first RunNow link after the task's name, so it picks that
        // task's own row.
        var taskId = Regex.Match(list, @"SageAccountingTask<[\s\S]*?/Admin/ScheduleTask/RunNow/(\d+)").Groups[1].Value;
        var token = Regex.Match(list, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var response = await client.PostAsync($"/Admin/ScheduleTask/RunNow/{taskId}",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["__RequestVerificationToken"] = token }));
        response.EnsureSuccessStatusCode();

        Assert.Contains("has been run", await response.Content.ReadAsStringAsync());
        // A log 60 days old is removed while today's entry stays.
        Assert.Null(await logs.GetByIdAsync(old.Id));
        Assert.NotNull(await logs.GetByIdAsync(recent.Id));

        // With nothing queued, a direct export processes nothing, is not busy and reports no
        // errors.
        var result = await services.GetRequiredService<ISageAccountingService>().ExportOrdersAsync();
        Assert.Empty(result.Errors);
        Assert.Equal((0, false), (result.Processed, result.IsBusy));
    }
}
