namespace MelveVo.Plugin.Payments.NexiXPayPayment;

/// <summary>
/// Plug-in identity: system name, log prefix, views folder and release version.
/// </summary>
public static class PluginLog
{
    /// <summary>Plug-in system name (the payment method system name stored on orders).</summary>
    public const string SystemName = "Payments.NexiXPay";

    /// <summary>Prefix of the plug-in's log messages.</summary>
    public const string Prefix = "[" + SystemName + "]";

    /// <summary>Folder of the plug-in's views (compiled into the plug-in assembly).</summary>
    public const string Folder = "~/Views";

    /// <summary>Version of the plug-in assembly.</summary>
    public static string ReleaseVersion => typeof(PluginLog).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}
