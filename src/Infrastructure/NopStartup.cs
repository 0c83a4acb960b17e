using MelveVo.Plugin.Misc.SageAccounting.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.SageAccounting.Infrastructure;

/// <summary>
/// Registers the plug-in's services
/// </summary>
public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<TestDataPlugin>();
        services.AddScoped<ISageAccountingStateService, SageAccountingStateService>();
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    public int Order => 3000;
}
