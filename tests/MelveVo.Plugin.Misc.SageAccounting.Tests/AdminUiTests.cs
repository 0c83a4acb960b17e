/*
 * Tests the plug-in's admin pages through an in-process host and its ordinary HTTP routes, with
 * cookies and antiforgery tokens. Every test sends forms with the token scraped from the page it
 * has just loaded. It then checks the outcome in two ways: through the HTML or JSON the host
 * returns, and through repositories and services taken from a fresh dependency-injection scope.
 * All tests in the class share one AdminUiHost through IClassFixture, so they share one database,
 * one client and its session. A test that changes shared state (a permission record, the store
 * scope) puts it back in a finally block.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Logger;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Security;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.SageAccounting.Tests;

/// <summary>The host on a temp SQLite file (the plug-in installed by its first start) and a client that keeps cookies.</summary>
public sealed class AdminUiHost : IAsyncLifetime
{
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;

    public HttpClient Client { get; private set; } = null!;

    public Task InitializeAsync()
    {
        // A new GUID in the file name (format "N", 32 hex digits without dashes) gives each
        // fixture its own database, so data never carries over from another fixture.
        var dataFile = Path.Combine(Path.GetTempPath(), $"nophost-adminui-{Guid.NewGuid():N}.db");
        // Turning SageApi:Enabled off keeps this host from starting its own Sage API server; none
        // of these tests talks to Sage.
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host
            .UseSetting("Host:DataFile", dataFile).UseSetting("SageApi:Enabled", "false"));
        // Redirects are not followed, so tests can assert a Redirect status and its Location
        // header, as the tax mapping save-continue test does.
        Client = Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Disposing the factory stops the host; nothing here deletes the temporary database file.
    /// </summary>
    public async Task DisposeAsync() => await Factory.DisposeAsync();
}

public class AdminUiTests(AdminUiHost host) : IClassFixture<AdminUiHost>
{
    /// <summary>
    /// Fails the test unless the page answers 200. The token is taken from the hidden input only
    /// when its attributes come in the order name, type, value; if the regex does not match,
    /// Groups[1].Value is an empty string.
    /// </summary>
    private async Task<(string Html, string Token)> GetPageAsync(string url)
    {
        var response = await host.Client.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var html = await response.Content.ReadAsStringAsync();
        return (html, Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value);
    }

    /// <summary>
    /// The form is a sequence of pairs, so a key may repeat; the antiforgery token is always
    /// appended as the last field.
    /// </summary>
    private async Task<HttpResponseMessage> PostAsync(string url, string token, params (string Key, string Value)[] form) =>
        await host.Client.PostAsync(url, new FormUrlEncodedContent(form.Select(pair => new KeyValuePair<string, string>(pair.Key, pair.Value))
            .Append(new("__RequestVerificationToken", token))));

    /// <summary>
    /// Each call opens a new scope, so scoped services such as repositories and the setting service
    /// are fresh and are disposed after the action. All work must finish inside the action. Callers
    /// with nothing to return give back 0 only to satisfy the generic result.
    /// </summary>
    private async Task<T> UseAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = host.Factory.Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    [Fact]
    public async Task ConfigurePageSavesTheSettingsAndThePaymentMethodBankAccount()
    {
        // The configure page renders one bank account field per payment method, named
        // PaymentBankAccount_ followed by the method's system name, plus a connect button.
        var (html, token) = await GetPageAsync("/Admin/SageAccountingSettings/Configure");
        Assert.Contains("name=\"PaymentBankAccount_Payments.Manual\"", html);
        Assert.Contains("name=\"connect\"", html);

        // The "save" key picks the save action. The other values check how the form is normalised,
        // as the asserts below show: " my-client " is stored trimmed, DueDays 500 is stored as
        // 365, ExportTriggerId 20 becomes ExportTrigger.OrderPlaced, and the datetime-local value
        // "2026-01-02T03:04" becomes 03:04:00 on that day.
        var response = await PostAsync("/Admin/SageAccountingSettings/Configure", token, ("save", ""),
            ("ClientId", " my-client "), ("DueDays", "500"), ("ExportTriggerId", "20"), ("Enabled", "true"),
            ("ExportFromDateUtc", "2026-01-02T03:04"), ("PaymentBankAccount_Payments.Manual", "bank-7"));
        // A successful save answers 200 with the page rendered again and a "Saved" text, not a
        // redirect.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Saved", await response.Content.ReadAsStringAsync());

        await UseAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<SageAccountingSettings>();
            Assert.Equal("my-client", settings.ClientId);
            Assert.Equal(365, settings.DueDays);
            Assert.Equal(ExportTrigger.OrderPlaced, settings.ExportTrigger);
            Assert.True(settings.Enabled);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 0), settings.ExportFromDateUtc);
            // The bank account chosen per payment method is not a property of
            // SageAccountingSettings. It is a separate setting whose key is
            // PaymentAccountSettingPrefix plus the payment method's system name.
            Assert.Equal("bank-7", await settingService.GetSettingByKeyAsync<string>(
                SageAccountingDefaults.PaymentAccountSettingPrefix + "Payments.Manual", string.Empty));
            return 0;
        });
        // After a reload, the stored value comes back as the selected option of that payment
        // method's list.
        Assert.Contains("value=\"bank-7\" selected", (await GetPageAsync("/Admin/SageAccountingSettings/Configure")).Html);

        // without the permission to manage settings the form is refused and changes nothing
        await UseAsync(async services =>
        {
            var permissions = services.GetRequiredService<IRepository<PermissionRecord>>();
            // The permission record is deleted from the database itself, so the signed-in admin
            // loses the right to manage settings without any change to roles.
            var manageSettings = permissions.Table.Single(permission => permission.SystemName == StandardPermission.Configuration.MANAGE_SETTINGS);
            await permissions.DeleteAsync(manageSettings);
            try
            {
                // The token from the earlier page is reused; the refused post must answer 403.
                var refused = await PostAsync("/Admin/SageAccountingSettings/Configure", token, ("save", ""), ("ClientId", "other-client"));
                Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            }
            finally
            {
                // Reinserting the record in finally matters because the other tests in this class
                // run against the same database and need this permission.
                await permissions.InsertAsync(manageSettings);
            }

            // ClientId still reads my-client, so the refused post wrote nothing.
            Assert.Equal("my-client", (await services.GetRequiredService<ISettingService>().LoadSettingAsync<SageAccountingSettings>()).ClientId);
            return 0;
        });
    }

    [Fact]
    public async Task OrderSyncPageListsTheRecordsAndQueuesTheSelectedOnes()
    {
        var record = await UseAsync(async services =>
        {
            // Takes whichever order comes first in the host's database; the test only needs its Id
            // and StoreId.
            var order = services.GetRequiredService<IRepository<Order>>().Table.First();
            var sync = new SageOrderSync
            {
                OrderId = order.Id, StoreId = order.StoreId, Status = SageSyncStatus.Failed, LastError = "stand-in failure",
                UpdatedOnUtc = DateTime.UtcNow
            };
            await services.GetRequiredService<IRepository<SageOrderSync>>().InsertAsync(sync);
            return sync;
        });

        var (html, token) = await GetPageAsync("/Admin/SageAccountingOrderSync/List");
        Assert.Contains("sync-grid", html);

        // The grid takes paging fields (Draw, Start, Length) and filters by StatusId 30 and
        // PaymentStatusId -1.
        var grid = await PostAsync("/Admin/SageAccountingOrderSync/SyncList", token,
            ("Draw", "1"), ("Start", "0"), ("Length", "15"), ("StatusId", "30"), ("PaymentStatusId", "-1"));
        var json = JsonDocument.Parse(await grid.Content.ReadAsStringAsync()).RootElement;
        // Exactly one row must come back, so any other sync record in the shared database that
        // passes the same filter would break this assert.
        var row = Assert.Single(json.GetProperty("data").EnumerateArray());
        Assert.Equal(record.OrderId, row.GetProperty("orderId").GetInt32());
        Assert.Equal("stand-in failure", row.GetProperty("lastError").GetString());

        // selectedIds carries the sync record's own Id, not the order id.
        var retried = await PostAsync("/Admin/SageAccountingOrderSync/RetrySelected", token, ("selectedIds", record.Id.ToString()));
        var message = JsonDocument.Parse(await retried.Content.ReadAsStringAsync()).RootElement.GetProperty("message").GetString();
        // The pattern accepts any counts, so the test checks only the shape of the message, not
        // whether this record was queued or skipped.
        Assert.Matches(@"\d+ order\(s\) queued for Sage, \d+ skipped\.", message);
    }

    [Fact]
    public async Task TaxMappingsAreCreatedEditedAndDeleted()
    {
        var (html, token) = await GetPageAsync("/Admin/SageAccountingTaxMapping/Create");
        Assert.Contains("name=\"CountryId\"", html);

        // A post without the required fields is answered with the form again (200) rather than a
        // redirect.
        var invalid = await PostAsync("/Admin/SageAccountingTaxMapping/Create", token, ("save", ""), ("DisplayOrder", "1"));
        Assert.Equal(HttpStatusCode.OK, invalid.StatusCode);

        // save-continue must redirect to the new mapping's edit page. StateProvinceId 5 is posted
        // with CountryId 0, yet the assert below expects 0 to be stored, so a state without a
        // country is dropped.
        var created = await PostAsync("/Admin/SageAccountingTaxMapping/Create", token, ("save-continue", ""),
            ("StoreId", "0"), ("CountryId", "0"), ("StateProvinceId", "5"), ("TaxCategoryId", "0"), ("AccountId", "acc-1"), ("DisplayOrder", "3"));
        Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
        // Single() holds only while no other test leaves a tax mapping in the shared database.
        var mapping = await UseAsync(services => Task.FromResult(services.GetRequiredService<IRepository<SageTaxMapping>>().Table.Single()));
        Assert.Equal(("acc-1", 0, 3), (mapping.AccountId, mapping.StateProvinceId, mapping.DisplayOrder));
        Assert.EndsWith($"/Edit/{mapping.Id}", created.Headers.Location!.OriginalString);

        (_, token) = await GetPageAsync($"/Admin/SageAccountingTaxMapping/Edit/{mapping.Id}");
        // The edit post sends only Id, TaxRateId and DisplayOrder. The list JSON below, with
        // camel-case property names, shows that DisplayOrder 4 was saved.
        await PostAsync($"/Admin/SageAccountingTaxMapping/Edit/{mapping.Id}", token, ("save", ""), ("Id", mapping.Id.ToString()),
            ("TaxRateId", "rate-1"), ("DisplayOrder", "4"));
        var list = await PostAsync("/Admin/SageAccountingTaxMapping/List", token, ("Draw", "1"), ("Start", "0"), ("Length", "15"));
        Assert.Contains("\"displayOrder\":4", await list.Content.ReadAsStringAsync());

        await PostAsync($"/Admin/SageAccountingTaxMapping/Delete/{mapping.Id}", token);
        // After the delete, the tax mapping table must be empty, which again relies on this test
        // being the only one that writes to it.
        Assert.False(await UseAsync(services => Task.FromResult(services.GetRequiredService<IRepository<SageTaxMapping>>().Table.Any())));
    }

    [Fact]
    public async Task OrderPagesShowTheWidgets()
    {
        var orderId = await UseAsync(async services =>
        {
            // Takes the order with the highest Id, so the widget is checked on that order's edit
            // page.
            var order = services.GetRequiredService<IRepository<Order>>().Table.OrderByDescending(o => o.Id).First();
            await services.GetRequiredService<IRepository<SageOrderSync>>().InsertAsync(new SageOrderSync
            {
                OrderId = order.Id, StoreId = order.StoreId, Status = SageSyncStatus.Uploaded, InvoiceId = "inv-9",
                InvoiceNumber = "SI-9", UpdatedOnUtc = DateTime.UtcNow
            });
            return order.Id;
        });

        // The order list page must carry the plug-in's queue control, and the order edit page its
        // block showing the stored invoice number SI-9.
        Assert.Contains("sage-queue-selected", (await GetPageAsync("/Admin/Order/List")).Html);
        var details = (await GetPageAsync($"/Admin/Order/Edit/{orderId}")).Html;
        Assert.Contains("sage-order-block", details);
        Assert.Contains("SI-9", details);
    }

    [Fact]
    public async Task DebugLogIsWrittenWhenShowDebugInfoIsOnAndCanBeDownloadedAndCleared()
    {
        var (_, token) = await GetPageAsync("/Admin/SageAccountingSettings/Configure");
        // The form is posted with showDebugInfo on, so the logger is expected to write to its
        // file.
        await PostAsync("/Admin/SageAccountingSettings/Configure", token, ("save", ""), ("showDebugInfo", "true"));
        await UseAsync(async services =>
        {
            // The line is written straight through ZENDATRALogger from the container, with no
            // request in between.
            await services.GetRequiredService<ZENDATRALogger>().LogMessageAsync("admin ui debug line");
            return 0;
        });

        // The log file is fetched with a plain GET and must come back as text/plain.
        var file = await host.Client.GetAsync("/Admin/SageAccountingSettings/GetLogFile");
        Assert.Equal("text/plain", file.Content.Headers.ContentType!.MediaType);
        Assert.Contains("admin ui debug line", await file.Content.ReadAsStringAsync());

        // Clearing needs a post with the token. Afterwards the file must no longer hold the line
        // written above.
        await PostAsync("/Admin/SageAccountingSettings/ClearLogFile", token);
        var cleared = await host.Client.GetAsync("/Admin/SageAccountingSettings/GetLogFile");
        Assert.DoesNotContain("admin ui debug line", await cleared.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task RestoreDefaultResourcesReinstallsThem()
    {
        // The locale resource key behind the connect button's text.
        const string key = "Admin.MelveVo.Plugin.Misc.SageAccounting.Connect";
        await UseAsync(async services =>
        {
            // Overwriting the resource to "changed" makes the page show ">changed<" as the
            // element's text.
            await services.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(
                new Dictionary<string, string> { [key] = "changed" });
            return 0;
        });
        var (html, token) = await GetPageAsync("/Admin/SageAccountingSettings/Configure");
        Assert.Contains(">changed<", html);

        // After the restore, the default text "Connect to Sage" is rendered again.
        await PostAsync("/Admin/SageAccountingSettings/RestoreDefaultResources", token);
        Assert.Contains(">Connect to Sage<", (await GetPageAsync("/Admin/SageAccountingSettings/Configure")).Html);
    }

    [Fact]
    public async Task AtAStoreScopeOnlyOverriddenSettingsAndChangedBankAccountsAreStoredForTheStore()
    {
        var (html, token) = await GetPageAsync("/Admin/SageAccountingSettings/Configure");
        // Set at the shared scope (store 0): DueDays 10, MaxUploadAttempts 3, and bank-shared for
        // the manual payment method.
        await PostAsync("/Admin/SageAccountingSettings/Configure", token, ("save", ""), ("DueDays", "10"), ("MaxUploadAttempts", "3"),
            ("PaymentBankAccount_Payments.Manual", "bank-shared"));
        // Switching the store scope changes which store later requests of this client edit. The
        // finally below switches back to 0 because other tests share this client.
        await PostAsync("/Admin/Common/SetStoreScope", token, ("storeId", "2"), ("returnUrl", "/"));
        try
        {
            (html, token) = await GetPageAsync("/Admin/SageAccountingSettings/Configure");
            // At a store scope, each setting gets an _OverrideForStore checkbox.
            Assert.Contains("name=\"DueDays_OverrideForStore\"", html);
            // Only DueDays is flagged for override, so 20 is stored for store 2 while
            // MaxUploadAttempts 7 is not. The manual payment method's bank account equals the
            // shared value, so it gets no store entry; CheckMoneyOrder's bank-store value differs,
            // so it is stored for store 2.
            await PostAsync("/Admin/SageAccountingSettings/Configure", token, ("save", ""), ("DueDays", "20"), ("DueDays_OverrideForStore", "true"),
                ("MaxUploadAttempts", "7"), ("PaymentBankAccount_Payments.Manual", "bank-shared"), ("PaymentBankAccount_Payments.CheckMoneyOrder", "bank-store"));
        }
        finally
        {
            await PostAsync("/Admin/Common/SetStoreScope", token, ("storeId", "0"), ("returnUrl", "/"));
        }

        await UseAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            // Loading for store 2 gives that store's own values and falls back to the shared ones
            // elsewhere. That is why store 2 reads DueDays 20 but MaxUploadAttempts 3.
            var store = await settingService.LoadSettingAsync<SageAccountingSettings>(2);
            var shared = await settingService.LoadSettingAsync<SageAccountingSettings>();
            Assert.Equal((20, 3), (store.DueDays, store.MaxUploadAttempts));
            Assert.Equal((10, 3), (shared.DueDays, shared.MaxUploadAttempts));
            // No setting exists for store 2 under the manual payment method's key, because the
            // posted value matched the shared one.
            Assert.Null(await settingService.GetSettingAsync(SageAccountingDefaults.PaymentAccountSettingPrefix + "Payments.Manual", 2));
            Assert.Equal("bank-store", await settingService.GetSettingByKeyAsync<string>(
                SageAccountingDefaults.PaymentAccountSettingPrefix + "Payments.CheckMoneyOrder", string.Empty, 2));
            return 0;
        });
    }
}
