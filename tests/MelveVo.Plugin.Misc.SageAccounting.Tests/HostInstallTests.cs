/*
 * Installs and uninstalls the plug-in through a real host on a temp SQLite file, checking the
 * database directly after each step. The first start is expected to create the five plug-in
 * tables, a declared index on SageOrderSync, settings, locale resources and two schedule tasks.
 * Posting the plug-in list's uninstall form must remove all of these except the two sync tables.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;

// the host stand-in keeps one static engine context, so the hosts the tests start run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Misc.SageAccounting.Tests;

public class HostInstallTests
{
    /// <summary>
    /// Opens its own connection with pooling off, so the connection is really closed on dispose;
    /// SQLite returns count(*) as a 64-bit integer, hence the cast to long.
    /// </summary>
    private static long Count(string dataFile, string sql)
    {
        using var connection = new SqliteConnection($"Data Source={dataFile};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return (long)command.ExecuteScalar()!;
    }

    [Fact]
    public async Task FirstStartInstallsThePluginAndThePluginListUninstallsIt()
    {
        var dataFile = Path.Combine(Path.GetTempPath(), $"nophost-{Guid.NewGuid():N}.db");
        await using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host
            .UseSetting("Host:DataFile", dataFile).UseSetting("SageApi:Enabled", "false"));
        var client = factory.CreateClient();

        var list = await client.GetStringAsync("/Admin/Plugin/List");
        Assert.Contains("/Admin/SageAccountingSettings/Configure", list);
        // Counts how many of the quoted table names exist.
        long Tables(string names) => Count(dataFile, $"select count(*) from sqlite_master where type = 'table' and name in ({names})");
        const string syncTables = "'SageOrderSync', 'SageRefundSync'", otherTables = "'SageLog', 'SageTaxMapping', 'SageAccountingState'";
        long Settings() => Count(dataFile, "select count(*) from Setting where Name like 'sageaccountingsettings.%'");
        long Resources() => Count(dataFile, "select count(*) from LocaleStringResource where ResourceName like '%sage%'");
        long Tasks() => Count(dataFile, "select count(*) from ScheduleTask where Type like '%SageAccounting%' or Type like '%SageStockTask%'");
        Assert.Equal(2, Tables(syncTables));
        Assert.Equal(3, Tables(otherTables));
        // "sql is not null" leaves out SQLite's automatic indexes, so only declared indexes count.
        Assert.True(Count(dataFile, "select count(*) from sqlite_master where type = 'index' and sql is not null and tbl_name = 'SageOrderSync'") > 0);
        Assert.True(Settings() > 0);
        Assert.True(Resources() > 0);
        Assert.Equal(2, Tasks());

        // The antiforgery token and the system name are scraped from the list page's HTML;
        // Regex.Match takes the first match on the page.
        var token = Regex.Match(list, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var systemName = Regex.Match(list, "name=\"systemName\" value=\"([^\"]+)\"").Groups[1].Value;
        var response = await client.PostAsync("/Admin/Plugin/Uninstall", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["systemName"] = systemName, ["__RequestVerificationToken"] = token
        }));
        response.EnsureSuccessStatusCode();

        // the migrations' Down keeps the order and refund sync records
        Assert.Equal(2, Tables(syncTables));
        Assert.Equal(0, Tables(otherTables));
        Assert.Equal(0, Settings());
        Assert.Equal(0, Resources());
        Assert.Equal(0, Tasks());
        // The page returned after the uninstall no longer links to the configure page.
        Assert.DoesNotContain("/Admin/SageAccountingSettings/Configure", await response.Content.ReadAsStringAsync());
    }
}
