// Stands in for the nopCommerce host's service registration and start: registers every Nop service of the stand-in,
// creates the host's tables in the SQLite file and sets EngineContext.Current.
using LinqToDB.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace Nop.Core.Infrastructure;

public static partial class NopStandIn
{
    /// <summary>Registers the Nop services over the SQLite file (created when missing)</summary>
    public static IServiceCollection AddNopStandIn(this IServiceCollection services, string dataFilePath)
    {
        services.AddHttpContextAccessor();
        // All data lives in one SQLite file; the nopCommerce host instead connects to the SQL
        // Server, MySQL or PostgreSQL database configured for it.
        services.AddSingleton(new NopDataProvider(dataFilePath));
        services.AddSingleton<IMigrationManager, MigrationManager>();
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.AddSingleton<INopFileProvider>(provider =>
            new NopFileProvider(provider.GetService<IWebHostEnvironment>()?.ContentRootPath ?? AppContext.BaseDirectory));

        services.AddScoped<IWorkContext, WorkContext>();
        services.AddScoped<IStoreContext, StoreContext>();
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<ILogger, DefaultLogger>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<ITaxCategoryService, TaxCategoryService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<IStateProvinceService, StateProvinceService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<IDateTimeHelper, DateTimeHelper>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IProductAttributeService, ProductAttributeService>();
        services.AddScoped<IProductAttributeParser, ProductAttributeParser>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IGiftCardService, GiftCardService>();
        services.AddScoped<IRewardPointService, RewardPointService>();
        services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
        services.AddScoped<IPluginService, PluginService>();
        services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
        services.AddScoped<IScheduleTaskRunner, ScheduleTaskRunner>();
        services.AddScoped<IPermissionService, PermissionService>();

        // settings objects are injected as they are stored
        services.AddScoped(provider => provider.GetRequiredService<ISettingService>().LoadSettingAsync<TaxSettings>().GetAwaiter().GetResult());
        // Only these two settings classes are registered, each loaded with no store id argument;
        // the nopCommerce host registers every ISettings type it finds, loaded for the current
        // store.
        services.AddScoped(provider => provider.GetRequiredService<ISettingService>().LoadSettingAsync<CurrencySettings>().GetAwaiter().GetResult());

        return services;
    }

    /// <summary>Registers a payment method of the shop (what IPaymentPluginManager loads)</summary>
    public static IServiceCollection AddNopPaymentMethod(this IServiceCollection services, string systemName, string friendlyName,
        int displayOrder = 0) =>
        services.AddSingleton<IPaymentMethod>(new PaymentMethod(systemName, friendlyName, displayOrder));

    /// <summary>Creates the host's tables when missing, the admin customer, and sets EngineContext.Current</summary>
    public static async Task InitializeNopStandInAsync(this IServiceProvider provider)
    {
        var dataProvider = provider.GetRequiredService<NopDataProvider>();
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(dataProvider.DataFilePath)!);
        await using (var db = dataProvider.CreateDataConnection())
            await db.ExecuteAsync("PRAGMA journal_mode=WAL;");

        // Tables are created straight from the entity types when missing; the nopCommerce host
        // builds its schema by running its own migrations at installation.
        await dataProvider.CreateTableIfNotExistsAsync<Setting>();
        await dataProvider.CreateTableIfNotExistsAsync<GenericAttribute>();
        await dataProvider.CreateTableIfNotExistsAsync<LocaleStringResource>();
        await dataProvider.CreateTableIfNotExistsAsync<Log>();
        await dataProvider.CreateTableIfNotExistsAsync<ScheduleTask>();
        await dataProvider.CreateTableIfNotExistsAsync<PermissionRecord>();
        await dataProvider.CreateTableIfNotExistsAsync<PluginInstallation>();
        await dataProvider.CreateTableIfNotExistsAsync<Store>();
        await dataProvider.CreateTableIfNotExistsAsync<Customer>();
        await dataProvider.CreateTableIfNotExistsAsync<RewardPointsHistory>();
        await dataProvider.CreateTableIfNotExistsAsync<Address>();
        await dataProvider.CreateTableIfNotExistsAsync<Country>();
        await dataProvider.CreateTableIfNotExistsAsync<StateProvince>();
        await dataProvider.CreateTableIfNotExistsAsync<Currency>();
        await dataProvider.CreateTableIfNotExistsAsync<TaxCategory>();
        await dataProvider.CreateTableIfNotExistsAsync<Product>();
        await dataProvider.CreateTableIfNotExistsAsync<ProductAttributeCombination>();
        await dataProvider.CreateTableIfNotExistsAsync<StockQuantityHistory>();
        await dataProvider.CreateTableIfNotExistsAsync<Order>();
        await dataProvider.CreateTableIfNotExistsAsync<OrderItem>();
        await dataProvider.CreateTableIfNotExistsAsync<OrderNote>();
        await dataProvider.CreateTableIfNotExistsAsync<GiftCard>();
        await dataProvider.CreateTableIfNotExistsAsync<GiftCardUsageHistory>();

        using (var scope = provider.CreateScope())
        {
            var customers = scope.ServiceProvider.GetRequiredService<IRepository<Customer>>();
            if (!customers.Table.Any(c => c.SystemName == WorkContext.AdminUsername))
                await customers.InsertAsync(new Customer
                {
                    CustomerGuid = Guid.NewGuid(),
                    Username = WorkContext.AdminUsername,
                    Email = "admin@example.com",
                    SystemName = WorkContext.AdminUsername,
                    Active = true,
                    CreatedOnUtc = DateTime.UtcNow
                }, false);
        }

        EngineContext.Replace(new NopEngine(provider));
    }
}
