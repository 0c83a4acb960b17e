/*
 * Disconnects one store scope from Sage, or every store when the scope is 0. It revokes the
 * refresh token when that token belongs to the scope, then clears the business settings and the
 * stored token. Caches and access tokens are cleared after that, and the result is logged. For
 * scope 0 the shared values are overwritten with empty ones. For a single store only that store's
 * own values are deleted. A failed revocation never stops the local clean-up; its text is returned
 * as the message while Success stays true.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

public partial class SageAccountingService : ISageAccountingService
{
    public async Task<(bool Success, string Message)> DisconnectAsync(int storeScope)
    {
        var settings = await LoadSettingsAsync(storeScope);

        var refreshTokenStore = await GetRefreshTokenStoreAsync(storeScope);
        var businessIdStore = await GetSettingStoreAsync(settings, x => x.BusinessId, storeScope);
        // Both values come from the all-stores scope (0), so deleting this store's values would
        // remove nothing and the connection would stay in place.
        if (storeScope > 0 && businessIdStore == 0 && refreshTokenStore == 0)
            return (false, $"The refresh token is saved for all stores, please log-out from the plugins configuration page first.");

        string revocationError = null;
        // The token is revoked only when it belongs to this scope. A store that only inherits the
        // shared token leaves it alone, because the other stores still use it.
        var revokeRefreshToken = storeScope == 0 || refreshTokenStore == storeScope;
        if (revokeRefreshToken && !string.IsNullOrWhiteSpace(settings.RefreshToken))
        {
            try
            {
                var connection = CreateConnection(settings, storeScope);
                // The token to revoke is read through the connection, not directly from
                // settings.RefreshToken. A non-empty result is the revocation error.
                var result = await _sageHttpClient.RevokeRefreshTokenAsync(settings.ClientId, settings.ClientSecret, SageHttpClient.GetCurrentRefreshToken(connection));
                if (!string.IsNullOrEmpty(result))
                    revocationError = result;
            }
            catch (Exception ex)
            {
                // Exceptions are kept as the error text so that the settings below are still
                // cleared.
                revocationError = ex.Message;
            }
        }

        if (storeScope == 0)
        {
            settings.RefreshToken = string.Empty;
            settings.BusinessId = string.Empty;
            settings.BusinessName = string.Empty;
            settings.BusinessCountryCode = string.Empty;
            settings.BusinessCurrency = string.Empty;
            settings.IsDemoBusiness = false;
            // The refresh token is also held in the state service, so it is blanked there as well
            // as in the settings.
            await _stateService.SetValueAsync(SageStateKeys.RefreshToken, string.Empty, 0);
            // Each save skips its own cache clearing; the settings cache is cleared once after all
            // changes.
            await _settingService.SaveSettingAsync(settings, x => x.BusinessId, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.BusinessName, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.BusinessCountryCode, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.BusinessCurrency, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.IsDemoBusiness, 0, false);
        }
        else
        {
            if (revokeRefreshToken)
                await _stateService.RemoveValueAsync(SageStateKeys.RefreshToken, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.BusinessId, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.BusinessName, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.BusinessCountryCode, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.BusinessCurrency, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.IsDemoBusiness, storeScope);
        }

        // The settings cache, the in-memory access tokens and the plugin cache are all cleared, so
        // no later call keeps using the old business or token.
        await _settingService.ClearCacheAsync();
        SageHttpClient.ClearAccessTokens();
        await ClearCacheAsync();

        await _logService.LogAsync(settings, storeScope, SageLogType.Connection, string.IsNullOrEmpty(revocationError) ? SageLogLevel.Success : SageLogLevel.Error, $"{(storeScope == 0 ? "Revoked token for all stores" : "Revoked token for the store")}{(string.IsNullOrEmpty(revocationError) ? string.Empty : $", revocation error is: {revocationError}")}");

        // Success is true even when revocation failed; the message is null or empty on a clean
        // revocation.
        return (true, revocationError);
    }
}
