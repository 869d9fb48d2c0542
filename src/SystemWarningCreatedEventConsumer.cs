/*
 * When a system-warning event fires, asks the plugin for its licence message and appends it to the
 * event's warning list as one warning.
 */
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Payments.NexiXPayPayment;

/// <summary>
/// Represents an event consumer that controlles the system warnings
/// </summary>
public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _plugin;

    public SystemWarningCreatedEventConsumer(TestDataPlugin plugin)
    {
        _plugin = plugin;
    }

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var msg = await _plugin.GetMessageAboutLicenceAsync();

        // A null or empty message adds nothing.
        if (string.IsNullOrEmpty(msg))
        {
            return;
        }

        // The text is prefixed with the plugin system name and flagged not to be encoded.
        eventMessage.SystemWarnings.Add(new(){
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = PluginLog.SystemName + " plugin. Licence Message: " + msg,
            DontEncode = true
        });
    }
}
