// Stands in for the nopCommerce installation: on first start seeds a small demo shop, grants the admin the standard
// permissions and installs every plug-in found.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.Security;

namespace NopHost;

public static class DemoShop
{
    /// <summary>The shop's payment methods (system name, friendly name)</summary>
    public static readonly IList<(string SystemName, string FriendlyName)> PaymentMethods =
        [("Payments.CheckMoneyOrder", "Check / Money Order"), ("Payments.Manual", "Credit Card (manual)")];

    /// <summary>
    /// Only two permissions are listed, far fewer than nopCommerce's standard set; with this stub's
    /// permission service, any system name without a record is refused.
    /// </summary>
    private sealed class HostPermissions : IPermissionConfigManager
    {
        public IList<PermissionConfig> AllConfigs { get; } =
        [
            new("Admin area. Manage settings", StandardPermission.Configuration.MANAGE_SETTINGS, "Configuration"),
            new("Admin area. Orders. Create, edit, delete", "Orders.OrdersCreateEditDelete", "Orders")
        ];
    }

    /// <summary>
    /// Reads the size from the last dash-separated part of the SKU (TSHIRT-BLUE-M gives "Size: M")
    /// instead of from the attributes XML, as nopCommerce's attribute formatter does; a null SKU
    /// gives "Size: " with nothing after it.
    /// </summary>
    public static string DescribeCombination(ProductAttributeCombination combination) =>
        $"Size: {combination.Sku?.Split('-').Last()}";

    private static string SizeXml(int valueId) =>
        $"<Attributes><ProductAttribute ID=\"1\"><ProductAttributeValue><Value>{valueId}</Value></ProductAttributeValue></ProductAttribute></Attributes>";

    /// <summary>Seeds the shop when the data file has no store yet; the first store's Url is the host's own address.</summary>
    public static async Task SeedAsync(IServiceProvider rootServices, string hostUrl)
    {
        using var scope = rootServices.CreateScope();
        var services = scope.ServiceProvider;
        T Get<T>() where T : notnull => services.GetRequiredService<T>();
        async Task<T> Insert<T>(T entity) where T : Nop.Core.BaseEntity
        {
            await Get<IRepository<T>>().InsertAsync(entity, false);
            return entity;
        }

        if (Get<IRepository<Store>>().Table.Any())
            return;

        await Insert(new Store { Name = "Demo store", Url = hostUrl + "/", Hosts = "127.0.0.1", DisplayOrder = 1 });
        await Insert(new Store { Name = "Second store", Url = hostUrl + "/second/", DisplayOrder = 2 });

        var pound = await Insert(new Currency { Name = "British pound", CurrencyCode = "GBP", Rate = 1m, DisplayOrder = 1, Published = true });
        await Insert(new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 1.17m, DisplayOrder = 2, Published = true });
        var settingService = Get<ISettingService>();
        await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = pound.Id });

        var gb = await Insert(new Country { Name = "United Kingdom", TwoLetterIsoCode = "GB", ThreeLetterIsoCode = "GBR", Published = true, DisplayOrder = 1 });
        var ie = await Insert(new Country { Name = "Ireland", TwoLetterIsoCode = "IE", ThreeLetterIsoCode = "IRL", Published = true, DisplayOrder = 2 });
        var us = await Insert(new Country { Name = "United States", TwoLetterIsoCode = "US", ThreeLetterIsoCode = "USA", Published = true, DisplayOrder = 3 });
        var england = await Insert(new StateProvince { CountryId = gb.Id, Name = "England", Abbreviation = "ENG", Published = true });
        await Insert(new StateProvince { CountryId = gb.Id, Name = "Scotland", Abbreviation = "SCT", Published = true });
        var dublin = await Insert(new StateProvince { CountryId = ie.Id, Name = "Dublin", Abbreviation = "D", Published = true });
        var newYork = await Insert(new StateProvince { CountryId = us.Id, Name = "New York", Abbreviation = "NY", Published = true });
        await Insert(new StateProvince { CountryId = us.Id, Name = "California", Abbreviation = "CA", Published = true });

        var standard = await Insert(new TaxCategory { Name = "Standard", DisplayOrder = 1 });
        await Insert(new TaxCategory { Name = "Zero rated", DisplayOrder = 2 });
        await settingService.SaveSettingAsync(new TaxSettings
        {
            TaxBasedOn = TaxBasedOn.BillingAddress,
            ShippingTaxClassId = standard.Id,
            PaymentMethodAdditionalFeeTaxClassId = standard.Id
        });

        async Task<Customer> CustomerAsync(string email, string first, string last, string company, Country country,
            StateProvince state, string city, string street, string zip)
        {
            var address = await Insert(new Address
            {
                FirstName = first, LastName = last, Email = email, Company = company, CountryId = country.Id,
                StateProvinceId = state?.Id, City = city, Address1 = street, ZipPostalCode = zip, PhoneNumber = "0100 200 300",
                CreatedOnUtc = DateTime.UtcNow
            });
            return await Insert(new Customer
            {
                CustomerGuid = Guid.NewGuid(), Email = email, Username = email, Active = true,
                BillingAddressId = address.Id, ShippingAddressId = address.Id, CreatedOnUtc = DateTime.UtcNow
            });
        }

        var alice = await CustomerAsync("alice@example.com", "Alice", "Archer", null, gb, england, "London", "1 High Street", "SW1A 1AA");
        var bruno = await CustomerAsync("bruno@example.com", "Bruno", "Byrne", "Byrne Trading Ltd", ie, dublin, "Dublin", "2 Quay Street", "D02 XY45");
        var carla = await CustomerAsync("carla@example.com", "Carla", "Cruz", null, us, newYork, "New York", "3 Fifth Avenue", "10001");

        var mug = await Insert(new Product { Name = "Coffee mug", Sku = "MUG-01", Gtin = "5012345678900", Price = 10m, TaxCategoryId = standard.Id, ManageInventoryMethod = ManageInventoryMethod.ManageStock, StockQuantity = 100, Published = true, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow });
        var shirt = await Insert(new Product { Name = "Blue T-shirt", Sku = "TSHIRT-BLUE", Price = 12.5m, TaxCategoryId = standard.Id, ManageInventoryMethod = ManageInventoryMethod.ManageStockByAttributes, Published = true, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow });
        var book = await Insert(new Product { Name = "Paperback book", Sku = "BOOK-01", ManufacturerPartNumber = "BK-2026", Price = 8.99m, TaxCategoryId = 0, ManageInventoryMethod = ManageInventoryMethod.ManageStock, StockQuantity = 40, Published = true, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow });
        var shirtCombinations = new List<ProductAttributeCombination>();
        foreach (var (size, valueId) in new[] { ("S", 1), ("M", 2), ("L", 3) })
            shirtCombinations.Add(await Insert(new ProductAttributeCombination
            {
                ProductId = shirt.Id, AttributesXml = SizeXml(valueId), Sku = $"TSHIRT-BLUE-{size}", StockQuantity = 20,
                OverriddenPrice = size == "L" ? 13.5m : null
            }));

        await Insert(new GiftCard { GiftCardCouponCode = "GIFT-25", Amount = 25m, IsGiftCardActivated = true, CreatedOnUtc = DateTime.UtcNow });

        // orders: paid; with attribute combination, discount and shipping; in euros; paid partly with the gift card
        var processing = ActivatorUtilities.CreateInstance<OrderProcessing>(services);
        async Task PlaceAsync(PlaceOrderRequest request, bool paid)
        {
            var order = await processing.PlaceOrderAsync(request, publishEvent: false);
            if (!paid)
                return;

            order.PaymentStatus = PaymentStatus.Paid;
            order.OrderStatus = OrderStatus.Processing;
            order.PaidDateUtc = order.CreatedOnUtc;
            await Get<IRepository<Order>>().UpdateAsync(order, false);
        }

        await PlaceAsync(new() { CustomerId = alice.Id, ProductId = mug.Id, Quantity = 2, CurrencyCode = "GBP", PaymentMethodSystemName = PaymentMethods[0].SystemName }, true);
        await PlaceAsync(new() { CustomerId = bruno.Id, ProductId = shirt.Id, CombinationId = shirtCombinations[1].Id, Quantity = 3, CurrencyCode = "GBP", PaymentMethodSystemName = PaymentMethods[1].SystemName, Discount = 5m, Shipping = 4.5m }, true);
        await PlaceAsync(new() { CustomerId = carla.Id, ProductId = book.Id, Quantity = 3, CurrencyCode = "EUR", PaymentMethodSystemName = PaymentMethods[0].SystemName }, false);
        await PlaceAsync(new() { CustomerId = alice.Id, ProductId = shirt.Id, CombinationId = shirtCombinations[2].Id, Quantity = 4, CurrencyCode = "GBP", PaymentMethodSystemName = PaymentMethods[1].SystemName, GiftCardCode = "GIFT-25" }, true);

        await Get<IPermissionService>().InsertPermissionsAsync(new HostPermissions());
        await Get<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            ["Admin.AccessDenied.Description"] = "You are not allowed to do this.",
            ["Admin.Common.All"] = "All",
            ["Admin.Common.Any"] = "Any",
            ["Admin.Common.Select"] = "Select",
            ["Admin.Orders.Shipments.NoShipmentsSelected"] = "Nothing selected",
            ["Admin.Plugins.Saved"] = "Saved",
            ["Admin.Plugins.Deleted"] = "Deleted",
            ["Admin.System.ScheduleTasks.RunNow.Done"] = "The task has been run"
        });

        var pluginService = Get<IPluginService>();
        foreach (var descriptor in await pluginService.GetPluginDescriptorsAsync<IPlugin>())
            if (!descriptor.Installed)
                await pluginService.InstallPluginAsync(descriptor.SystemName);
    }
}
