/*
 * Scheduled job that runs the invoice export and then cleans up old log records, but only while
 * this plugin is installed. It resolves the plugin descriptor by PluginLog.SystemName first and
 * stops quietly when the descriptor is missing or not installed. The export and the cleanup each
 * run in their own try block, so a failure in one is logged and does not stop the other. The task
 * itself throws nothing outward, since every exception is caught and passed to the nopCommerce
 * logger.
 */
using MelveVo.Plugin.Misc.SageAccounting.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.SageAccounting
{
    /// <summary>
    /// Represents a schedule task to export invoices
    /// </summary>
    public class SageAccountingTask : IScheduleTask
    {
        private readonly IPluginService _pluginService;
        private readonly ILogger _logger;
        private readonly ISageAccountingService _sageAccountingService;
        private readonly ISageLogService _logService;

        public SageAccountingTask(
            IPluginService pluginService,
            ISageAccountingService sageAccountingService,
            ISageLogService logService,
            ILogger logger)
        {
            _pluginService = pluginService;
            _sageAccountingService = sageAccountingService;
            _logService = logService;
            _logger = logger;
        }

        public async Task ExecuteAsync()
        {
            // If the installed check itself throws, the error is logged and the run ends before
            // any export or cleanup.
            try
            {
                var pluginDescriptor = await _pluginService
                    .GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName);
                if (pluginDescriptor is null || !pluginDescriptor.Installed)
                    return;
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("Actions: SageAccountingTask ==> Checking plugin for updates ==> Error", ex);
                return;
            }

            try
            {
                // Each catch writes the same message text, so only the logged exception shows
                // which step failed.
                await _sageAccountingService.ExportOrdersAsync();
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("Actions: SageAccountingTask ==> Checking plugin for updates ==> Error", ex);
            }

            try
            {
                // This cleanup runs even when the export above threw, because the export's
                // exception is caught first.
                await _logService.DeleteOldRecordsAsync();
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("Actions: SageAccountingTask ==> Checking plugin for updates ==> Error", ex);
            }
        }
    }
}
