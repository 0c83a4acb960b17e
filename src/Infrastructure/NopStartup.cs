/*
 * Registers the plug-in with the container at startup. This covers a typed HttpClient for Sage,
 * scoped services for state, sync records, logs, tax mappings and the export itself, the order
 * event consumers and the two scheduled task classes. The Sage base URL is read from configuration
 * before the client is registered.
 */
using MelveVo.Plugin.Misc.SageAccounting.Logger;
using MelveVo.Plugin.Misc.SageAccounting.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.SageAccounting.Infrastructure;

/// <summary>
/// Registers the plug-in's services
/// </summary>
public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        //every Sage address points at this one when it is set
        SageAccountingDefaults.SageBaseUrl = configuration["Sage:BaseUrl"];

        // The base address is assigned inside the factory lambda, so BaseUrl is read each time a
        // SageHttpClient is created rather than once here.
        services.AddHttpClient<SageHttpClient>(client => client.BaseAddress = new Uri(SageAccountingDefaults.BaseUrl));

        //the callers write only while showDebugInfo is on, so the logger itself writes what it is given
        services.AddScoped(_ => new ZENDATRALogger(true));
        services.AddScoped<TestDataPlugin>();
        services.AddScoped<SageInvoiceBuilder>();
        services.AddScoped<ISageAccountingStateService, SageAccountingStateService>();
        services.AddScoped<ISageOrderSyncService, SageOrderSyncService>();
        services.AddScoped<ISageLogService, SageLogService>();
        services.AddScoped<ISageTaxMappingService, SageTaxMappingService>();
        services.AddScoped<ISageAccountingService, SageAccountingService>();

        // OrderEventConsumer handles four order events; each registration gets its own instance
        // per scope.
        services.AddScoped<IConsumer<OrderPlacedEvent>, OrderEventConsumer>();
        services.AddScoped<IConsumer<OrderPaidEvent>, OrderEventConsumer>();
        services.AddScoped<IConsumer<OrderRefundedEvent>, OrderEventConsumer>();
        services.AddScoped<IConsumer<OrderStatusChangedEvent>, OrderEventConsumer>();
        services.AddScoped<IConsumer<SystemWarningCreatedEvent>, SystemWarningCreatedEventConsumer>();

        services.AddScoped<SageAccountingTask>();
        services.AddScoped<SageStockTask>();
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Startup classes run in ascending Order, so this runs after the host's lower-ordered ones.
    /// </summary>
    public int Order => 3000;
}
