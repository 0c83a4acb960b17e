/*
 * Checks the trial licence through a fresh host per test, each on its own temp SQLite file, so
 * every test starts with a trial that began at install. The tests read the system warnings and
 * configure pages, move the stored trial start back to expire the trial, and post the extend-trial
 * form. The licence server's refusal is expected to leave the trial end unchanged.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MelveVo.Plugin.Misc.SageAccounting.Services;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.SageAccounting.Tests;

public class LicenceTests
{
    /// <summary>
    /// A new file per call means a fresh install and a fresh trial start.
    /// </summary>
    private static WebApplicationFactory<Program> StartHost() => new WebApplicationFactory<Program>().WithWebHostBuilder(host => host
        .UseSetting("Host:DataFile", Path.Combine(Path.GetTempPath(), $"licence-{Guid.NewGuid():N}.db")).UseSetting("SageApi:Enabled", "false"));

    [Fact]
    public async Task SystemWarningsShowTheTrialStartedAtInstall()
    {
        await using var factory = StartHost();
        var warnings = await factory.CreateClient().GetStringAsync("/Admin/Common/Warnings");

        // The install happened moments earlier, so thirty days from now, as a date only, matches
        // the trial end.
        Assert.Contains($"{PluginLog.SystemName}=> Trial period: 30 day(s) left, it ends on {DateTime.UtcNow.AddDays(30):yyyy-MM-dd}.", warnings);
    }

    [Fact]
    public async Task TrialStartMovedBackPastThePeriodStopsExportsAndStockDownload()
    {
        await using var factory = StartHost();
        // Creating the client starts the host before services are taken from it.
        factory.CreateClient();
        using var scope = factory.Services.CreateScope();
        var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<SageAccountingSettings>();
        settings.DownloadStock = true;
        await settingService.SaveSettingAsync(settings);
        var service = scope.ServiceProvider.GetRequiredService<ISageAccountingService>();
        // While the trial runs, an export reports no errors.
        Assert.Empty((await service.ExportOrdersAsync()).Errors);

        // Writing the trial start 31 days back puts the end (start plus 30 days) at yesterday: -31
        // + 30 = -1.
        await settingService.SetSettingAsync(TestDataPlugin.TrialStartSettingKey, DateTime.UtcNow.AddDays(-31).ToString("o", CultureInfo.InvariantCulture));

        var expected = $"The 30-day trial period ended on {DateTime.UtcNow.AddDays(-1):yyyy-MM-dd}. Exports to Sage are stopped.";
        // The export and the stock download must both return this same message.
        Assert.Equal(expected, Assert.Single((await service.ExportOrdersAsync()).Errors));
        Assert.Equal(expected, await service.DownloadStockAsync());
    }

    [Fact]
    public async Task ConfigurePageShowsLicenceStatusStoreUrlAndTrialEnd()
    {
        await using var factory = StartHost();
        var html = await factory.CreateClient().GetStringAsync("/Admin/SageAccountingSettings/Configure");

        Assert.Contains($"<span id=\"license-status\">{LicenseStatus.Unregistered}</span>", html);
        Assert.Contains("<span id=\"store-url\">http://127.0.0.1:", html);
        Assert.Contains($"<span id=\"trial-end\">{DateTime.UtcNow.AddDays(30):yyyy-MM-dd}</span>", html);
    }

    [Fact]
    public async Task ExtendTrialAnswersWithTheLicenceServersRefusal()
    {
        await using var factory = StartHost();
        var client = factory.CreateClient();
        var html = await client.GetStringAsync("/Admin/SageAccountingSettings/Configure");
        var token = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

        // The post carries only the antiforgery token.
        var response = await client.PostAsync("/Admin/SageAccountingSettings/ExtendTrial",
            new FormUrlEncodedContent([new("__RequestVerificationToken", token)]));

        html = await response.Content.ReadAsStringAsync();
        Assert.Contains("The licence server refused to renew the trial period.", html);
        // The trial end still shows 30 days from install.
        Assert.Contains($"<span id=\"trial-end\">{DateTime.UtcNow.AddDays(30):yyyy-MM-dd}</span>", html);
    }
}
