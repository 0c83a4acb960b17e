/*
 * Completes the Sage OAuth sign-in for a store scope. The callback code is exchanged for tokens
 * and the refresh token is stored. The business chosen is the first one Sage lists in the
 * configured authorization country, or else the first one listed, and its details and base
 * currency are saved. Each failure is logged as a connection error and its message returned;
 * success is logged with the business, country, currency and granted scope.
 */
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Configuration;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

public partial class SageAccountingService : ISageAccountingService
{
    /// <inheritdoc />
    public async Task<(bool Success, string Message)> CompleteAuthorizationAsync(int storeScope, Store store, string code)
    {
        var settings = await LoadSettingsAsync(storeScope);
        var tokenResult = await _sageHttpClient.ExchangeCodeAsync(
            settings.ClientId,
            settings.ClientSecret,
            code,
            GetRedirectUri(store));

        var tokenResponse = tokenResult.Token;

        if (tokenResponse is null)
        {
            await _logService.LogAsync(
                settings,
                storeScope,
                SageLogType.Connection,
                SageLogLevel.Error,
                $"Token exchange failed: {tokenResult.ErrorMessage}");

            return (false, tokenResult.ErrorMessage);
        }

        // Access tokens and cached Sage lists are dropped before the new token is remembered, so
        // later calls do not reuse those from an earlier connection.
        SageHttpClient.ClearAccessTokens();
        await ClearCacheAsync();

        settings.RefreshToken = tokenResponse.RefreshToken.Trim();
        await _stateService.SetValueAsync(SageStateKeys.RefreshToken, settings.RefreshToken, storeScope);

        //Remember the freshly issued tokens so the first Sage calls don't hit OAuth.
        var connection = CreateConnection(settings, storeScope);
        SageHttpClient.RememberAccessToken(connection, tokenResponse);

        var businessesResponse = await _sageHttpClient.GetBusinessesAsync(connection);
        // Businesses without an id are dropped, and a null Data counts as an empty list.
        var businesses = (businessesResponse.Data ?? []).Where(item => !string.IsNullOrWhiteSpace(item.Id)).ToList();

        if (!businessesResponse.IsSuccess || businesses.Count == 0)
        {
            var error = businessesResponse.IsSuccess ? "no businesses were returned by Sage Business." : businessesResponse.Error;
            await _logService.LogAsync(
                settings,
                storeScope,
                SageLogType.Connection,
                SageLogLevel.Error,
                $"Unable to list Sage businesses: {error}",
                businessesResponse.FormatDetails());

            return (false, error);
        }

        // The country comparison ignores case. For example, if AuthorizationCountry is GB and only
        // IE businesses are listed, the first one listed is taken.
        var selectedBusiness = businesses.FirstOrDefault(item => string.Equals(settings.AuthorizationCountry, item.Country?.Id, StringComparison.OrdinalIgnoreCase))
            ?? businesses.First();

        connection.BusinessId = selectedBusiness.Id.Trim();

        // The single-business read replaces the list entry only when it succeeds with a non-blank
        // id.
        var businessResponse = await _sageHttpClient.GetBusinessAsync(connection);

        if (businessResponse.IsSuccess && businessResponse.Data is not null && !string.IsNullOrWhiteSpace(businessResponse.Data.Id))
            selectedBusiness = businessResponse.Data;

        var financialSettingsResponse = await _sageHttpClient.GetFinancialSettingsAsync(connection);
        // If the financial-settings read fails, baseCurrency is null. SaveBusinessAsync then keeps
        // the stored currency, or clears it if the business changed.
        var baseCurrency = financialSettingsResponse.Data?.BaseCurrency?.Id;

        // ownConnection: true saves to storeScope itself rather than to the store that holds the
        // BusinessId setting.
        await SaveBusinessAsync(storeScope, selectedBusiness, baseCurrency, ownConnection: true);

        await ClearCacheAsync();
        await SuggestZeroTaxRateAsync(storeScope);

        var details = $"{selectedBusiness.DisplayName} | {selectedBusiness.Country?.Id?.ToUpperInvariant()} | {baseCurrency?.ToUpperInvariant()}" +
                      $"{(selectedBusiness.IsDemo == true ? " | DEMO" : string.Empty)}";

        await _logService.LogAsync(
            settings,
            storeScope,
            SageLogType.Connection,
            SageLogLevel.Success,
            $"Connected to {details} | Businesses visible: {businesses.Count} | Scope: {tokenResponse.Scope}");

        // When more than one business is visible, the message adds a hint to switch business on
        // the Settings page.
        return (true, businesses.Count > 1
            ? $"Connected to {details}. {businesses.Count} businesses are available; switch them on the Settings page if a different company should be used."
            : $"Connected to {details}.");
    }
}
