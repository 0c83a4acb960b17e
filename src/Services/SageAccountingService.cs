/*
 * Connects the plug-in's settings to the Sage Accounting API. It builds connections, caches
 * reference data and lets the user pick which business a store works with. LoadSettingsAsync
 * merges the stored settings with the refresh token kept by the state service. IsConnected then
 * decides whether any API work is attempted, and CreateConnection packs trimmed credentials with a
 * callback that writes rotated tokens back to whichever store scope owns the token. The list and
 * object helpers cache successful responses under keys that begin with the business id.
 * SelectBusinessAsync chains these pieces to switch business and then reset cached data.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Infrastructure.Cache;
using MelveVo.Plugin.Misc.SageAccounting.Logger;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

/// <summary>
/// Represents Sage Accounting services.
/// </summary>
public partial class SageAccountingService : ISageAccountingService
{
    #region Fields

    private readonly ZENDATRALogger _zendatraLogger;
    private readonly ILogger _logger;
    private readonly IOrderService _orderService;
    private readonly IProductAttributeParser _productAttributeParser;
    private readonly IProductAttributeService _productAttributeService;
    private readonly IProductService _productService;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<ProductAttributeCombination> _combinationRepository;
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<OrderItem> _orderItemRepository;
    private readonly IRepository<SageOrderSync> _orderSyncRepository;
    private readonly ISageAccountingStateService _stateService;
    private readonly ISageLogService _logService;
    private readonly ISageOrderSyncService _orderSyncService;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreService _storeService;
    private readonly SageHttpClient _sageHttpClient;
    private readonly SageInvoiceBuilder _sageInvoiceBuilder;
    private readonly TestDataPlugin _vsn;
    /// <summary>
    /// Null until the first LogMessageAsync call fills it. After that the value is reused for the
    /// life of this instance, so later changes to the debug setting do not reach an existing
    /// instance.
    /// </summary>
    private bool? _showDebugInfo;
    private bool _itemCatalogUnavailable;

    #endregion

    #region Ctor

    /// <summary>
    /// Only assigns the injected dependencies; no calls are made here.
    /// </summary>
    public SageAccountingService(ZENDATRALogger zendatraLogger,
        ILogger logger,
        IOrderService orderService,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IRepository<Product> productRepository,
        IRepository<ProductAttributeCombination> combinationRepository,
        IRepository<Order> orderRepository,
        IRepository<OrderItem> orderItemRepository,
        IRepository<SageOrderSync> orderSyncRepository,
        ISageAccountingStateService stateService,
        ISageLogService logService,
        ISageOrderSyncService orderSyncService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreService storeService,
        SageHttpClient sageHttpClient,
        SageInvoiceBuilder invoiceBuilder,
        TestDataPlugin vsn)
    {
        _zendatraLogger = zendatraLogger;
        _logger = logger;
        _orderService = orderService;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productRepository = productRepository;
        _combinationRepository = combinationRepository;
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _orderSyncRepository = orderSyncRepository;
        _stateService = stateService;
        _logService = logService;
        _orderSyncService = orderSyncService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeService = storeService;
        _sageHttpClient = sageHttpClient;
        _sageInvoiceBuilder = invoiceBuilder;
        _vsn = vsn;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Writes a debug log message when debug info is enabled.
    /// </summary>
    /// <param name="message">Message to log.</param>
    protected async Task LogMessageAsync(string message)
    {
        // The settings are loaded without a store id, so the debug flag comes from the call's
        // default scope and not from any single store.
        _showDebugInfo ??= (await _settingService.LoadSettingAsync<SageAccountingSettings>()).showDebugInfo;
        if (_showDebugInfo.Value)
        {
            await _zendatraLogger.LogMessageAsync(message);
        }
    }

    /// <summary>
    /// Gets a per-store lock so that only one export or upload runs for a store at a time.
    /// </summary>
    /// <param name="storeId">Store identifier.</param>
    /// <returns>Semaphore slim instance.</returns>
    protected static SemaphoreSlim GetStoreLock(int storeId)
    {
        // The dictionary is static, so the locks are shared by every instance. Each store id maps
        // to a semaphore with initial and maximum count 1. A caller waiting on it excludes all
        // other callers for the same store until it releases, while different stores never block
        // each other.
        return StoreLocks.GetOrAdd(storeId, _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>
    /// Checks the trial/license state through the TestData helper plugin.
    /// </summary>
    /// <returns>Blocking message, or null when activation may proceed.</returns>
    protected async Task<string> CheckLicenseAsync()
    {
        var status = await _vsn.GetLicenseStatusAsync();
        // Only the Expired and TrialExpired statuses block activation; every other status falls
        // through to return null.
        if (status is LicenseStatus.Expired or LicenseStatus.TrialExpired)
        {
            var message = await _vsn.GetMessageAboutLicenceAsync();
            // A blank helper message is replaced by the plug-in's own TrialExpired resource entry,
            // so a blocked caller always gets text.
            return string.IsNullOrWhiteSpace(message) ? Tbc._("Sage Accounting.TrialExpired") : message;
        }

        return null;
    }

    /// <summary>
    /// Gets the plug-in's locale resource text for a key.
    /// </summary>
    protected static string Loc(string key)
    {
        return Tbc._(key);
    }

    /// <summary>
    /// Saves a generic order note that should not be customer visible.
    /// </summary>
    /// <param name="orderId">Order identifier.</param>
    /// <param name="note">Bare note text; the translated prefix is added automatically.</param>
    protected async Task AddOrderNoteAsync(int orderId, string note)
    {
        // Any exception from inserting the note is swallowed so the calling export goes on. The
        // failure is logged only when debug info is enabled.
        try
        {
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = orderId,
                Note = Tbc._("Sage Accounting.OrderNotePrefix") + note,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            await LogMessageAsync($"Failed to add note to order {orderId} - {ex.Message}");
        }
    }

    /// <summary>
    /// Gets the store that owns a setting.
    /// </summary>
    protected async Task<int> GetSettingStoreAsync<TPropType>(SageAccountingSettings settings,
        Expression<Func<SageAccountingSettings, TPropType>> keySelector,
        int storeId)
    {
        // Returns the store id only when that store has its own value for the setting; otherwise
        // it returns 0, the shared scope. For example, store 3 without an override gives 0, and
        // store 0 gives 0 without any lookup.
        return storeId > 0 && await _settingService.SettingExistsAsync(settings, keySelector, storeId) ? storeId : 0;
    }

    /// <summary>
    /// Gets the store that owns the token setting.
    /// </summary>
    protected virtual async Task<int> GetRefreshTokenStoreAsync(int storeId)
    {
        // Same rule as GetSettingStoreAsync, but it asks the state service whether the refresh
        // token is stored for this store itself.
        return storeId > 0 && await _stateService.HasOwnValueAsync(SageStateKeys.RefreshToken, storeId) ? storeId : 0;
    }

    /// <summary>
    /// Persists a token created or rotated by the HTTP client.
    /// </summary>
    protected virtual async Task SaveRefreshTokenAsync(int storeId, string refreshToken)
    {
        var storeScope = await GetRefreshTokenStoreAsync(storeId);
        // Writing to the owning scope means a store that inherits the shared token updates the
        // shared value instead of creating its own copy. A null token is stored as an empty
        // string.
        await _stateService.SetValueAsync(SageStateKeys.RefreshToken, refreshToken?.Trim() ?? string.Empty, storeScope);
    }

    /// <summary>
    /// Gets a reference list through the cache; empty/error results are never cached.
    /// </summary>
    protected virtual async Task<(IList<T> Items, string Error, SageResponse<List<T>> Response)> GetCachedListAsync<T>(
        SageAccountingSettings settings,
        int storeId,
        CacheKey cacheKey,
        Func<SageConnection, Task<SageResponse<List<T>>>> request,
        params object[] keyParameters)
    {
        // Without full credentials and a business id, no request is made: the caller gets an empty
        // list with no error and no response.
        if (!IsConnected(settings))
        {
            return (new List<T>(), null, null);
        }

        // The trimmed business id is always the first key part, so each business has its own cache
        // entry, and extra parameters follow it. For example, business "abc" and country "GB" give
        // the key parts ["abc", "GB"].
        var cacheParameters = new[] { settings.BusinessId?.Trim() }
            .Concat(keyParameters ?? Array.Empty<object>()).ToArray();
        var key = _staticCacheManager.PrepareKeyForDefaultCache(cacheKey, cacheParameters);
        key.CacheTime = SageAccountingDefaults.ListCacheMinutes;
        // A null default means a cached null counts as a miss and leads to a fresh request.
        var cached = await _staticCacheManager.GetAsync(key, (List<T>)null);
        if (cached != null)
        {
            return (cached, null, null);
        }

        var response = await request(CreateConnection(settings, storeId));
        // A failed response is not cached, so the next call retries the API. The error and raw
        // response are passed back for the caller to report.
        if (!response.IsSuccess)
        {
            return (new List<T>(), response.Error, response);
        }

        // A successful response whose data is null is stored as an empty list, and an empty list
        // from the API is cached as it stands.
        var items = response.Data ?? new List<T>();
        await _staticCacheManager.SetAsync(key, items);
        return (items, null, null);
    }

    /// <summary>
    /// Gets a singleton settings object through the cache; null/error results are never cached.
    /// </summary>
    protected virtual async Task<(T Item, string Error, SageResponse<T> Response)> GetCachedObjectAsync<T>(
        SageAccountingSettings settings,
        int storeId,
        CacheKey cacheKey,
        Func<SageConnection, Task<SageResponse<T>>> request) where T : class
    {
        // Same guard as the list helper: with no connection, all three tuple parts are null.
        if (!IsConnected(settings))
        {
            return (null, null, null);
        }

        // The key has only the business id, because these objects hold one value per business.
        var key = _staticCacheManager.PrepareKeyForDefaultCache(cacheKey, settings.BusinessId?.Trim());
        key.CacheTime = SageAccountingDefaults.ListCacheMinutes;
        var cached = await _staticCacheManager.GetAsync(key, (T)null);
        if (cached != null)
        {
            return (cached, null, null);
        }

        var response = await request(CreateConnection(settings, storeId));
        // A success with null data is treated as a failure. When the response has no error text,
        // the EmptyBusinessSettings resource entry is returned instead.
        if (!response.IsSuccess || response.Data == null)
        {
            return (null, response.Error ?? Tbc._("Sage Accounting.Test.EmptyBusinessSettings"), response);
        }

        await _staticCacheManager.SetAsync(key, response.Data);
        return (response.Data, null, null);
    }

    /// <summary>
    /// Like the four lookups after it, this passes a specific HTTP call to GetCachedListAsync with
    /// no extra key parts, so results are cached per business only.
    /// </summary>
    protected virtual Task<(IList<SageRef> Items, string Error, SageResponse<List<SageRef>> Response)> GetCurrenciesAsync(SageAccountingSettings settings,
        int storeId)
    {
        return GetCachedListAsync(settings, storeId, SageCacheKeys.CurrenciesCacheKey, connection => _sageHttpClient.GetCurrenciesAsync(connection));
    }

    protected virtual Task<(IList<SageRef> Items, string Error, SageResponse<List<SageRef>> Response)> GetCountriesAsync(
        SageAccountingSettings settings, int storeId)
    {
        return GetCachedListAsync(settings, storeId, SageCacheKeys.CountriesCacheKey, connection => _sageHttpClient.GetCountriesAsync(connection));
    }

    protected virtual Task<(IList<SageRef> Items, string Error, SageResponse<List<SageRef>> Response)> GetAddressTypesAsync(
        SageAccountingSettings settings, int storeId)
    {
        return GetCachedListAsync(settings, storeId, SageCacheKeys.AddressTypesCacheKey, connection => _sageHttpClient.GetAddressTypesAsync(connection));
    }

    protected virtual Task<(IList<SageRef> Items, string Error, SageResponse<List<SageRef>> Response)> GetPaymentMethodsAsync(
        SageAccountingSettings settings, int storeId)
    {
        return GetCachedListAsync(settings, storeId, SageCacheKeys.PaymentMethodsCacheKey, connection => _sageHttpClient.GetPaymentMethodsAsync(connection));
    }

    protected virtual Task<(IList<SageRef> Items, string Error, SageResponse<List<SageRef>> Response)> GetPriceTypesAsync(
        SageAccountingSettings settings, int storeId)
    {
        return GetCachedListAsync(settings, storeId, SageCacheKeys.PriceTypesCacheKey, connection => _sageHttpClient.GetProductSalesPriceTypesAsync(connection));
    }

    protected virtual Task<(IList<SageAddressRegion> Items, string Error, SageResponse<List<SageAddressRegion>> Response)>
        GetAddressRegionsAsync(SageAccountingSettings settings, int storeId, string countryId)
    {
        // The countryId goes both into the request and into the cache key, so the regions for each
        // country are cached separately.
        return GetCachedListAsync(settings, storeId, SageCacheKeys.AddressRegionsCacheKey,
            connection => _sageHttpClient.GetAddressRegionsAsync(connection, countryId), countryId);
    }

    /// <summary>
    /// This and GetBusinessSettingsAsync go through GetCachedObjectAsync, which caches one object
    /// per business id.
    /// </summary>
    protected virtual Task<(SageFinancialSettings Item, string Error, SageResponse<SageFinancialSettings> Response)> GetFinancialSettingsAsync(
        SageAccountingSettings settings, int storeId)
    {
        return GetCachedObjectAsync(settings, storeId, SageCacheKeys.FinancialSettingsCacheKey, connection => _sageHttpClient.GetFinancialSettingsAsync(connection));
    }

    protected virtual Task<(SageBusinessSettings Item, string Error, SageResponse<SageBusinessSettings> Response)> GetBusinessSettingsAsync(
        SageAccountingSettings settings, int storeId)
    {
        return GetCachedObjectAsync(settings, storeId, SageCacheKeys.BusinessSettingsCacheKey, connection => _sageHttpClient.GetBusinessSettingsAsync(connection));
    }

    #endregion

    #region Methods

    public virtual async Task<SageAccountingSettings> LoadSettingsAsync(int storeId)
    {
        var settings = await _settingService.LoadSettingAsync<SageAccountingSettings>(storeId);
        // The token from the state service replaces whatever the settings object held, and a null
        // result becomes an empty string. A missing token therefore makes IsConnected false.
        settings.RefreshToken = await _stateService.GetValueAsync(SageStateKeys.RefreshToken, storeId, true) ?? string.Empty;

        return settings;
    }

    public virtual bool IsConnected(SageAccountingSettings settings)
    {
        // All four values must be non-blank. SalesAccountId is not needed here; only
        // IsEnabledAndConfigured requires it.
        return settings != null
            && !string.IsNullOrWhiteSpace(settings.ClientId)
            && !string.IsNullOrWhiteSpace(settings.ClientSecret)
            && !string.IsNullOrWhiteSpace(settings.RefreshToken)
            && !string.IsNullOrWhiteSpace(settings.BusinessId);
    }

    public virtual bool IsEnabledAndConfigured(SageAccountingSettings settings)
    {
        // Needs the Enabled flag, a full connection and a sales account id together. A null
        // settings object yields false through the null-conditional check.
        return settings?.Enabled == true && IsConnected(settings) && !string.IsNullOrWhiteSpace(settings.SalesAccountId);
    }

    public virtual SageConnection CreateConnection(SageAccountingSettings settings, int storeId)
    {
        // The settings must not be null, because their values are read directly. The token
        // callback captures storeId, so any token the client rotates is saved through
        // SaveRefreshTokenAsync for this store.
        return new SageConnection
        {
            StoreId = storeId,
            ClientId = settings.ClientId?.Trim(),
            ClientSecret = settings.ClientSecret?.Trim(),
            RefreshToken = settings.RefreshToken?.Trim(),
            BusinessId = settings.BusinessId?.Trim(),
            SaveRefreshTokenAsync = refreshToken => SaveRefreshTokenAsync(storeId, refreshToken)
        };
    }

    public virtual string GetRedirectUri(Store store)
    {
        // A store URL without a trailing slash gets one added before the callback path. A null
        // store or URL yields just "/MelveVoSageAuth/Callback".
        var baseUrl = store?.Url?.Trim() ?? string.Empty;
        if (!baseUrl.EndsWith('/'))
        {
            baseUrl += "/";
        }

        return baseUrl + "MelveVoSageAuth/Callback";
    }

    public virtual async Task<string> SelectBusinessAsync(int storeScope, string businessId)
    {
        var settings = await LoadSettingsAsync(storeScope);
        // A blank id, or one that matches the current business after trimming and ignoring case,
        // returns null at once with no API call and no change.
        if (string.IsNullOrWhiteSpace(businessId) || string.Equals(businessId.Trim(), settings.BusinessId?.Trim(), StringComparison.InvariantCultureIgnoreCase))
        {
            return null;
        }

        // Any error from the business list is returned unchanged as the result message.
        var (businesses, error) = await GetBusinessesAsync(storeScope);
        if (!string.IsNullOrEmpty(error))
        {
            return error;
        }

        // Matches the requested id case-insensitively against the businesses the API lists; an
        // unknown id returns the EmptyBusinesses resource text.
        var business = businesses.FirstOrDefault(item => string.Equals(item.Id, businessId.Trim(), StringComparison.InvariantCultureIgnoreCase));
        if (business == null)
        {
            return Tbc._("Sage Accounting.Test.EmptyBusinesses");
        }

        var connection = CreateConnection(settings, storeScope);
        // The connection is pointed at the new business before it is saved, so the detail and
        // financial-settings calls below read that business.
        connection.BusinessId = business.Id.Trim();
        var businessResponse = await _sageHttpClient.GetBusinessAsync(connection);
        // The detailed record replaces the list entry only when the call succeeded and returned a
        // non-blank id; otherwise the list entry is saved.
        if (businessResponse.IsSuccess && businessResponse.Data != null && !string.IsNullOrWhiteSpace(businessResponse.Data.Id))
        {
            business = businessResponse.Data;
        }

        // When this call fails, Data is null, so the business is saved with a null base currency
        // id.
        var financialSettings = await _sageHttpClient.GetFinancialSettingsAsync(connection);
        // The save comes before the cache clear and the tax-rate suggestion, so both run once the
        // new business id is stored.
        await SaveBusinessAsync(storeScope, business, financialSettings.Data?.BaseCurrency?.Id, true);
        await ClearCacheAsync();
        await SuggestZeroTaxRateAsync(storeScope);

        // The settings object here is the one loaded before the switch. Only the selected
        // business's display name in the message reflects the new choice.
        await _logService.LogAsync(settings, storeScope, SageLogType.Connection, SageLogLevel.Success, $"Business selected: {business.DisplayName}");

        // Null signals success, matching the early return for an unchanged selection; any non-null
        // string is an error message.
        return null;
    }

    #endregion
}
