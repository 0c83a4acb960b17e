/*
 * Holds admin actions for the Sage plugin: a manual run of the order export or stock download,
 * restoring locale resources, clearing and downloading the log file, and extending the trial.
 * ManualRunTask returns JSON for the page to show. The other actions redirect back to Configure,
 * reporting outcomes through notifications.
 */
using MelveVo.Plugin.Misc.SageAccounting.Api;
using MelveVo.Plugin.Misc.SageAccounting.Domain;
using MelveVo.Plugin.Misc.SageAccounting.Logger;
using MelveVo.Plugin.Misc.SageAccounting.Services;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Stores;

namespace MelveVo.Plugin.Misc.SageAccounting.Controllers
{
    public partial class SageAccountingSettingsController : BaseAdminController
    {
        #region Methods

        /// <summary>
        /// A taskid of 0 runs the order export. Any other value runs the stock download. Any
        /// exception is returned as a JSON failure with its message instead of an error page.
        /// </summary>
        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ManualRunTask(int taskid)
        {
            try
            {
                if(taskid==0)
                {
                    SageRunResult runResult = await sageAccountingService.ExportOrdersAsync(waitForRun: true);

                    string msg;
                    // When a run is already busy and nothing was processed here, only the busy
                    // message is returned.
                    if (runResult.IsBusy && runResult.Processed == 0)
                    {
                        msg = await localizationService.GetResourceAsync("Plugins.Misc.SageAccounting.AWorkIsCurrentlyInProgress");
                    }
                    else
                    {
                       
                        // The resource string is filled with six counters in this order:
                        // processed, succeeded, failed, skipped, payments created and refunds
                        // created.
                        msg = string.Format(await localizationService.GetResourceAsync("Plugins.Misc.SageAccounting.RunNow.Done"),
                            runResult.Processed, runResult.Succeeded, runResult.Failed, runResult.Skipped, runResult.PaymentsCreated, runResult.RefundsCreated);

                        // A run that processed orders but still reports busy gets the summary
                        // followed by the busy note.
                        if (runResult.IsBusy)
                            msg += "<br /><br />" + await localizationService.GetResourceAsync("Plugins.Misc.SageAccounting.AWorkIsCurrentlyInProgress");
                    }

                    if (runResult.RateLimitReached)
                        msg += "<br /><br />" + await localizationService.GetResourceAsync("Plugins.Misc.SageAccounting.RateLimitReached");

                    // Messages are built as HTML, with "<br /><br />" between parts. Success is
                    // false whenever any error is present, even if some orders succeeded.
                    if (runResult.Errors.Any())
                        msg += "<br /><br />" + string.Join("<br /><br />", runResult.Errors);

                    return Json(new { success = !runResult.Errors.Any(), message = msg });
                }

                // The stock download reports success unless it throws.
                var message = await sageAccountingService.DownloadStockAsync();
                return Json(new { success = true, message });
            }
            catch (Exception ex)
            {
                return Json(new { success = false, message = $"Task failed: {ex.Message}" });
            }
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> RestoreDefaultResources()
        {
            try
            {
                // A failure here becomes an error notification. Either way the action redirects to
                // Configure.
                await InstallLocaleResources.InstallAsync();

                notificationService.SuccessNotification(
                    await localizationService.GetResourceAsync("Plugins.Misc.SageAccounting.DefaultResourcesSuccessfullyRestored"),
                    true);
            }
            catch (Exception exception)
            {
                await notificationService.ErrorNotificationAsync(exception);
            }

            return RedirectToAction(nameof(Configure));
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public IActionResult ClearLogFile()
        {
            // The log is cleared without any notification before the redirect.
            zendatraLogger.ClearLogFile();
            return RedirectToAction(nameof(Configure));
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> GetLogFile()
        {
            byte[] fileBytes = await zendatraLogger.ReadAllBytesAsync();

            // When the logger returns no bytes, the user is sent back to Configure without a
            // message.
            if (fileBytes == null)
            {
                return RedirectToAction(nameof(Configure));
            }

            // The download name is the file name part of the logger's file path.
            return File(fileBytes, MimeTypes.TextPlain, fileProvider.GetFileName(zendatraLogger.GetLogFilePath()));
        }

        /// <summary>
        /// Sends licence request and updates trial perio if it is successful.
        /// </summary>
        /// <returns>A response.</returns>
        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ExtendTrial()
        {
            // On failure, each error held by vsn is shown as its own notification. If there are
            // none, nothing is shown. Every outcome redirects to Configure.
            if (!await vsn.RenewTrialPeriodAsync())
            {
                if (vsn.HasErrors())
                {
                    foreach (var item in vsn.GetErrors())
                    {
                        notificationService.ErrorNotification(item);
                    }
                }
            }
            else
            {
                notificationService.SuccessNotification(await localizationService.GetResourceAsync("Plugins.ZENDATRA.SageAccounting.TrialPeriodSuccessfullyRenewed"));
            }

            return RedirectToAction(nameof(Configure));
        }

        #endregion
    }
}
