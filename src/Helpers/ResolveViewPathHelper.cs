namespace MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;

/// <summary>
/// Resolves the path of a plugin view
/// </summary>
public static class ResolveViewPathHelper
{
    /// <summary>
    /// Gets the path of the plugin's own view
    /// </summary>
    /// <param name="viewName">View name without extension</param>
    public static Task<string> GetViewPathAsync(string viewName)
    {
        return Task.FromResult($"{PluginLog.Folder}/{viewName}.cshtml");
    }
}
