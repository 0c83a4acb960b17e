/*
 * Admin actions that connect a store scope to Sage Accounting through an OAuth authorization-code
 * flow, disconnect it, test the connection and clear cached lists. Connect saves the posted
 * settings, records a random state together with the store scope and a UTC timestamp on the
 * current customer, then sends the browser to the authorization URL. CallbackAuth reads and clears
 * that record, validates it against the returned state and hands the code to the service. The POST
 * actions share the "Configure" action name and are told apart by which submit button value the
 * form carries. Each action finishes by redirecting to the plugin list with a notification.
 */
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
using Nop.Services;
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
        /// <summary>
        /// Builds the full view file path, so "Configure" becomes PluginViewsPath followed by
        /// "Configure.cshtml".
        /// </summary>
        private static string GetViewPath(string viewName) => 
            SageAccountingDefaults.PluginViewsPath + viewName + ".cshtml";


        private IActionResult RedirectToPluginList() =>
            RedirectToAction("List", "Plugin", new { area = AreaNames.ADMIN });

        /// <summary>
        /// Scope 0 means the all-stores configuration, so no store is looked up and the current
        /// store is used instead; an id that matches no store also falls back to the current store,
        /// while the returned scope keeps its original value.
        /// </summary>
        private async Task<(int storeScope, Nop.Core.Domain.Stores.Store store)> GetStoreScopeAsync()
        {
            int storeScope = await storeContext.GetActiveStoreScopeConfigurationAsync();
            var store = storeScope > 0 ? await storeService.GetStoreByIdAsync(storeScope) : null;
            store ??= await storeContext.GetCurrentStoreAsync();

            return (storeScope, store);
        }

        private static async Task<IList<SelectListItem>> GetEnumSelectListAsync<T>(T value) where T : struct, Enum =>
            (await value.ToSelectListAsync()).ToList();

        /// <summary>
        /// Compares case-insensitively, so a saved "gb" matches an option "GB"; a saved value with
        /// no matching option is appended as "&lt;value&gt; (configured)" so it still appears in
        /// the list, and a blank value adds nothing.
        /// </summary>
        private static void EnsureSelectedOption(IList<SelectListItem> items, string value)
        {
            if (string.IsNullOrWhiteSpace(value) || items.Any(item => string.Equals(item.Value, value, StringComparison.InvariantCultureIgnoreCase)))
                return;

            items.Add(new SelectListItem(value + " (configured)", value));
        }

        /// <summary>
        /// Copies only text and value into new items, so the source items are not changed and their
        /// selection flags are not carried over; the placeholder with an empty value goes first.
        /// </summary>
        private static IList<SelectListItem> PrependPleaseSelect(IEnumerable<SelectListItem> options, string placeholder)
        {
            var items = options.Select(item => new SelectListItem(item.Text, item.Value)).ToList();
            items.Insert(0, new SelectListItem(placeholder, string.Empty));

            return items;
        }

        /// <summary>
        /// Casts only values that name a defined member, so ParseEnum(99, fallback) returns
        /// fallback when 99 is not defined.
        /// </summary>
        private static T ParseEnum<T>(int value, T fallback) where T : struct, Enum =>
            Enum.IsDefined(typeof(T), value) ? (T)(object)value : fallback;

        private Task<int> GetActiveStoreScopeConfigurationAsync() => storeContext.GetActiveStoreScopeConfigurationAsync();

        /// <summary>
        /// Combines store scope resolution with model preparation for the resolved scope and store.
        /// </summary>
        private async Task<ConfigurationModel> PrepareConfigureModelAsync()
        {
            var (storeScope, store) = await GetStoreScopeAsync();
            return await PrepareConfigurationModelAsync(storeScope, store);
        }

        [HttpPost, ActionName("Configure")]
        [FormValueRequired("connect")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Connect(ConfigurationModel model, IFormCollection form)
        {
            // Settings are saved before they are reloaded, so credentials typed into the form are
            // the ones checked and used for the authorization URL.
            var (storeScope, store) = await GetStoreScopeAsync();
            await SaveSettingsAsync(storeScope, model, form);
            var configuration = await settingService.LoadSettingAsync<SageAccountingSettings>(storeScope);
            if (string.IsNullOrWhiteSpace(configuration.ClientId) || string.IsNullOrWhiteSpace(configuration.ClientSecret))
            {
                notificationService.ErrorNotification(await localizationService.GetResourceAsync("Plugins.ZENDATRA.SageAccounting.MissingCredentialsForConnection"));
                return RedirectToPluginList();
            }

            // The saved value has the form "state|scope|ticks", which CallbackAuth splits on '|'
            // and checks; it is stored per customer, so the callback must come back to the same
            // signed-in admin.
            var state = SageHttpClient.CreateState();
            await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(), "ZENDATRA.SageAccounting.OAuthState", $"{state}|{storeScope}|{DateTime.UtcNow.Ticks}");
            var url = SageHttpClient.BuildAuthorizationUrl(configuration.ClientId, sageAccountingService.GetRedirectUri(store), state, configuration.AuthorizationCountry);
            return Redirect(url);
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> CallbackAuth(string code, string state, string error, string error_description)
        {
            var customer = await workContext.GetCurrentCustomerAsync();
            // The attribute is cleared straight after reading, so each saved state can be matched
            // at most once, even when validation or authorization then fails.
            var savedState = await genericAttributeService.GetAttributeAsync<string>(customer, "ZENDATRA.SageAccounting.OAuthState");
            await genericAttributeService.SaveAttributeAsync<string>(customer, "ZENDATRA.SageAccounting.OAuthState", null);
            // An error returned by the provider is reported before the state is checked, using the
            // description when one is present.
            if (!string.IsNullOrWhiteSpace(error))
            {
                notificationService.ErrorNotification(string.Format(await localizationService.GetResourceAsync("Plugins.ZENDATRA.SageAccounting.Connection.Failed"), string.IsNullOrWhiteSpace(error_description) ? error : error + ": " + error_description + "."));
                return RedirectToPluginList();
            }

            // A missing attribute becomes an empty string, which splits into one part and fails
            // the three-part check.
            var parts = (savedState ?? string.Empty).Split('|');
            int storeScope;
            // The state must match exactly (ordinal), scope and ticks must parse, the record must
            // be at most 30 minutes old and a code must be present; a record saved 31 minutes ago
            // is rejected.
            if (parts.Length != 3 || string.IsNullOrWhiteSpace(state) || !string.Equals(parts[0], state, StringComparison.Ordinal) || !int.TryParse(parts[1], out storeScope) || !long.TryParse(parts[2], out var ticks) || DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) > TimeSpan.FromMinutes(30.0) || string.IsNullOrWhiteSpace(code))
            {
                notificationService.ErrorNotification(await localizationService.GetResourceAsync("Plugins.ZENDATRA.SageAccounting.OAuthState.Invalid"));
                return RedirectToPluginList();
            }

            // Same fallback as GetStoreScopeAsync: scope 0 or an unknown store id resolves to the
            // current store.
            var store = (storeScope > 0 ? await storeService.GetStoreByIdAsync(storeScope) : null) ?? await storeContext.GetCurrentStoreAsync();
            try
            {
                // Exceptions from the service are turned into an error notification instead of
                // propagating, so the action still redirects to the plugin list.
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
            // When wasConnected is false the message is shown as an error; when it is true, a
            // non-empty message is shown as a warning after the success notice.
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
            // Success is judged by a non-null business; the country id is upper-cased and passes
            // null to the format when the country or its id is absent.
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
            // Clears cached data held by the service and reports success without checking any
            // result.
            await sageAccountingService.ClearCacheAsync();
            notificationService.SuccessNotification(await localizationService.GetResourceAsync("Plugins.ZENDATRA.SageAccounting.ReloadList.Successful"));
            return RedirectToPluginList();
        }
    }
}
