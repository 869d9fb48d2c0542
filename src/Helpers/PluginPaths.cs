namespace MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;

/// <summary>
/// Names of the plugin views
/// </summary>
public static class PluginPaths
{
    public const string ErrorView = "ErrorMessage";
}
