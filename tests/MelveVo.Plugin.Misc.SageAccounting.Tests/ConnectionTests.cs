/*
 * Tests the plug-in's sign-in to Sage, its choice of business, token renewal, cached lists and
 * disconnection against one SageApi server that the whole test run shares. xUnit creates a new
 * ConnectionTests instance for each test, so each test gets its own host and SQLite file, all
 * pointing at that server. The flow has three steps. The configure form is posted with a button
 * name, and its redirect is followed with a separate client acting as the browser at Sage. The
 * callback is then requested through the admin client. Results are read from the plug-in's
 * settings and state service, and from SageStore under its Sync lock. Because the store outlives
 * every test, tests look tokens up by their value instead of counting them.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.SageAccounting.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Configuration;
using SageApi;

namespace MelveVo.Plugin.Misc.SageAccounting.Tests;

/// <summary>
/// One Sage stand-in on a free 127.0.0.1 port for the whole test run (the plug-in's Sage addresses are process-wide);
/// hosts built here don't start their own and point Sage:BaseUrl at it.
/// </summary>
public static class SageStandIn
{
    /// <summary>
    /// Lazy starts the server on first use, and its default thread-safe mode makes one start even
    /// if tests run in parallel. Port 0 lets the operating system choose a free port. A static
    /// initializer cannot await, so the start blocks with GetAwaiter().GetResult().
    /// </summary>
    private static readonly Lazy<WebApplication> _server = new(() => SageApiServer.StartAsync("http://127.0.0.1:0").GetAwaiter().GetResult());

    /// <summary>
    /// Read after the server has started, so it gives the address actually bound rather than port
    /// 0.
    /// </summary>
    public static string Url => _server.Value.Urls.First();

    /// <summary>
    /// The server's own SageStore, which tests read and change directly; every access takes
    /// Store.Sync.
    /// </summary>
    public static SageStore Store => _server.Value.Services.GetRequiredService<SageStore>();

    /// <summary>
    /// Each call gives a new host with its own database file. That host's own Sage API server is
    /// off, and Sage:BaseUrl points at the shared one.
    /// </summary>
    public static WebApplicationFactory<Program> CreateHost() => new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
        .UseSetting("Host:DataFile", Path.Combine(Path.GetTempPath(), $"sage-tests-{Guid.NewGuid():N}.db"))
        .UseSetting("SageApi:Enabled", "false")
        .UseSetting("Sage:BaseUrl", Url));
}

public class ConnectionTests : IDisposable
{
    private const string ConfigureUrl = "/Admin/SageAccountingSettings/Configure";
    private readonly WebApplicationFactory<Program> _host = SageStandIn.CreateHost();
    private readonly HttpClient _client;

    public ConnectionTests()
    {
        // Redirects are not followed, so the redirect to Sage's authorize address and the
        // callback's redirect can be inspected.
        _client = _host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Loads the page first to get a fresh antiforgery token. Copies the given fields, then sets
    /// the token and the button (its name as both key and value), so these two win over any field
    /// with the same key.
    /// </summary>
    private async Task<HttpResponseMessage> PostConfigureAsync(string button, Dictionary<string, string>? fields = null)
    {
        var page = await _client.GetStringAsync(ConfigureUrl);
        var form = new Dictionary<string, string>(fields ?? new Dictionary<string, string>())
        {
            ["__RequestVerificationToken"] = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value,
            [button] = button
        };
        return await _client.PostAsync(ConfigureUrl, new FormUrlEncodedContent(form));
    }

    /// <summary>The notifications the host layout shows on the next page.</summary>
    private async Task<string> NextPageAsync() => WebUtility.HtmlDecode(await _client.GetStringAsync("/Admin/Plugin/List"));

    /// <summary>
    /// The refresh token is not read from the settings but from ISageAccountingStateService for the
    /// same store. It is copied onto the settings object so tests can assert on one object; storeId
    /// 0 is the shared scope.
    /// </summary>
    private async Task<SageAccountingSettings> SettingsAsync(int storeId = 0)
    {
        using var scope = _host.Services.CreateScope();
        var settings = await scope.ServiceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<SageAccountingSettings>(storeId);
        settings.RefreshToken = await scope.ServiceProvider.GetRequiredService<ISageAccountingStateService>().GetValueAsync(SageStateKeys.RefreshToken, storeId);
        return settings;
    }

    /// <summary>
    /// The chosen scope sticks to this client's later requests until it is changed again.
    /// </summary>
    private async Task StoreScopeAsync(int storeId)
    {
        var page = await _client.GetStringAsync(ConfigureUrl);
        await _client.PostAsync("/Admin/Common/SetStoreScope", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["storeId"] = storeId.ToString(), ["returnUrl"] = ConfigureUrl,
            ["__RequestVerificationToken"] = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value
        }));
    }

    /// <summary>Connect on the configure page, let the stand-in approve the sign-in and come back through the callback.</summary>
    private async Task<string> ConnectAsync(string country = "gb")
    {
        // The override flags make these values count for the current store when a store scope is
        // active.
        var connect = await PostConfigureAsync("connect", new()
        {
            ["ClientId"] = SageApiServer.DefaultClientId, ["ClientSecret"] = SageApiServer.DefaultClientSecret, ["AuthorizationCountry"] = country,
            ["ClientId_OverrideForStore"] = "true", ["ClientSecret_OverrideForStore"] = "true", ["AuthorizationCountry_OverrideForStore"] = "true"
        });
        // The connect post must redirect to the server's central authorize endpoint.
        Assert.StartsWith(SageStandIn.Url + "/oauth2/auth/central?", connect.Headers.Location!.ToString());

        // A client without the admin session visits the authorize address, as a browser would, and
        // gets the redirect to the plug-in's callback.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var approved = await browser.GetAsync(connect.Headers.Location);
        var callback = approved.Headers.Location!;
        Assert.Equal("/MelveVoSageAuth/Callback", callback.AbsolutePath);

        // The callback is called through the admin client, whose session owns the saved OAuth
        // state. Only path and query are sent, so the request reaches the test host.
        Assert.Equal(HttpStatusCode.Redirect, (await _client.GetAsync(callback.PathAndQuery)).StatusCode);
        return await NextPageAsync();
    }

    [Fact]
    public async Task Connect_StoresTheRefreshTokenAndTheBusinessOfTheSelectedCountry()
    {
        // Country "de" must lead to the business whose country id is DE.
        var page = await ConnectAsync("de");

        var settings = await SettingsAsync();
        var business = SageStandIn.Store.Businesses.Single(item => (string?)item.Business["country"]!["id"] == "DE");
        Assert.Contains("Connected to Melve Handel GmbH", page);
        Assert.Equal(business.Id, settings.BusinessId);
        // The zero tax rate id comes from the server's tax rate ids, built as country plus "_"
        // plus rate id; for DE and ZERO that gives DE_ZERO.
        Assert.Equal(("Melve Handel GmbH", "DE", "EUR", "DE_ZERO"), (settings.BusinessName, settings.BusinessCountryCode, settings.BusinessCurrency, settings.ZeroTaxRateId));
        // Sync is taken because the server's request threads change the same dictionaries.
        lock (SageStandIn.Store.Sync)
            Assert.False(SageStandIn.Store.RefreshTokens[settings.RefreshToken!].Revoked);
    }

    [Fact]
    public async Task Callback_RefusesAnAuthorizeErrorAndAWrongOrExpiredState()
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // Each call starts a new connect and so a new state. It can age that state, follows the
        // authorize redirect, lets the caller rewrite the callback query and returns the next
        // page's notifications.
        async Task<string> CallbackAsync(string clientId, Func<string, string> query, bool expire = false)
        {
            var connect = await PostConfigureAsync("connect", new() { ["ClientId"] = clientId, ["ClientSecret"] = SageApiServer.DefaultClientSecret });
            if (expire)
            {
                using var scope = _host.Services.CreateScope();
                var attributes = scope.ServiceProvider.GetRequiredService<IGenericAttributeService>();
                var customer = await scope.ServiceProvider.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();
                // The saved state is a customer attribute of three parts joined by '|'. The first
                // two parts are kept and the third is replaced with ticks from 31 minutes ago,
                // which the callback must refuse as expired.
                var saved = (await attributes.GetAttributeAsync<string>(customer, "ZENDATRA.SageAccounting.OAuthState")).Split('|');
                await attributes.SaveAttributeAsync(customer, "ZENDATRA.SageAccounting.OAuthState", $"{saved[0]}|{saved[1]}|{DateTime.UtcNow.AddMinutes(-31).Ticks}");
            }

            var callback = (await browser.GetAsync(connect.Headers.Location)).Headers.Location!;
            await _client.GetAsync(callback.AbsolutePath + query(callback.Query));
            return await NextPageAsync();
        }

        // An unknown client id makes the authorize step answer unauthorized_client, which the
        // callback reports as a failed connection.
        Assert.Contains("Connecting to Sage failed: unauthorized_client", await CallbackAsync("someone-else", query => query));
        // Replacing the state in the query with "forged" must be refused just like an expired
        // state.
        Assert.Contains("invalid or expired", await CallbackAsync(SageApiServer.DefaultClientId, query => Regex.Replace(query, "state=[^&]*", "state=forged")));
        Assert.Contains("invalid or expired", await CallbackAsync(SageApiServer.DefaultClientId, query => query, expire: true));
        // None of the three refused callbacks may leave a refresh token behind.
        Assert.True(string.IsNullOrEmpty((await SettingsAsync()).RefreshToken));
    }

    [Fact]
    public async Task ChooseAnotherBusiness_StoresItsNameCountryAndCurrency()
    {
        await ConnectAsync();
        var other = SageStandIn.Store.Businesses.Single(item => (string?)item.Business["country"]!["id"] == "DE");

        // Saving with the DE business's id, after connecting to the GB one, must store that
        // business's name, country code and currency.
        await PostConfigureAsync("save", new() { ["ClientId"] = SageApiServer.DefaultClientId, ["BusinessId"] = other.Id });

        var settings = await SettingsAsync();
        Assert.Equal((other.Id, "Melve Handel GmbH", "DE", "EUR"), (settings.BusinessId, settings.BusinessName, settings.BusinessCountryCode, settings.BusinessCurrency));
    }

    [Fact]
    public async Task TestConnection_ShowsTheBusiness()
    {
        await ConnectAsync();

        await PostConfigureAsync("testconnection");

        Assert.Contains("Melve Trading Ltd", await NextPageAsync());
    }

    [Fact]
    public async Task TestConnection_AfterTheAccessTokenExpired_RenewsItAndStoresTheRotatedRefreshToken()
    {
        await ConnectAsync();
        // The refresh token issued at connect; it is needed later to follow the rotation.
        var issued = (await SettingsAsync()).RefreshToken!;
        // the access token's lifetime is over, at Sage and in the plug-in's cache
        lock (SageStandIn.Store.Sync)
            SageStandIn.Store.AccessTokens.Clear();
        // ClearAccessTokens is a static call, so it empties the plug-in's token cache for the
        // whole process, not just this host.
        SageHttpClient.ClearAccessTokens();

        // With no valid access token, the test must get a new one with the refresh token. The
        // server then replaces that refresh token with a new one.
        await PostConfigureAsync("testconnection");

        Assert.Contains("Melve Trading Ltd", await NextPageAsync());
        var stored = (await SettingsAsync()).RefreshToken!;
        lock (SageStandIn.Store.Sync)
        {
            // The issued token must point to the stored one through ReplacedBy, and the stored one
            // must not be replaced yet. So the plug-in keeps the newest token of the chain.
            Assert.Equal(stored, SageStandIn.Store.RefreshTokens[issued].ReplacedBy);
            Assert.Null(SageStandIn.Store.RefreshTokens[stored].ReplacedBy);
        }
    }

    [Fact]
    public async Task ReloadLists_ClearsTheCachedSageLists()
    {
        await ConnectAsync();
        using var scope = _host.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<ISageAccountingService>();
        var settings = await SettingsAsync();
        // This first call fills the plug-in's cached ledger account list for store 0.
        var before = (await service.GetLedgerAccountsAsync(settings, 0)).Accounts!.Count;
        var business = SageStandIn.Store.Business(settings.BusinessId)!;
        // Adds an account straight into the server's business under its lock, behind the plug-in's
        // back.
        lock (SageStandIn.Store.Sync)
            business.Of("ledger_accounts").Add(new System.Text.Json.Nodes.JsonObject { ["id"] = SageStore.NewId(), ["displayed_as"] = "Added later", ["name"] = "Added later", ["nominal_code"] = "4999", ["visible_in_sales"] = true });

        // The count is unchanged because the list still comes from the cache.
        Assert.Equal(before, (await service.GetLedgerAccountsAsync(settings, 0)).Accounts!.Count);
        // reloadlists drops the cached lists, so the next call fetches them again and sees one
        // more account.
        await PostConfigureAsync("reloadlists");

        Assert.Equal(before + 1, (await service.GetLedgerAccountsAsync(settings, 0)).Accounts!.Count);
    }

    [Fact]
    public async Task Disconnect_RevokesTheTokenAtSageAndClearsTheBusiness()
    {
        await ConnectAsync();
        var refreshToken = (await SettingsAsync()).RefreshToken!;

        // Disconnecting must revoke the refresh token at the server and clear both the stored
        // token and the business id.
        await PostConfigureAsync("disconnect");

        var settings = await SettingsAsync();
        Assert.True(string.IsNullOrEmpty(settings.RefreshToken));
        Assert.True(string.IsNullOrEmpty(settings.BusinessId));
        lock (SageStandIn.Store.Sync)
            Assert.True(SageStandIn.Store.RefreshTokens[refreshToken].Revoked);
    }

    [Fact]
    public async Task Disconnect_AtAStoreScope_RefusesTheSharedConnectionAndRevokesOnlyTheStoresOwn()
    {
        await ConnectAsync();
        var shared = (await SettingsAsync()).RefreshToken!;
        // From here on, the configure page edits store 1.
        await StoreScopeAsync(1);

        // Store 1 has no connection of its own yet, so the disconnect is refused and the
        // notification points to the connection saved for all stores.
        await PostConfigureAsync("disconnect");
        Assert.Contains("saved for all stores", await NextPageAsync());

        // Connecting at this store scope, with the override flags from ConnectAsync, saves the DE
        // business and a refresh token for store 1 only.
        await ConnectAsync("de");
        var own = (await SettingsAsync(1)).RefreshToken!;
        await PostConfigureAsync("disconnect");

        Assert.Contains("Disconnected from Sage", await NextPageAsync());
        // Once store 1's own connection is gone, it reads the shared BusinessId again:
        // Businesses[0] is the first business seeded, the GB one the shared connection chose.
        Assert.Equal(SageStandIn.Store.Businesses[0].Id, (await SettingsAsync(1)).BusinessId);
        lock (SageStandIn.Store.Sync)
        {
            Assert.True(SageStandIn.Store.RefreshTokens[own].Revoked);
            // The shared refresh token must stay valid; only store 1's token is revoked.
            Assert.False(SageStandIn.Store.RefreshTokens[shared].Revoked);
        }
    }
}
