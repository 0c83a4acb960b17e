/*
 * Plug-in entry point. It tells the host which three admin order zones show the Sage view
 * component and where the configuration page lives. Install saves default settings, adds locale
 * resources, creates the export and stock scheduled tasks, inserts permissions and starts the
 * trial, then calls the base install. Uninstall removes the settings, the plug-in's own resources,
 * both tasks and the permissions.
 */
using MelveVo.Plugin.Misc.SageAccounting.Components;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Services;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Misc.SageAccounting;

/// <summary>
/// Sage Business Cloud Accounting plug-in: exports orders to Sage and shows its buttons and block on the admin order pages
/// </summary>
public class SageAccountingPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
{
    #region Fields

    private readonly IPermissionService _permissionService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly ISettingService _settingService;
    private readonly TestDataPlugin _vsn;

    #endregion

    #region Ctor

    public SageAccountingPlugin(IPermissionService permissionService,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        TestDataPlugin vsn)
    {
        _permissionService = permissionService;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _vsn = vsn;
    }

    #endregion

    #region Methods

    public override string GetConfigurationPageUrl()
    {
        return "/Admin/SageAccountingSettings/Configure";
    }

    public bool HideInWidgetList => false;

    public Task<IList<string>> GetWidgetZonesAsync()
    {
        return Task.FromResult<IList<string>>(new List<string>
        {
            AdminWidgetZones.OrderListButtons,
            AdminWidgetZones.OrderDetailsButtons,
            AdminWidgetZones.OrderDetailsBlock
        });
    }

    /// <summary>
    /// All three zones get the same component, whatever widgetZone is.
    /// </summary>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        return typeof(SageAccountingViewComponent);
    }

    public override async Task InstallAsync()
    {
        // MaxUploadAttempts is one more than the number of retry delays, so each delay in
        // RetryDelays is used once before retrying stops. For example, with 3 delays the limit is
        // 4 and the fourth failure ends it. ExportFromDateUtc is the install time.
        await _settingService.SaveSettingAsync(new SageAccountingSettings
        {
            AuthorizationCountry = SageAccountingDefaults.DefaultAuthorizationCountry,
            ExportTrigger = ExportTrigger.OrderPaid,
            ExportFromDateUtc = DateTime.UtcNow,
            InvoiceStatus = SageInvoiceStatus.Posted,
            InvoiceReferenceTemplate = SageConstants.OrderNumberToken,
            InvoiceNotesTemplate = SageConstants.StoreNameToken + " " + SageConstants.OrderNumberToken,
            DueDays = 30,
            MaxUploadAttempts = SageAccountingDefaults.RetryDelays.Length + 1,
            ItemSyncMode = ItemSyncMode.DescriptionOnly,
            CreatePayments = true,
            SyncRefunds = true,
            VoidCancelledOrders = true,
            LogMode = IntegrationLogMode.All,
            LogRetentionDays = 30,
            Version = PluginLog.ReleaseVersion
        });

        await InstallLocaleResources.InstallAsync();

        // Export task every 300 seconds, stock task every 3600 seconds. InstallTaskAsync skips a
        // type that already exists, so a reinstall keeps the existing task rows and their
        // intervals.
        await InstallTaskAsync(SageAccountingDefaults.TaskName, SageAccountingDefaults.TaskType, 5 * 60);
        await InstallTaskAsync(SageAccountingDefaults.StockTaskName, SageAccountingDefaults.StockTaskType, 60 * 60);

        await _permissionService.InsertPermissionsAsync(new SageAccountingPermissionProvider());

        await _vsn.StartTrialAsync();

        // The base install runs last, after all plug-in data is in place.
        await base.InstallAsync();
    }

    public override async Task UninstallAsync()
    {
        await _settingService.DeleteSettingAsync<SageAccountingSettings>();

        await InstallLocaleResources.UninstallAsync();

        // Tasks are looked up by type, the same key InstallTaskAsync uses, and a missing task is
        // skipped.
        foreach (var type in new[] { SageAccountingDefaults.TaskType, SageAccountingDefaults.StockTaskType })
            if (await _scheduleTaskService.GetTaskByTypeAsync(type) is { } task)
                await _scheduleTaskService.DeleteTaskAsync(task);

        foreach (var permission in new SageAccountingPermissionProvider().AllConfigs)
            await _permissionService.DeletePermissionAsync(permission.SystemName);

        await base.UninstallAsync();
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Does nothing when a task of this type exists. New tasks start enabled, and because
    /// StopOnError is false an error does not disable them.
    /// </summary>
    private async Task InstallTaskAsync(string name, string type, int seconds)
    {
        if (await _scheduleTaskService.GetTaskByTypeAsync(type) != null)
            return;

        await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
        {
            Name = name,
            Type = type,
            Seconds = seconds,
            Enabled = true,
            LastEnabledUtc = DateTime.UtcNow,
            StopOnError = false
        });
    }

    #endregion
}
