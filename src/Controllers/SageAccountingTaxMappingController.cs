    /*
     * Lets administrators list, create, edit and delete mappings that tie a store, country, state
     * and tax category to a Sage tax rate, a sales ledger account, or both. Each form and grid
     * request loads the plugin settings for the active store scope and fetches tax rates and
     * accounts from the Sage service again. The POST grid action pages stored mappings and turns
     * each one into a row with readable names. Create and edit build their dropdowns in
     * PrepareModelAsync, require at least one target, copy the form into the entity, work out the
     * stored tax name from the current remote list, then save and redirect.
     */
    using MelveVo.Plugin.Misc.SageAccounting.Domain;
    using MelveVo.Plugin.Misc.SageAccounting.Models;
    using MelveVo.Plugin.Misc.SageAccounting.Services;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Nop.Core;
    using Nop.Services.Configuration;
    using Nop.Services.Directory;
    using Nop.Services.Localization;
    using Nop.Services.Messages;
    using Nop.Services.Security;
    using Nop.Services.Stores;
    using Nop.Services.Tax;
    using Nop.Web.Areas.Admin.Controllers;
    using Nop.Web.Framework.Models.Extensions;
    using Nop.Web.Framework.Mvc.Filters;

    namespace MelveVo.Plugin.Misc.SageAccounting.Controllers;

    /// <summary>
    /// Represents the Sage Accounting tax mapping controller
    /// </summary>
    public class SageAccountingTaxMappingController(ICountryService countryService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        ISettingService settingService,
        IStateProvinceService stateProvinceService,
        IStoreContext storeContext,
        IStoreService storeService,
        ITaxCategoryService taxCategoryService,
        ISageAccountingService sageAccountingService,
        ISageTaxMappingService taxMappingService,
        TestDataPlugin testDataPlugin) : BaseAdminController
    {
        #region Fields

        private readonly ICountryService _countryService = countryService;
        private readonly ILocalizationService _localizationService = localizationService;
        private readonly INotificationService _notificationService = notificationService;
        private readonly ISettingService _settingService = settingService;
        private readonly IStateProvinceService _stateProvinceService = stateProvinceService;
        private readonly IStoreContext _storeContext = storeContext;
        private readonly IStoreService _storeService = storeService;
        private readonly ITaxCategoryService _taxCategoryService = taxCategoryService;
        private readonly ISageAccountingService _sageAccountingService = sageAccountingService;
        private readonly ISageTaxMappingService _taxMappingService = taxMappingService;
        /// <summary>
        /// Used only to fetch the licence message that the GET pages show.
        /// </summary>
        private readonly TestDataPlugin _testDataPlugin = testDataPlugin;

        #endregion

        #region Utilities

        /// <summary>
        /// Builds a view path under the plugin's views folder. For example, "Edit" becomes
        /// PluginViewsPath + "SageAccountingTaxMapping/Edit.cshtml".
        /// </summary>
        private static string ViewPath(string view)
        {
            return $"{SageAccountingDefaults.PluginViewsPath}SageAccountingTaxMapping/{view}.cshtml";
        }

        /// <summary>
        /// A null or empty message means no notification, so pages only show an error when the
        /// plugin returns text.
        /// </summary>
        private async Task ShowLicenceMessageAsync()
        {
            var message = await _testDataPlugin.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(message))
            {
                _notificationService.ErrorNotification(message);
            }
        }

        /// <summary>
        /// Fetches remote tax rates and ledger accounts for the active store scope and turns them
        /// into select lists. Each fetch returns an error string with its result. With notify set
        /// to false, as the grid and save paths call it, errors are dropped without a notification.
        /// </summary>
        private async Task<(IList<SelectListItem> TaxRates, IList<SelectListItem> Accounts)> PrepareTaxRateAccountSelectListsAsync(bool notify = true)
        {
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await _sageAccountingService.LoadSettingsAsync(storeScope);
            var (taxRates, taxRateError) = await _sageAccountingService.GetTaxRatesAsync(settings, storeScope);
            var (accounts, accountError) = await _sageAccountingService.GetSalesLedgerAccountsAsync(settings, storeScope);

            if (notify)
            {
                // Distinct stops a duplicate notification: if both calls fail with the same
                // message, it is shown once.
                foreach (var error in new[] { taxRateError, accountError }.Where(error => !string.IsNullOrEmpty(error)).Distinct())
                {
                    _notificationService.ErrorNotification(error!);
                }
            }

            // IsVisible is compared with false, so both true and null rates stay in the list.
            // Blank ids are dropped, so no remote entry can share the empty value that
            // PrepareModelAsync gives its "Custom" option.
            var taxRateList = taxRates
                .Where(taxRate => taxRate.IsVisible != false && !string.IsNullOrWhiteSpace(taxRate.Id))
                .OrderBy(taxRate => taxRate.ListText)
                .Select(taxRate => new SelectListItem(taxRate.ListText, taxRate.Id))
                .ToList();
            // Accounts are sorted by nominal code, and entries with the same code are sorted by
            // list text.
            var accountList = accounts
                .Where(account => !string.IsNullOrWhiteSpace(account.Id))
                .OrderBy(account => account.NominalCode)
                .ThenBy(account => account.ListText)
                .Select(account => new SelectListItem(account.ListText, account.Id))
                .ToList();

            return (taxRateList, accountList);
        }

        /// <summary>
        /// Fills every dropdown on the create and edit forms. The value "0" marks the placeholder
        /// entry, which the grid shows as "Any" for a stored zero id.
        /// </summary>
        private async Task PrepareModelAsync(SageTaxMappingModel model)
        {
            var selectText = await _localizationService.GetResourceAsync("Admin.Common.Select");

            model.AvailableStores.Add(new SelectListItem(selectText, "0"));
            foreach (var store in await _storeService.GetAllStoresAsync())
                model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

            model.AvailableCountries.Add(new SelectListItem(selectText, "0"));
            foreach (var country in await _countryService.GetAllCountriesAsync(showHidden: true))
                model.AvailableCountries.Add(new SelectListItem(country.Name, country.Id.ToString()));

            model.AvailableStates.Add(new SelectListItem(selectText, "0"));
            // With no country chosen, the state list holds only the placeholder, so a state can't
            // be picked without a country.
            if (model.CountryId > 0)
            {
                foreach (var state in await _stateProvinceService.GetStateProvincesByCountryIdAsync(model.CountryId, showHidden: true))
                    model.AvailableStates.Add(new SelectListItem(state.Name, state.Id.ToString()));
            }

            model.AvailableTaxCategories.Add(new SelectListItem(selectText, "0"));
            foreach (var category in await _taxCategoryService.GetAllTaxCategoriesAsync())
                model.AvailableTaxCategories.Add(new SelectListItem(category.Name, category.Id.ToString()));

            // Runs with notify on, so Sage errors show up on the form pages.
            var (taxRates, accounts) = await PrepareTaxRateAccountSelectListsAsync();
            model.AvailableTaxRates = taxRates;
            // The first entry has an empty value, which means no remote tax rate, the custom case.
            model.AvailableTaxRates.Insert(0, new SelectListItem(await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.SageAccounting.TaxTransactions.Custom"), string.Empty));
            // A saved rate id that is missing from the remote list (for example when the fetch
            // failed) is added back so the select still shows it. Its label uses the stored
            // TaxName, or the id if there is no name.
            if (!string.IsNullOrWhiteSpace(model.TaxRateId) && !model.AvailableTaxRates.Any(item => item.Value == model.TaxRateId))
                model.AvailableTaxRates.Add(new SelectListItem(model.TaxName ?? model.TaxRateId, model.TaxRateId));

            model.AvailableAccounts = accounts;
            model.AvailableAccounts.Insert(0, new SelectListItem(await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.SageAccounting.TaxMapping.Account.CustomRequired"), string.Empty));
            // A saved account id that is not in the remote list is added back with the label "<id>
            // (custom)".
            if (!string.IsNullOrWhiteSpace(model.AccountId) && !model.AvailableAccounts.Any(item => item.Value == model.AccountId))
                model.AvailableAccounts.Add(new SelectListItem($"{model.AccountId} (custom)", model.AccountId));
        }

        /// <summary>
        /// Builds one grid row. An id of zero, or an id whose record no longer resolves, shows
        /// anyText. The account name is matched against the prefetched list ignoring case, and
        /// falls back to the raw id. A blank rate or account shows "Custom".
        /// </summary>
        private async Task<SageTaxMappingModel> PrepareTaxMappingModelAsync(SageTaxMapping entity, string anyText, IList<SelectListItem> accounts)
        {
            return new SageTaxMappingModel
            {
                Id = entity.Id,
                StoreId = entity.StoreId,
                StoreName = entity.StoreId == 0 ? anyText : (await _storeService.GetStoreByIdAsync(entity.StoreId))?.Name ?? anyText,
                CountryId = entity.CountryId,
                CountryName = entity.CountryId == 0 ? anyText : (await _countryService.GetCountryByIdAsync(entity.CountryId))?.Name ?? anyText,
                StateProvinceId = entity.StateProvinceId,
                StateProvinceName = entity.StateProvinceId == 0 ? anyText : (await _stateProvinceService.GetStateProvinceByIdAsync(entity.StateProvinceId))?.Name ?? anyText,
                TaxCategoryId = entity.TaxCategoryId,
                TaxCategoryName = entity.TaxCategoryId == 0 ? anyText : (await _taxCategoryService.GetTaxCategoryByIdAsync(entity.TaxCategoryId))?.Name ?? anyText,
                TaxRateId = entity.TaxRateId,
                TaxName = string.IsNullOrWhiteSpace(entity.TaxRateId) ? "Custom" : entity.TaxName ?? entity.TaxRateId,
                AccountId = entity.AccountId,
                AccountName = string.IsNullOrWhiteSpace(entity.AccountId) ? "Custom" : accounts?.FirstOrDefault(item => string.Equals(item.Value, entity.AccountId, StringComparison.InvariantCultureIgnoreCase))?.Text ?? entity.AccountId,
                DisplayOrder = entity.DisplayOrder,
            };
        }

        /// <summary>
        /// Copies form values onto the entity. Ids are trimmed, and a null becomes an empty string.
        /// </summary>
        private async Task PrepareTaxMappingEntityAsync(SageTaxMapping entity, SageTaxMappingModel model)
        {
            entity.StoreId = model.StoreId;
            entity.CountryId = model.CountryId;
            // A state is kept only when a country is set. For example, CountryId 0 with
            // StateProvinceId 5 stores 0.
            entity.StateProvinceId = model.CountryId > 0 ? model.StateProvinceId : 0;
            entity.TaxCategoryId = model.TaxCategoryId;
            entity.TaxRateId = model.TaxRateId?.Trim() ?? string.Empty;
            entity.AccountId = model.AccountId?.Trim() ?? string.Empty;
            entity.DisplayOrder = model.DisplayOrder;

            // TaxName is taken from the remote list text at save time. If the id is not found it
            // falls back to the id itself, and it is empty when no rate is set. Notifications are
            // off because the redirect or form page reports its own result.
            var (taxRates, _) = await PrepareTaxRateAccountSelectListsAsync(false);
            entity.TaxName = !string.IsNullOrWhiteSpace(entity.TaxRateId)
                ? taxRates.FirstOrDefault(taxRate => taxRate.Value == entity.TaxRateId)?.Text ?? entity.TaxRateId
                : string.Empty;
        }

        #endregion

        #region List

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> List()
        {
            var searchModel = new SageTaxMappingSearchModel();
            // Sets the grid page size before the view renders the empty grid. The rows arrive
            // later through the POST List action.
            searchModel.SetGridPageSize();
            await ShowLicenceMessageAsync();
            return View(ViewPath(nameof(List)), searchModel);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> List(SageTaxMappingSearchModel searchModel)
        {
            var anyText = await _localizationService.GetResourceAsync("Admin.Common.Any");
            // The grid's page number starts at 1 and the service takes a zero-based index, so page
            // 1 becomes index 0.
            var mappings = await _taxMappingService.GetAllAsync(searchModel.Page - 1, searchModel.PageSize);
            // The accounts are fetched once per request, and every row resolves its account name
            // from this list.
            var (_, accounts) = await PrepareTaxRateAccountSelectListsAsync(false);

            // mappings is handed over with the row projection, which builds the row models
            // asynchronously with SelectAwait.
            var model = await new SageTaxMappingListModel().PrepareToGridAsync(searchModel, mappings, () =>
            {
                return mappings.SelectAwait(async mapping => await PrepareTaxMappingModelAsync(mapping, anyText, accounts));
            });

            return Json(model);
        }

        #endregion

        #region Create / Edit / Delete

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Create()
        {
            var model = new SageTaxMappingModel();
            await PrepareModelAsync(model);
            await ShowLicenceMessageAsync();
            return View(ViewPath(nameof(Create)), model);
        }

        /// <summary>
        /// continueEditing is true when the form was submitted with the "save-continue" button.
        /// </summary>
        [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Create(SageTaxMappingModel model, bool continueEditing)
        {
            // A mapping must point to a tax rate, an account, or both. If both are blank,
            // validation fails with a model-level error.
            if (string.IsNullOrWhiteSpace(model.TaxRateId) && string.IsNullOrWhiteSpace(model.AccountId))
                ModelState.AddModelError(string.Empty, await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.SageAccounting.TaxMapping.Validation.Target"));

            if (ModelState.IsValid)
            {
                var entity = new SageTaxMapping();
                await PrepareTaxMappingEntityAsync(entity, model);
                await _taxMappingService.InsertAsync(entity);
                _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));
                // With continueEditing, the redirect opens the Edit page for the entity's Id read
                // after InsertAsync.
                return continueEditing ? RedirectToAction(nameof(Edit), new { id = entity.Id }) : RedirectToAction(nameof(List));
            }

            // Validation failed. The posted model does not carry the dropdown lists, so they are
            // rebuilt here, and the posted selections stay as they were.
            await PrepareModelAsync(model);
            return View(ViewPath(nameof(Create)), model);
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Edit(int id)
        {
            // An unknown id sends the user back to the list without a message.
            var entity = await _taxMappingService.GetByIdAsync(id);
            if (entity == null)
                return RedirectToAction(nameof(List));

            // Only ids, TaxName and DisplayOrder are copied. TaxName serves as the fallback label
            // when the saved rate is missing from the remote list.
            var model = new SageTaxMappingModel
            {
                Id = entity.Id,
                StoreId = entity.StoreId,
                CountryId = entity.CountryId,
                StateProvinceId = entity.StateProvinceId,
                TaxCategoryId = entity.TaxCategoryId,
                TaxRateId = entity.TaxRateId,
                TaxName = entity.TaxName,
                AccountId = entity.AccountId,
                DisplayOrder = entity.DisplayOrder,
            };

            await PrepareModelAsync(model);
            await ShowLicenceMessageAsync();
            return View(ViewPath(nameof(Edit)), model);
        }

        [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Edit(SageTaxMappingModel model, bool continueEditing)
        {
            // The entity is read again, so a mapping deleted since the form opened leads back to
            // the list.
            var entity = await _taxMappingService.GetByIdAsync(model.Id);
            if (entity == null)
                return RedirectToAction(nameof(List));

            if (string.IsNullOrWhiteSpace(model.TaxRateId) && string.IsNullOrWhiteSpace(model.AccountId))
                ModelState.AddModelError(string.Empty, await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.SageAccounting.TaxMapping.Validation.Target"));

            if (ModelState.IsValid)
            {
                // The loaded entity is changed in place, and then the same instance is passed to
                // UpdateAsync.
                await PrepareTaxMappingEntityAsync(entity, model);
                await _taxMappingService.UpdateAsync(entity);
                _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));
                return continueEditing ? RedirectToAction(nameof(Edit), new { id = entity.Id }) : RedirectToAction(nameof(List));
            }

            await PrepareModelAsync(model);
            return View(ViewPath(nameof(Edit)), model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Delete(int id)
        {
            // An unknown id redirects to the list, with no error and no success notification.
            var entity = await _taxMappingService.GetByIdAsync(id);
            if (entity == null)
                return RedirectToAction(nameof(List));

            await _taxMappingService.DeleteAsync(entity);
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Deleted"));
            return RedirectToAction(nameof(List));
        }

        #endregion
    }
