/*
 * Adds a licence message to the admin system-warnings list whenever nopCommerce raises
 * SystemWarningCreatedEvent. It asks the injected plugin object for the message and adds nothing
 * when that message is null or empty.
 */
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.SageAccounting
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        private readonly TestDataPlugin _vsn;

        public SystemWarningCreatedEventConsumer(TestDataPlugin vsn)
        {
            _vsn = vsn;
        }

        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            string message = await _vsn.GetMessageAboutLicenceAsync();
            if (string.IsNullOrEmpty(message))
                return;
            // The warning text is prefixed with the plugin system name. DontEncode is set to true,
            // so the admin page shows the message without HTML encoding.
            eventMessage.SystemWarnings.Add(new SystemWarningModel()
            {
                Level = SystemWarningLevel.Warning,
                Text = PluginLog.SystemName + "=> " + message,
                DontEncode = true
            });
            return;
        }
    }
}
