using System;
using System.Net.Http;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.SageAccounting.Services;

public partial class SageAccountingService : ISageAccountingService
{
    public async Task SaveBusinessAsync(int storeScope, SageBusiness business, string? currency, bool ownConnection)
    {
        var settings = await _settingService.LoadSettingAsync<SageAccountingSettings>(storeScope);

        var connectionStoreId = ownConnection ? storeScope : await GetSettingStoreAsync(settings, s => s.BusinessId, storeScope);

        if (!string.Equals(settings.BusinessId?.Trim(), business.Id?.Trim(), StringComparison.InvariantCultureIgnoreCase))
            settings.BusinessCurrency = string.Empty;

        settings.BusinessId = business.Id?.Trim();
        settings.BusinessName = business.DisplayName;
        settings.BusinessCountryCode = business.Country?.Id?.Trim().ToUpperInvariant() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(currency))
            settings.BusinessCurrency = currency.Trim().ToUpperInvariant();
        settings.IsDemoBusiness = business.IsDemo ?? false;

        await _settingService.SaveSettingAsync(settings, p => p.BusinessId, connectionStoreId, false);
        await _settingService.SaveSettingAsync(settings, p => p.BusinessName, connectionStoreId, false);
        await _settingService.SaveSettingAsync(settings, p => p.BusinessCountryCode, connectionStoreId, false);
        await _settingService.SaveSettingAsync(settings, p => p.BusinessCurrency, connectionStoreId, false);
        await _settingService.SaveSettingAsync(settings, p => p.IsDemoBusiness, connectionStoreId, false);
        await _settingService.ClearCacheAsync();
    }

    /// <summary>
    /// Uploads the single refund with the given identifier, regardless of its pending, failed or terminal status.
    /// </summary>
    /// <param name="refundId">The identifier of the refund synchronisation record to upload.</param>
    /// <returns>
    /// The refund after the attempt, together with any error that could not be recorded against the refund itself (for example when
    /// the record could not be found or an upload was already running for its store); when that error is <see langword="null"/> the
    /// upload succeeded.
    /// </returns>
    /// <remarks>
    /// The status and attempt counter are reset before uploading so that a record that previously reached its retry limit can be retried.
    /// </remarks>
    public async Task<(SageRefundSync? refund, string? message)> SendRefundManuallyAsync(int refundId)
    {
        var refund = await _orderSyncService.GetRefundByIdAsync(refundId);
        if (refund == null)
            return (null, Tbc._("Plugins.Misc.SageAccounting.RefundNotFound"));
        if (refund.Status == SageRefundStatus.Created)
            return (refund, Tbc._("Plugins.Misc.SageAccounting.RefundIncomplete"));

        //the store the refund was recorded against determines which settings apply
        var settings = await LoadSettingsAsync(refund.StoreId);
        if (!IsEnabledAndConfigured(settings))
            return (refund, Tbc._("Plugins.Misc.SageAccounting.NotConfigured"));

        //make sure the plugin is licensed for use before attempting to post to Sage
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (refund, licenseError);

        //only one upload per store at a time
        var uploadLock = GetStoreLock(refund.StoreId);
        if (!await uploadLock.WaitAsync(SageAccountingDefaults.ManualRunWait))
            return (refund, Tbc._("Plugins.Misc.SageAccounting.UploadInProgress"));

        try
        {
            if (refund.Status != SageRefundStatus.Failed)
                refund.Attempts = 0;
            refund.Status = SageRefundStatus.Pending;

            var ok = (await SendRefundAsync(refund, settings, CreateConnection(settings, refund.StoreId), UploadSource.Manual)).Succeeded;
            return (refund, ok == true ? null : refund.LastError ?? Tbc._("Plugins.Misc.SageAccounting.UploadFailed"));
        }
        finally
        {
            uploadLock.Release();
        }
    }
}
