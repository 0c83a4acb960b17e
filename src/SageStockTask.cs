/*
 * Scheduled job that downloads stock through the accounting service, but only while this plugin is
 * installed. The installed check and the download share one try block. An exception from either
 * step is logged and the run simply ends.
 */
using MelveVo.Plugin.Misc.SageAccounting.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.SageAccounting
{
    /// <summary>
    /// Represents a schedule task to sync stock
    /// </summary>
    public class SageStockTask : IScheduleTask
    {
        private readonly IPluginService _pluginService;
        private readonly ILogger _logger;
        private readonly ISageAccountingService _sageAccountingService;

        public SageStockTask(
            IPluginService pluginService,
            ISageAccountingService sageAccountingService,
            ILogger logger)
        {
            _pluginService = pluginService;
            _sageAccountingService = sageAccountingService;
            _logger = logger;
        }

        public async Task ExecuteAsync()
        {
            try
            {
                var pluginDescriptor = await _pluginService
                    .GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName);
                // A missing descriptor and a not-installed plugin are treated alike: the run ends
                // without downloading.
                if (pluginDescriptor is null || !pluginDescriptor.Installed)
                    return;
                await _sageAccountingService.DownloadStockAsync();
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("Actions: SageBackgroundTask:DownloadStock ==> Checking plugin for updates ==> Error", ex);
            }
        }
    }
}
