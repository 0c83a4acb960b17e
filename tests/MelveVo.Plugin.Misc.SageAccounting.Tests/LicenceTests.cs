using System.Globalization;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;

// the host stand-in keeps one static engine context, so the hosts the tests start run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Misc.SageAccounting.Tests;

public class LicenceTests
{
    private static WebApplicationFactory<Program> StartHost() => new WebApplicationFactory<Program>().WithWebHostBuilder(host => host
        .UseSetting("Host:DataFile", Path.Combine(Path.GetTempPath(), $"licence-{Guid.NewGuid():N}.db")).UseSetting("SageApi:Enabled", "false"));

    [Fact]
    public async Task SystemWarningsShowTheTrialStartedAtInstall()
    {
        await using var factory = StartHost();
        var warnings = await factory.CreateClient().GetStringAsync("/Admin/Common/Warnings");

        Assert.Contains($"{PluginLog.SystemName}=> Trial period: 30 day(s) left, it ends on {DateTime.UtcNow.AddDays(30):yyyy-MM-dd}.", warnings);
    }
}
