using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Logger;
using MelveVo.Plugin.Misc.SageAccounting.Models;
using MelveVo.Plugin.Misc.SageAccounting.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Caching;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.SageAccounting.Controllers
{
    public partial class SageAccountingSettingsController(ZENDATRALogger zendatraLogger,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        INopFileProvider fileProvider,
        INotificationService notificationService,
        IPaymentPluginManager paymentPluginManager,
        ISageAccountingService sageAccountingService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        Nop.Core.IStoreContext storeContext,
        IStoreService storeService,
        Nop.Core.IWorkContext workContext,
        TestDataPlugin vsn) : BaseAdminController
    {
        private static string GetViewPath(string v) => 
            "~/Plugins/" + PluginDefaults.SystemName + "/Views/" + v + ".cshtml";


        private IActionResult RedirectToPluginList() =>
            RedirectToAction("List", "Plugin", new { area = AreaNames.ADMIN });

        private async Task<(int storeScope, Nop.Core.Domain.Stores.Store store)> GetStoreScopeAsync()
        {
            int storeScope = await storeContext.GetActiveStoreScopeConfigurationAsync();
            var store = storeScope > 0 ? await storeService.GetStoreByIdAsync(storeScope) : null;
            store ??= await storeContext.GetCurrentStoreAsync();

            return (storeScope, store);
        }

        private static async Task<IList<SelectListItem>> GetEnumSelectListAsync<T>(T value) where T : struct, Enum =>
            (await value.ToSelectListAsync()).ToList();

        private static void AddConfiguredItem(IList<SelectListItem> items, string value)
        {
            var code = value;
            if (string.IsNullOrWhiteSpace(code) || items.Any(item => string.Equals(item.Value, code, StringComparison.InvariantCultureIgnoreCase)))
                return;

            items.Add(new SelectListItem(code + " (configured)", code));
        }

        private static IList<SelectListItem> WithEmptyItem(IEnumerable<SelectListItem> v, string placeholder)
        {
            var items = v.Select(item => new SelectListItem(item.Text, item.Value)).ToList();
            items.Insert(0, new SelectListItem(placeholder, string.Empty));

            return items;
        }

        private static T ToEnumOrDefault<T>(int value, T fallback) where T : struct, Enum =>
            Enum.IsDefined(typeof(T), value) ? (T)(object)value : fallback;

        private async Task<ConfigurationModel> PrepareConfigurationModelAsync(int configurationScope, Nop.Core.Domain.Stores.Store store)
        {
            var configuration = await settingService.LoadSettingAsync<SageAccountingSettings>(configurationScope);
            var hasTokens = !string.IsNullOrWhiteSpace(configuration.AccessToken);
            var model = new ConfigurationModel()
            {
                ActiveStoreScopeConfiguration = configurationScope,
                AccountClassification = (int)configuration.AccountClassification,
                AccountingRequestErrorNotification = configuration.AccountingRequestErrorNotification,
                AccountingRequestSubmissionNotification = configuration.AccountingRequestSubmissionNotification,
                Advanced = (int)configuration.Advanced,
                AuthorizationCountry = configuration.AuthorizationCountry,
                ClientId = configuration.ClientId,
                ClientSecret = configuration.ClientSecret,
                ConnectedCompanyId = configuration.ConnectedCompanyId,
                DefaultCustomerRoleId = configuration.DefaultCustomerRoleId,
                DefaultTaxRateId = configuration.DefaultTaxRateId,
                DefaultTerminalId = configuration.DefaultTerminalId,
                DefaultTerms = configuration.DefaultTerms,
                DetailedExceptionLogging = configuration.DetailedExceptionLogging,
                DiscountAccountId = configuration.DiscountAccountId,
                EnableLogging = configuration.EnableLogging,
                ExpenseAccountId = configuration.ExpenseAccountId,
                ExportHistoricalData = configuration.ExportHistoricalData,
                InventoryLocationId = configuration.InventoryLocationId,
                InventoryManagement = (int)configuration.InventoryManagement,
                IsConnected = hasTokens,
                IsSandbox = configuration.IsSandbox,
                LogDirectory = $"{fileProvider.GetAbsolutePath("App_Data")}/Logs",
                MapShippingFeesToItems = configuration.MapShippingFeesToItems,
                PackagingItemNumber = configuration.PackagingItemNumber,
                PaymentMethodMappings = configuration.PaymentMethodMappings,
                PaymentMethodSystemName = configuration.PaymentMethodSystemName,
                RedirectUri = sageAccountingService.GetRedirectUri(store),
                SalesAccountId = configuration.SalesAccountId,
                ShippingMethodMappings = configuration.ShippingMethodMappings,
                ShippingServiceId = configuration.ShippingServiceId,
                SubmitPaymentsForPaidOrders = configuration.SubmitPaymentsForPaidOrders,
                SubmitSalesOrders = configuration.SubmitSalesOrders,
                SubmitShipments = configuration.SubmitShipments,
            };

            model.AccessToken = configuration.AccessToken;

            var lookups = await sageAccountingService.GetCachedLookupsAsync(configurationScope, configuration);
            model.AuthorizationCountries = WithEmptyItem(await GetEnumSelectListAsync(configuration.AuthorizationCountry), await localizationService.GetResourceAsync("Admin.Common.Account"));
            model.BusinessIds = WithEmptyItem(lookups.Businesses, await localizationService.GetResourceAsync("Admin.Common.Account"));
            AddConfiguredItem(model.BusinessIds, configuration.ConnectedCompanyId);
            model.CompanyAccountClassifications = WithEmptyItem(await GetEnumSelectListAsync(configuration.AccountClassification), await localizationService.GetResourceAsync("Admin.Configuration.Settings.General.Select"));
            model.DefaultInventoryLocationIds = WithEmptyItem(lookups.InventoryLocations, await localizationService.GetResourceAsync("Admin.Common.Account"));
            AddConfiguredItem(model.DefaultInventoryLocationIds, configuration.InventoryLocationId);
            model.DefaultShippingServiceIds = WithEmptyItem(lookups.ShippingServices, await localizationService.GetResourceAsync("Admin.Common.Account"));
            AddConfiguredItem(model.DefaultShippingServiceIds, configuration.ShippingServiceId);
            model.DefaultTaxRateIds = WithEmptyItem(lookups.TaxRates, await localizationService.GetResourceAsync("Admin.Common.Account"));
            AddConfiguredItem(model.DefaultTaxRateIds, configuration.DefaultTaxRateId);
            model.DefaultTermIds = WithEmptyItem(lookups.Terms, await localizationService.GetResourceAsync("Admin.Common.Account"));
            AddConfiguredItem(model.DefaultTermIds, configuration.DefaultTerms);
            model.DefaultTerminalIds = WithEmptyItem(lookups.Terminals, await localizationService.GetResourceAsync("Admin.Common.Account"));
            if (!string.IsNullOrEmpty(configuration.ConnectedCompanyId) || !new[] { model.BusinessIds, model.DefaultInventoryLocationIds,
                model.DefaultShippingServiceIds, model.DefaultTaxRateIds, model.DefaultTermIds, model.DefaultTerminalIds }.Any(list => list.Count > 1))
            {
                model.SetupNoticeResourceKey = hasTokens ? "Plugins.ZENDATRA.SageAccounting.SetupRequired" : "Plugins.ZENDATRA.SageAccounting.ConnectSetup.Intro";
            }

            AddConfiguredItem(model.DefaultTerminalIds, configuration.DefaultTerminalId);
            model.ExpenseAccountIds = WithEmptyItem(lookups.ExpenseAccounts, await localizationService.GetResourceAsync("Admin.Common.Account"));
            AddConfiguredItem(model.ExpenseAccountIds, configuration.ExpenseAccountId);
            model.ManualAccountIds = WithEmptyItem(lookups.ManualAccounts, await localizationService.GetResourceAsync("Admin.Common.Account"));
            AddConfiguredItem(model.ManualAccountIds, configuration.DiscountAccountId);
            AddConfiguredItem(model.ManualAccountIds, configuration.SalesAccountId);
            model.PaymentMethods = WithEmptyItem((await paymentPluginManager.LoadActivePluginsAsync()).Select(plugin => new SelectListItem(plugin.PluginDescriptor.FriendlyName, plugin.PluginDescriptor.SystemName)), await localizationService.GetResourceAsync("Admin.Common.Account"));
            AddConfiguredItem(model.PaymentMethods, configuration.PaymentMethodSystemName);
            model.ReloadListsForm = new ReloadListsForm { AccessToken = configuration.AccessToken, AuthorizationCountry = configuration.AuthorizationCountry, ClientId = configuration.ClientId, ClientSecret = configuration.ClientSecret };
            model.DefaultCustomerRoles = WithEmptyItem((await sageAccountingService.GetAllCustomerRolesAsync()).Where(role => role.Active).Select(role => new SelectListItem(role.Name, role.Id.ToString())), await localizationService.GetResourceAsync("Admin.Common.Account"));

            return model;
        }

        private async Task SaveSettingsAsync(ConfigurationModel configuration, IFormCollection form, int scope)
        {
            var setting = await settingService.LoadSettingAsync<SageAccountingSettings>(scope);
            setting.AccountClassification = ToEnumOrDefault(configuration.AccountClassification, AccountClassification.Asset);
            setting.AccountingRequestErrorNotification = configuration.AccountingRequestErrorNotification;
            setting.AccountingRequestSubmissionNotification = configuration.AccountingRequestSubmissionNotification;
            setting.Advanced = ToEnumOrDefault(configuration.Advanced, setting.Advanced);
            setting.AuthorizationCountry = configuration.AuthorizationCountry;
            setting.ClientId = configuration.ClientId?.Trim();
            setting.ClientSecret = configuration.ClientSecret?.Trim();
            setting.ConnectedCompanyId = configuration.ConnectedCompanyId;
            setting.DefaultCustomerRoleId = configuration.DefaultCustomerRoleId;
            setting.DefaultTaxRateId = configuration.DefaultTaxRateId;
            setting.DefaultTerminalId = configuration.DefaultTerminalId;
            setting.DefaultTerms = configuration.DefaultTerms;
            setting.DetailedExceptionLogging = configuration.DetailedExceptionLogging;
            setting.DiscountAccountId = configuration.DiscountAccountId;
            setting.EnableLogging = configuration.EnableLogging;
            setting.ExpenseAccountId = configuration.ExpenseAccountId;
            setting.ExportHistoricalData = configuration.ExportHistoricalData;
            setting.InventoryLocationId = configuration.InventoryLocationId;
            setting.InventoryManagement = ToEnumOrDefault(configuration.InventoryManagement, setting.InventoryManagement);
            setting.IsSandbox = configuration.IsSandbox;
            setting.MapShippingFeesToItems = configuration.MapShippingFeesToItems;
            setting.PackagingItemNumber = configuration.PackagingItemNumber;
            setting.PaymentMethodMappings = configuration.PaymentMethodMappings;
            setting.PaymentMethodSystemName = configuration.PaymentMethodSystemName;
            setting.SalesAccountId = configuration.SalesAccountId;
            setting.ShippingMethodMappings = configuration.ShippingMethodMappings;
            setting.ShippingServiceId = configuration.ShippingServiceId;
            setting.SubmitPaymentsForPaidOrders = configuration.SubmitPaymentsForPaidOrders;
            setting.SubmitSalesOrders = configuration.SubmitSalesOrders;
            setting.SubmitShipments = configuration.SubmitShipments;
            await settingService.SaveSettingAsync(setting, scope);
        }

        private async Task NotifyAsync()
        {
            var message = await localizationService.GetResourceAsync("Plugins.ZENDATRA.SageAccounting.Successful");
            notificationService.SuccessNotification(message);
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Configure()
        {
            var (storeScope, store) = await GetStoreScopeAsync();
            var model = await PrepareConfigurationModelAsync(storeScope, store);
            await NotifyAsync();
            return View(GetViewPath("Configure"), model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Configure(ConfigurationModel model, IFormCollection form)
        {
            if (!ModelState.IsValid)
                return await Configure();

            var storeScope = (await GetStoreScopeAsync()).storeScope;
            await SaveSettingsAsync(model, form, storeScope);
            await vsn.RefreshRegisterAsync();
            notificationService.SuccessNotification(await localizationService.GetResourceAsync("Admin.Plugins.Saved"));
            return RedirectToPluginList();
        }

        [HttpPost, ActionName("Configure")]
        [FormValueRequired("connect")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Connect(ConfigurationModel model, IFormCollection form)
        {
            var (storeScope, store) = await GetStoreScopeAsync();
            await SaveSettingsAsync(model, form, storeScope);
            var configuration = await settingService.LoadSettingAsync<SageAccountingSettings>(storeScope);
            if (string.IsNullOrWhiteSpace(configuration.ClientId) || string.IsNullOrWhiteSpace(configuration.ClientSecret))
            {
                notificationService.ErrorNotification(await localizationService.GetResourceAsync("Plugins.ZENDATRA.SageAccounting.MissingCredentialsForConnection"));
                return RedirectToPluginList();
            }

            var state = SageHttpClient.CreateState();
            await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(), "ZENDATRA.SageAccounting.OAuthState", $"{state}|{storeScope}|{DateTime.UtcNow.Ticks}");
            var url = SageHttpClient.BuildAuthorizationUrl(configuration.ClientId, sageAccountingService.GetRedirectUri(store), state, configuration.AuthorizationCountry);
            return Redirect(url);
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> CallbackAuth(string code, string state, string error, string error_description)
        {
            var customer = await workContext.GetCurrentCustomerAsync();
            var savedState = await genericAttributeService.GetAttributeAsync<string>(customer, "ZENDATRA.SageAccounting.OAuthState");
            await genericAttributeService.SaveAttributeAsync<string>(customer, "ZENDATRA.SageAccounting.OAuthState", (string?)null);
            if (!string.IsNullOrWhiteSpace(error))
            {
                notificationService.ErrorNotification(string.Format(await localizationService.GetResourceAsync("Plugins.ZENDATRA.SageAccounting.Connection.Failed"), string.IsNullOrWhiteSpace(error_description) ? error : error + ": " + error_description + "."));
                return RedirectToPluginList();
            }

            var parts = (savedState ?? string.Empty).Split('|');
            int storeScope;
            if (parts.Length != 3 || string.IsNullOrWhiteSpace(state) || !string.Equals(parts[0], state, StringComparison.Ordinal) || !int.TryParse(parts[1], out storeScope) || !long.TryParse(parts[2], out var ticks) || DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) > TimeSpan.FromMinutes(30.0) || string.IsNullOrWhiteSpace(code))
            {
                notificationService.ErrorNotification(await localizationService.GetResourceAsync("Plugins.ZENDATRA.SageAccounting.OAuthState.Invalid"));
                return RedirectToPluginList();
            }

            var store = ((storeScope > 0 ? await storeService.GetStoreByIdAsync(storeScope) : null)) ?? await storeContext.GetCurrentStoreAsync();
            try
            {
                var (succeeded, message) = await sageAccountingService.CompleteAuthorizationAsync(storeScope, store, code);
                if (succeeded)
                    notificationService.SuccessNotification(message);
                else notificationService.ErrorNotification(string.Format(await localizationService.GetResourceAsync("Plugins.ZENDATRA.SageAccounting.Connection.Failed"), message));
            }
            catch (Exception exception) { await notificationService.ErrorNotificationAsync(exception); }
            return RedirectToPluginList();
        }
        [HttpPost, ActionName("Configure")]
        [FormValueRequired("disconnect")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Disconnect()
        {
            var storeScope = (await GetStoreScopeAsync()).storeScope;
            var (wasConnected, failureMessage) = await sageAccountingService.DisconnectAsync(storeScope);
            if (!wasConnected)
            {
                notificationService.ErrorNotification(failureMessage);
                return RedirectToPluginList();
            }

            notificationService.SuccessNotification(await localizationService.GetResourceAsync("Plugins.ZENDATRA.SageAccounting.Disconnected"));
            if (!string.IsNullOrEmpty(failureMessage))
                notificationService.WarningNotification(failureMessage);
            return RedirectToPluginList();
        }

        [HttpPost, ActionName("Configure")]
        [FormValueRequired("testconnection")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> TestConnection()
        {
            var storeScope = (await GetStoreScopeAsync()).storeScope;
            var (sageBusiness, currency, error) = await sageAccountingService.TestConnectionAsync(storeScope);
            if (sageBusiness != null)
                notificationService.SuccessNotification(string.Format(await localizationService.GetResourceAsync("Plugins.ZENDATRA.SageAccounting.TestConnection.Successful"), sageBusiness.DisplayName, sageBusiness.Country?.Id?.ToUpperInvariant(), currency));
            else notificationService.ErrorNotification(string.Format(await localizationService.GetResourceAsync("Plugins.ZENDATRA.SageAccounting.TestConnection.Failed"), error));

            return RedirectToPluginList();
        }

        [HttpPost, ActionName("Configure")]
        [FormValueRequired("reloadlists")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ReloadLists()
        {
            await sageAccountingService.ClearCacheAsync();
            notificationService.SuccessNotification(await localizationService.GetResourceAsync("Plugins.ZENDATRA.SageAccounting.ReloadList.Successful"));
            return RedirectToPluginList();
        }
    }
}
