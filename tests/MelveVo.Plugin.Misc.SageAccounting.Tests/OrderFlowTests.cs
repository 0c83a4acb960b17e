/*
 * Runs whole order flows end to end. A class fixture starts a local Sage API server from
 * SageApiServer and the host on a temp SQLite file. It connects the plug-in through the configure
 * page's sign-in flow and saves export settings picked from the server's accounts. Tests place
 * orders, change them through the admin order pages, and run the export or stock task, then check
 * the plug-in's sync records and the objects the Sage server stores. The last tests drive
 * SageHttpClient directly over a scripted handler to check how answers are classed. All tests
 * share one database and one Sage business, so tests that break the connection or settings restore
 * them in finally blocks.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Logger;
using MelveVo.Plugin.Misc.SageAccounting.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using NopHost;
using SageApi;

namespace MelveVo.Plugin.Misc.SageAccounting.Tests;

/// <summary>
/// The host on a temp SQLite file with its own Sage stand-in, connected through the configure page's connect form
/// and the stand-in's sign-in, then configured to export.
/// </summary>
public sealed class OrderFlowHost : IAsyncLifetime
{
    public WebApplication Sage { get; private set; } = null!;
    /// <summary>
    /// Resolves the server's SageStore from its services on each access.
    /// </summary>
    public SageStore Store => Sage.Services.GetRequiredService<SageStore>();
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;
    public SageAccountingSettings Settings { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port; the bound address is then read from Sage.Urls and
        // passed to the host as SageApi:Url.
        Sage = await SageApiServer.StartAsync("http://127.0.0.1:0");
        var dataFile = Path.Combine(Path.GetTempPath(), $"nophost-orders-{Guid.NewGuid():N}.db");
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host.UseSetting("Host:DataFile", dataFile)
            .UseSetting("SageApi:Enabled", "false").UseSetting("SageApi:Url", Sage.Urls.First()));
        // Redirects stay off so ConnectAsync can read the Location headers of the connect post and
        // the callback.
        Client = Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // The connection must exist before the settings step, which lists ledger and bank accounts
        // from the server.
        await ConnectAsync();

        Settings = await UseAsync(async services =>
        {
            var service = services.GetRequiredService<ISageAccountingService>();
            var settingService = services.GetRequiredService<ISettingService>();
            var connected = await service.LoadSettingsAsync(0);
            var accounts = (await service.GetSalesLedgerAccountsAsync(connected, 0)).Accounts!;
            var banks = (await service.GetBankAccountsAsync(connected, 0)).Accounts!;
            var settings = await settingService.LoadSettingAsync<SageAccountingSettings>();
            settings.Enabled = true;
            settings.ExportTrigger = ExportTrigger.OrderPlaced;
            settings.ExportFromDateUtc = DateTime.UtcNow;
            // Accounts are picked by the text of DisplayedAs; First throws if none matches, which
            // fails the fixture.
            settings.SalesAccountId = accounts.First(account => account.DisplayedAs!.Contains("4000")).Id;
            settings.ShippingAccountId = accounts.First(account => account.DisplayedAs!.Contains("4905")).Id;
            settings.DefaultTaxRateId = settings.ShippingTaxRateId = "GB_STANDARD";
            settings.DefaultPaymentBankAccountId = banks.First(bank => bank.DisplayedAs!.Contains("Current")).Id;
            settings.GiftCardBankAccountId = banks.First(bank => bank.DisplayedAs!.Contains("Card")).Id;
            settings.ItemSyncMode = ItemSyncMode.MatchAndCreate;
            settings.UseOrderCurrency = true;
            // The chained assignments set all three flags, and on the next line both download
            // flags, to true.
            settings.CreatePayments = settings.SyncRefunds = settings.VoidCancelledOrders = true;
            settings.DownloadStock = settings.DownloadPrices = true;
            settings.MaxUploadAttempts = 3;
            settings.LogRetentionDays = 30;
            // The saved object is kept as Settings so tests can read the chosen ids and restore it
            // after changing settings.
            await settingService.SaveSettingAsync(settings);
            return settings;
        });
    }

    /// <summary>The configure page's connect button, the stand-in's authorize step and the callback route.</summary>
    public async Task ConnectAsync()
    {
        var (_, token) = await GetPageAsync("/Admin/SageAccountingSettings/Configure");
        // The response is a redirect whose Location is the server's authorize address.
        var connect = await PostAsync("/Admin/SageAccountingSettings/Configure", token, ("connect", ""),
            ("ClientId", SageApiServer.DefaultClientId), ("ClientSecret", SageApiServer.DefaultClientSecret), ("AuthorizationCountry", "gb"));
        // A separate client because the authorize address is on the Sage server, outside the
        // in-memory test host; redirects stay off so its Location, the callback, can be read.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var authorized = await browser.GetAsync(connect.Headers.Location);
        // Only path and query are kept, since Client is bound to the test host's own base address.
        var callback = await Client.GetAsync(authorized.Headers.Location!.PathAndQuery);
        Assert.Equal(HttpStatusCode.Redirect, callback.StatusCode);
    }

    public async Task<(string Html, string Token)> GetPageAsync(string url)
    {
        var html = await Client.GetStringAsync(url);
        // Groups[1].Value is empty when the page has no token field.
        return (html, Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value);
    }

    public async Task<HttpResponseMessage> PostAsync(string url, string token, params (string Key, string Value)[] form) =>
        await Client.PostAsync(url, new FormUrlEncodedContent(form.Select(pair => new KeyValuePair<string, string>(pair.Key, pair.Value))
            .Append(new("__RequestVerificationToken", token))));

    /// <summary>Posts a form of the host's or the plug-in's pages with the page's antiforgery token.</summary>
    public async Task<string> PostFormAsync(string url, params (string Key, string Value)[] form) =>
        await (await PostAsync(url, (await GetPageAsync("/Admin/Order/List")).Token, form)).Content.ReadAsStringAsync();

    public async Task<T> UseAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Factory.Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    public Task<Order> PlaceAsync(PlaceOrderRequest request) =>
        UseAsync(services => services.GetRequiredService<OrderProcessing>().PlaceOrderAsync(request));

    /// <summary>
    /// Single throws unless exactly one sync record exists for the order.
    /// </summary>
    public Task<SageOrderSync> RecordAsync(int orderId) => UseAsync(services =>
        Task.FromResult(services.GetRequiredService<IRepository<SageOrderSync>>().Table.Single(record => record.OrderId == orderId)));

    public Task<List<SageRefundSync>> RefundsAsync(int orderId) => UseAsync(services =>
        Task.FromResult(services.GetRequiredService<IRepository<SageRefundSync>>().Table.Where(refund => refund.OrderId == orderId).ToList()));

    /// <summary>The configure page's run-now of the export (taskid 0) or the stock download.</summary>
    public Task<string> RunNowAsync(int taskId = 0) => PostFormAsync("/Admin/SageAccountingSettings/ManualRunTask", ("taskid", taskId.ToString()));

    /// <summary>
    /// Posts to one of the host's order admin actions, such as MarkAsPaid, Refund or Cancel, for
    /// one order.
    /// </summary>
    public Task ChangeOrderAsync(int orderId, string action, params (string Key, string Value)[] form) =>
        PostFormAsync($"/Admin/Order/{action}/{orderId}", form);

    /// <summary>An object the stand-in holds for the connected business.</summary>
    public JsonObject Sage_(string resource, string id)
    {
        // The store is locked because the server may be handling requests at the same time;
        // DeepClone hands back a copy detached from the store's objects.
        lock (Store.Sync)
            return (JsonObject)Store.Business(Settings.BusinessId)!.Find(resource, id)!.DeepClone();
    }

    public List<JsonObject> SageAll(string resource)
    {
        // Same locking and copying, for every object of one resource type.
        lock (Store.Sync)
            return Store.Business(Settings.BusinessId)!.Of(resource).Select(item => (JsonObject)item.DeepClone()).ToList();
    }

    public async Task DisposeAsync()
    {
        // The host is disposed before the Sage server stops.
        await Factory.DisposeAsync();
        await Sage.StopAsync();
    }
}

public class OrderFlowTests(OrderFlowHost host) : IClassFixture<OrderFlowHost>
{
    /// <summary>
    /// ToJsonString gives the raw JSON, quoted if the amount was sent as a string; trimming the
    /// quotes lets both forms parse with the invariant culture.
    /// </summary>
    private static decimal D(JsonNode? node) => decimal.Parse(node!.ToJsonString().Trim('"'), CultureInfo.InvariantCulture);

    /// <summary>
    /// Customer 2 places every order; GiftCardCode is null when no card is given.
    /// </summary>
    private static PlaceOrderRequest Order(int productId, string currency = "GBP", string payment = "Payments.CheckMoneyOrder",
        int quantity = 1, decimal discount = 0, decimal shipping = 0, int? combinationId = null, string? giftCard = null) => new()
    {
        CustomerId = 2, ProductId = productId, CurrencyCode = currency, PaymentMethodSystemName = payment, Quantity = quantity,
        Discount = discount, Shipping = shipping, CombinationId = combinationId, GiftCardCode = giftCard!
    };

    /// <summary>
    /// Under the OrderPlaced trigger a new order is queued as Pending. The first run uploads both
    /// orders. After that, marking paid queues a payment, a refund of 3 queues a partial refund,
    /// and cancelling queues a void. The second run sends the payment, the credit note and the
    /// void.
    /// </summary>
    [Fact]
    public async Task OrderEventsQueueTheOrderItsPaymentItsRefundsAndItsVoid()
    {
        var paid = await host.PlaceAsync(Order(1));
        var cancelled = await host.PlaceAsync(Order(3));
        Assert.Equal(SageSyncStatus.Pending, (await host.RecordAsync(paid.Id)).Status);
        // The database is shared, so the run may also upload other tests' orders; the pattern only
        // asks for at least two.
        Assert.Matches("Orders processed: [2-9][0-9]*, uploaded: [2-9]", await host.RunNowAsync());
        Assert.Equal(SageSyncStatus.Uploaded, (await host.RecordAsync(cancelled.Id)).Status);

        await host.ChangeOrderAsync(paid.Id, "MarkAsPaid");
        Assert.Equal(SagePaymentStatus.Pending, (await host.RecordAsync(paid.Id)).PaymentStatus);
        await host.ChangeOrderAsync(paid.Id, "Refund", ("amount", "3"));
        await host.ChangeOrderAsync(cancelled.Id, "Cancel");
        Assert.Equal(SageRefundType.Partial, (await host.RefundsAsync(paid.Id)).Single().RefundType);
        Assert.Equal(SageRefundType.Void, (await host.RefundsAsync(cancelled.Id)).Single().RefundType);

        await host.RunNowAsync();
        var record = await host.RecordAsync(paid.Id);
        Assert.Equal(SagePaymentStatus.Created, record.PaymentStatus);
        var payment = host.Sage_("contact_payments", record.PaymentId);
        // The payment must go to the default bank account with the payment method id shown.
        Assert.Equal((host.Settings.DefaultPaymentBankAccountId, "CREDIT_DEBIT"), ((string)payment["bank_account"]!["id"]!, (string)payment["payment_method"]!["id"]!));
        var refund = (await host.RefundsAsync(paid.Id)).Single();
        Assert.Equal(SageRefundStatus.Created, refund.Status);
        // The credit note carries the 3 refunded.
        Assert.Equal(3m, D(host.Sage_("sales_credit_notes", refund.CreditNoteId)["total_amount"]));
        Assert.Equal(SageSyncStatus.Voided, (await host.RecordAsync(cancelled.Id)).Status);
        // The cancelled order's invoice is voided on the server.
        Assert.Equal("VOID", (string)host.Sage_("sales_invoices", (await host.RecordAsync(cancelled.Id)).InvoiceId)["status"]!["id"]!);

        // placed while the plug-in was off and paid under the "order placed" trigger: the payment doesn't queue it
        var untracked = await host.UseAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            // The setting is written by key, switching the plug-in off just for this placement.
            await settingService.SetSettingAsync("sageaccountingsettings.enabled", false);
            var order = await services.GetRequiredService<OrderProcessing>().PlaceOrderAsync(Order(1));
            await settingService.SetSettingAsync("sageaccountingsettings.enabled", true);
            return order;
        });
        await host.ChangeOrderAsync(untracked.Id, "MarkAsPaid");
        // No sync record may exist for that order after it is paid.
        Assert.False(await host.UseAsync(services => Task.FromResult(
            services.GetRequiredService<IRepository<SageOrderSync>>().Table.Any(sync => sync.OrderId == untracked.Id))));
    }

    /// <summary>
    /// One run of the scheduled task, through the host's own Run Now page, uploads three invoices:
    /// a EUR order marked paid, a discounted order with shipping, and a gift-card order with an
    /// attribute combination. The same run must also remove a log older than the 30-day retention.
    /// </summary>
    [Fact]
    public async Task ExportTaskUploadsInvoicesWithTaxShippingDiscountCurrencyPaymentsAndGiftCards()
    {
        var euro = await host.PlaceAsync(Order(3, "EUR", quantity: 3));
        var discounted = await host.PlaceAsync(Order(1, payment: "Payments.Manual", quantity: 2, discount: 5, shipping: 4.5m));
        await host.UseAsync(async services =>
        {
            // Activated card FLOW-50 holding 50, for the third order.
            await services.GetRequiredService<IRepository<GiftCard>>().InsertAsync(new GiftCard
            { GiftCardCouponCode = "FLOW-50", Amount = 50, IsGiftCardActivated = true, CreatedOnUtc = DateTime.UtcNow });
            // Forty days old, past the 30 days set in the fixture.
            await services.GetRequiredService<IRepository<SageLog>>().InsertAsync(new SageLog
            { Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-40) });
            return 0;
        });
        var giftCard = await host.PlaceAsync(Order(2, combinationId: 3, giftCard: "FLOW-50"));
        await host.ChangeOrderAsync(euro.Id, "MarkAsPaid");

        // The task is found by its type's full name.
        var taskId = await host.UseAsync(services => Task.FromResult(services.GetRequiredService<IRepository<Nop.Core.Domain.ScheduleTasks.ScheduleTask>>()
            .Table.Single(task => task.Type == typeof(SageAccountingTask).FullName).Id));
        await host.PostFormAsync($"/Admin/ScheduleTask/RunNow/{taskId}");

        var invoice = host.Sage_("sales_invoices", (await host.RecordAsync(euro.Id)).InvoiceId);
        Assert.Equal("EUR", (string)invoice["currency"]!["id"]!);
        // The expected total is 26.97 × 1.17 rounded to two places; nothing is outstanding, so the
        // payment for the order marked paid was made in the same run.
        Assert.Equal(Math.Round(26.97m * 1.17m, 2), D(invoice["total_amount"]));
        Assert.Equal(0m, D(invoice["outstanding_amount"]));

        invoice = host.Sage_("sales_invoices", (await host.RecordAsync(discounted.Id)).InvoiceId);
        // Two lines: the goods at 24 less the 5 discount, then shipping at 5.4 on the shipping
        // ledger account.
        Assert.Equal([24m - 5m, 5.4m], invoice["invoice_lines"]!.AsArray().Select(line => D(line!["total_amount"])));
        Assert.Equal(host.Settings.ShippingAccountId, (string)invoice["invoice_lines"]![1]!["ledger_account"]!["id"]!);
        Assert.Equal(4.07m, D(invoice["tax_amount"]));

        var record = await host.RecordAsync(giftCard.Id);
        // The gift card pays the invoice in full through a payment on the gift card bank account.
        Assert.Equal("PAID", (string)host.Sage_("sales_invoices", record.InvoiceId)["status"]!["id"]!);
        Assert.Contains(host.SageAll("contact_payments"), payment => (string?)payment["reference"] == "Gift card FLOW-50"
            && (string)payment["bank_account"]!["id"]! == host.Settings.GiftCardBankAccountId && D(payment["total_amount"]) == 16.2m);
        // With ItemSyncMode MatchAndCreate, the run must create a product for the combination's
        // SKU.
        Assert.NotNull(host.SageAll("products").SingleOrDefault(product => (string?)product["item_code"] == "TSHIRT-BLUE-L"));
        Assert.Empty(await host.UseAsync(services => Task.FromResult(services.GetRequiredService<IRepository<SageLog>>()
            .Table.Where(log => log.Message == "old").ToList())));
    }

    /// <summary>
    /// An order placed with false as the second argument is queued by hand through the order sync
    /// page. It is then exported, paid and fully refunded, one action at a time, from that page.
    /// The list's JSON and the order edit page are expected to show it.
    /// </summary>
    [Fact]
    public async Task OrderSyncPageQueuesExportsPaysAndRefundsOneOrder()
    {
        var order = await host.UseAsync(services => services.GetRequiredService<OrderProcessing>().PlaceOrderAsync(Order(1), false));
        Assert.Contains("1 order(s) queued", await host.PostFormAsync("/Admin/SageAccountingOrderSync/QueueSelected", ("selectedIds", order.Id.ToString())));

        await host.PostFormAsync("/Admin/SageAccountingOrderSync/ExportOrder", ("orderId", order.Id.ToString()));
        Assert.Equal(SageSyncStatus.Uploaded, (await host.RecordAsync(order.Id)).Status);
        await host.ChangeOrderAsync(order.Id, "MarkAsPaid");
        await host.PostFormAsync("/Admin/SageAccountingOrderSync/CreatePayment", ("orderId", order.Id.ToString()));
        Assert.Equal(SagePaymentStatus.Created, (await host.RecordAsync(order.Id)).PaymentStatus);
        // A refund without an amount gives a Full refund, whose credit note equals the order
        // total.
        await host.ChangeOrderAsync(order.Id, "Refund");
        var refund = (await host.RefundsAsync(order.Id)).Single();
        await host.PostFormAsync("/Admin/SageAccountingOrderSync/SendRefund", ("refundId", refund.Id.ToString()));

        refund = (await host.RefundsAsync(order.Id)).Single();
        Assert.Equal((SageRefundType.Full, SageRefundStatus.Created), (refund.RefundType, refund.Status));
        Assert.Equal(order.OrderTotal, D(host.Sage_("sales_credit_notes", refund.CreditNoteId)["total_amount"]));
        Assert.Contains($"\"orderId\":{order.Id}", await host.PostFormAsync("/Admin/SageAccountingOrderSync/SyncList", ("OrderId", order.Id.ToString()), ("PaymentStatusId", "-1")));
        Assert.Contains("Sage Accounting:", await host.Client.GetStringAsync($"/Admin/Order/Edit/{order.Id}"));
    }

    /// <summary>
    /// A paid, uploaded order that is cancelled gets a void marked Skipped, and its invoice stays
    /// PAID. An order cancelled before any run is Skipped and never gets an invoice.
    /// </summary>
    [Fact]
    public async Task VoidIsSkippedForAPaidInvoiceAndACancelledOrderIsNotUploaded()
    {
        var paid = await host.PlaceAsync(Order(1));
        await host.ChangeOrderAsync(paid.Id, "MarkAsPaid");
        await host.RunNowAsync();
        await host.ChangeOrderAsync(paid.Id, "Cancel");
        var early = await host.PlaceAsync(Order(1));
        await host.ChangeOrderAsync(early.Id, "Cancel");
        await host.RunNowAsync();

        Assert.Equal(SageRefundStatus.Skipped, (await host.RefundsAsync(paid.Id)).Single().Status);
        Assert.Equal("PAID", (string)host.Sage_("sales_invoices", (await host.RecordAsync(paid.Id)).InvoiceId)["status"]!["id"]!);
        var record = await host.RecordAsync(early.Id);
        Assert.Equal(SageSyncStatus.Skipped, record.Status);
        Assert.Null(record.InvoiceId);
    }

    /// <summary>
    /// Task id 2 runs the stock download, which matches prices and stock by SKU on both products
    /// and attribute combinations.
    /// </summary>
    [Fact]
    public async Task StockDownloadUpdatesStockAndPricesOfProductsAndCombinationsBySku()
    {
        Assert.Contains("\"success\":true", await host.RunNowAsync(2));

        var (book, medium) = await host.UseAsync(services => Task.FromResult((
            services.GetRequiredService<IRepository<Product>>().Table.Single(product => product.Sku == "BOOK-01"),
            services.GetRequiredService<IRepository<ProductAttributeCombination>>().Table.Single(combination => combination.Sku == "TSHIRT-BLUE-M"))));
        Assert.Equal(9.49m, book.Price);
        Assert.Equal(12.5m, medium.OverriddenPrice);
        // Only a range is checked for the stock level.
        Assert.InRange(medium.StockQuantity, 0, 15);
    }

    /// <summary>
    /// A shipping account unknown to the server makes the upload fail. The record turns Failed
    /// after one attempt, keeps an error naming the account, and is due again in about five
    /// minutes.
    /// </summary>
    [Fact]
    public async Task ValidationErrorFailsTheUploadForALaterRetry()
    {
        await host.UseAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            await settingService.SetSettingAsync("sageaccountingsettings.shippingaccountid", "no-such-account");
            // Shipping of 2 gives the invoice a shipping line that uses the bad account.
            var order = await services.GetRequiredService<OrderProcessing>().PlaceOrderAsync(Order(1, shipping: 2));
            try
            {
                await host.RunNowAsync();
            }
            finally
            {
                // Restored in finally so later tests export with the real account.
                await settingService.SetSettingAsync("sageaccountingsettings.shippingaccountid", host.Settings.ShippingAccountId);
            }

            var record = await host.RecordAsync(order.Id);
            Assert.Equal((SageSyncStatus.Failed, 1), (record.Status, record.Attempts));
            Assert.Contains("no-such-account", record.LastError);
            // A window of 4 to 6 minutes around the expected delay.
            Assert.InRange(record.NextAttemptOnUtc!.Value, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(6));
            return 0;
        });
    }

    /// <summary>
    /// The refresh token is revoked and the server forgets its access tokens. The run then fails
    /// without counting an attempt: the record stays Pending with 0 attempts but keeps the error.
    /// </summary>
    [Fact]
    public async Task RevokedConnectionPostponesTheUploadWithoutCountingAnAttempt()
    {
        var refreshToken = await host.UseAsync(async services => (await services.GetRequiredService<ISageAccountingService>().LoadSettingsAsync(0)).RefreshToken);
        using (var browser = new HttpClient())
            await browser.PostAsync(host.Sage.Urls.First() + "/revoke", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["token"] = refreshToken, ["client_id"] = SageApiServer.DefaultClientId, ["client_secret"] = SageApiServer.DefaultClientSecret }));
        // Clearing the issued access tokens stops the plug-in from carrying on with one it already
        // holds.
        lock (host.Store.Sync)
            host.Store.AccessTokens.Clear();
        var order = await host.PlaceAsync(Order(3));
        try
        {
            Assert.Contains("\"success\":false", await host.RunNowAsync());
            var record = await host.RecordAsync(order.Id);
            Assert.Equal((SageSyncStatus.Pending, 0), (record.Status, record.Attempts));
            Assert.NotNull(record.LastError);
        }
        finally
        {
            // Reconnects and saves the start-up settings again so the remaining tests run
            // connected.
            await host.ConnectAsync();
            await host.UseAsync(async services =>
            {
                await services.GetRequiredService<ISettingService>().SaveSettingAsync(host.Settings);
                return 0;
            });
        }
    }

    /// <summary>Answers the token endpoint and hands every API request to the case under test.</summary>
    private sealed class SageCase(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Counts every request except token requests; read only after the request completes.
        /// </summary>
        public int ApiCalls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Token requests get a fixed access and refresh token valid for 300 seconds, so the
            // client always reaches the API step.
            if (request.RequestUri!.AbsolutePath.EndsWith("/token"))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                { Content = new StringContent("{\"access_token\":\"a\",\"refresh_token\":\"r\",\"expires_in\":300}") });
            ApiCalls++;
            return Task.FromResult(answer());
        }
    }

    /// <summary>
    /// BaseAddress is the plug-in's default Sage URL, but every request ends at the handler.
    /// </summary>
    private static SageHttpClient SageClient(IServiceProvider services, SageCase sageCase) =>
        new(services.GetRequiredService<ZENDATRALogger>(), new HttpClient(sageCase) { BaseAddress = new Uri(SageAccountingDefaults.BaseUrl) },
            services.GetRequiredService<Nop.Services.Logging.ILogger>(), services.GetRequiredService<ISettingService>());

    /// <summary>
    /// The business id also serves as the refresh token. Rate-limit state is kept per business id,
    /// so giving each case its own id keeps the cases apart.
    /// </summary>
    private static SageConnection Connection(string businessId) =>
        new() { ClientId = "c", ClientSecret = "s", RefreshToken = businessId, BusinessId = businessId };

    /// <summary>
    /// Sends one bank-account listing and returns its response with the handler, whose ApiCalls
    /// tells how many requests went out.
    /// </summary>
    private async Task<(SageResponse<List<SageBankAccount>> Response, SageCase Case)> AskAsync(string businessId, Func<HttpResponseMessage> answer)
    {
        var sageCase = new SageCase(answer);
        var response = await host.UseAsync(services => SageClient(services, sageCase).GetBankAccountsAsync(Connection(businessId)));
        return (response, sageCase);
    }

    /// <summary>Reaches the service's receipt step, which needs nothing but the Sage client when the settings aren't connected.</summary>
    private sealed class Receipts(SageHttpClient client) : SageAccountingService(null!, null!, null!, null!, null!, null!, null!, null!, null!,
        null!, null!, null!, null!, null!, null!, null!, null!, client, null!, null!)
    {
        /// <summary>
        /// The sync record shows one earlier attempt and already holds a contact, and the invoice
        /// has an id, so the receipt step starts from an existing invoice.
        /// </summary>
        public async Task<(SagePaymentStatus Status, string Error)> RetryAsync(string businessId)
        {
            var outcome = await CreateReceiptAsync(new Order { StoreId = 1 }, new SageAccountingSettings(), Connection(businessId),
                new SageOrderSync { Attempts = 1, ContactId = "contact-1" }, new SageSalesInvoice { Id = "invoice-1" }, "bank-1", 10m, "TX-1", DateTime.UtcNow);
            return (outcome.Status, outcome.Error);
        }
    }

    [Fact]
    public async Task ReceiptRetryWhoseLookupOfEarlierReceiptsFailsCreatesNoReceipt()
    {
        var calls = 0;
        // The first request, the lookup, gets 400; any later one would get 201 with a receipt id.
        // A single API call in all shows no receipt was posted after the failed lookup.
        var sageCase = new SageCase(() => ++calls == 1 ? new HttpResponseMessage(HttpStatusCode.BadRequest)
            : new HttpResponseMessage(HttpStatusCode.Created) { Content = new StringContent("{\"id\":\"receipt-2\"}") });
        var (status, error) = await host.UseAsync(services => new Receipts(SageClient(services, sageCase)).RetryAsync("case-receipt"));

        Assert.Equal(SagePaymentStatus.Failed, status);
        Assert.StartsWith("Could not look up existing Sage receipts: HTTP 400", error);
        Assert.Equal(1, sageCase.ApiCalls);
    }

    [Fact]
    public async Task RateLimitedBusinessStopsTheRunAndLeavesTheOrderQueued()
    {
        var order = await host.PlaceAsync(Order(3));
        // A 429 for the fixture's business sets SageHttpClient's limit for that business. The
        // export run then stops, and the order stays Pending with no attempt and no invoice.
        await AskAsync(host.Settings.BusinessId, () => new HttpResponseMessage(HttpStatusCode.TooManyRequests) { Headers = { { "Retry-After", "66" } } });
        // The finally block removes the business from the private static _rateLimited dictionary
        // by reflection; that state outlives the scope and would hold back later tests.
        try
        {
            Assert.Contains("Sage rate limit reached", await host.RunNowAsync());
            var record = await host.RecordAsync(order.Id);
            Assert.Equal((SageSyncStatus.Pending, 0, null), (record.Status, record.Attempts, record.InvoiceId));
        }
        finally
        {
            ((System.Collections.Concurrent.ConcurrentDictionary<string, DateTime>)typeof(SageHttpClient)
                .GetField("_rateLimited", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!)
                .TryRemove(host.Settings.BusinessId, out _);
        }
    }

    [Fact]
    public async Task SageResponsesAreToldApartAsValidationErrorRateLimitAndConnectionProblem()
    {
        // A 422 carrying an error array is a validation error, not a connection problem; its
        // message is built from the error text and its source field.
        var (invalid, invalidCase) = await AskAsync("case-invalid", () => new HttpResponseMessage(HttpStatusCode.UnprocessableEntity)
        { Content = new StringContent("[{\"$severity\":\"error\",\"$dataCode\":\"RecordInvalid\",\"$message\":\"Contact is missing\",\"$source\":\"contact_id\"}]") });
        Assert.True(invalid.IsValidationError && !invalid.IsConnectionProblem);
        Assert.Equal("HTTP 422: Contact is missing (Source=contact_id)", invalid.Error);
        Assert.Equal(1, invalidCase.ApiCalls);

        // Retry-After of 600 seconds puts RetryAtUtc about ten minutes ahead, checked between 9
        // and 11.
        var (limited, limitedCase) = await AskAsync("case-limited", () => new HttpResponseMessage(HttpStatusCode.TooManyRequests)
        { Headers = { { "Retry-After", "600" } } });
        Assert.True(limited.IsRateLimited && limited.IsConnectionProblem);
        Assert.InRange(limited.RetryAtUtc!.Value, DateTime.UtcNow.AddMinutes(9), DateTime.UtcNow.AddMinutes(11));
        Assert.True(SageHttpClient.IsRateLimited("case-limited"));
        // This answer throws if reached, so a rate-limited result shows the client answered from
        // its stored limit without a request; the first case's count stays at 1.
        Assert.True((await AskAsync("case-limited", () => throw new InvalidOperationException())).Response.IsRateLimited);
        Assert.Equal(1, limitedCase.ApiCalls);

        // A 401 counts as both an authorization error and a connection problem, and the test
        // expects two requests for it.
        var (refused, refusedCase) = await AskAsync("case-refused", () => new HttpResponseMessage(HttpStatusCode.Unauthorized));
        Assert.True(refused.IsAuthorizationError && refused.IsConnectionProblem);
        Assert.Equal(2, refusedCase.ApiCalls);

        // A thrown HttpRequestException is turned into an error message, with three requests
        // expected.
        var (down, downCase) = await AskAsync("case-down", () => throw new HttpRequestException("connection refused"));
        Assert.StartsWith("The request to the Sage API failed", down.Error);
        Assert.Equal(3, downCase.ApiCalls);
    }
}
