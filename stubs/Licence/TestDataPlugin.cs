// Stands in for the plug-in maker's licence service (its licence server and the plug-in's registration
// with it). This stand-in always refuses: it grants no licence, no trial and no key. Its status is never
// Registered: a refusal reads as TrialExpired without a serial number and as Expired with one.
using Nop.Core;

namespace MelveVo.Plugin.Payments.NexiXPayPayment;

public enum LicenseStatus
{
    Registered,
    TrialExpired,
    Expired
}

public class TestDataPlugin
{
    private const string SettingsTypeName = "MelveVo.Plugin.Payments.NexiXPayPayment.NexiXPayPaymentSettings";

    private readonly IWebHelper _webHelper;
    private readonly IServiceProvider _serviceProvider;
    private readonly List<string> _errors = new();
    private string _debug = string.Empty;

    public TestDataPlugin(IWebHelper webHelper, IServiceProvider serviceProvider)
    {
        _webHelper = webHelper;
        _serviceProvider = serviceProvider;
    }

    /// <summary>The serial number the store entered in the plug-in's settings, if any.</summary>
    private string GetSerialNumber()
    {
        try
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(SettingsTypeName)).FirstOrDefault(t => t != null);
            var settings = type == null ? null : _serviceProvider.GetService(type);
            return (type?.GetProperty("SerialNumber")?.GetValue(settings) as string)?.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Asks the licence server, which refuses; returns the refusal.</summary>
    private string AskLicenceServer(string request)
    {
        var serialNumber = GetSerialNumber();
        var refusal = string.IsNullOrEmpty(serialNumber)
            ? $"The licence server refused the store {_webHelper.GetStoreLocation()}: its trial period has ended and no serial number is registered."
            : $"The licence server refused the serial number {serialNumber} for the store {_webHelper.GetStoreLocation()}: the licence has expired.";
        _debug = $"Licence server, {request}: {refusal}";
        return refusal;
    }

    public Task<LicenseStatus> GetLicenseStatusAsync()
    {
        AskLicenceServer("status");
        return Task.FromResult(string.IsNullOrEmpty(GetSerialNumber()) ? LicenseStatus.TrialExpired : LicenseStatus.Expired);
    }

    public Task<string> GetMessageAboutLicenceAsync() => Task.FromResult(AskLicenceServer("message"));

    public Task<string> GetStoreUrlAsync() => Task.FromResult(_webHelper.GetStoreLocation());

    /// <summary>No trial is granted, so there is no end date.</summary>
    public string GetTrialPeriodEnd() => string.Empty;

    public Task<bool> RenewTrialPeriodAsync()
    {
        _errors.Add(AskLicenceServer("renew trial"));
        return Task.FromResult(false);
    }

    public Task<bool> RefreshRegisterAsync()
    {
        _errors.Add(AskLicenceServer("refresh registration"));
        return Task.FromResult(false);
    }

    public bool HasErrors() => _errors.Any();

    public IList<string> GetErrors() => _errors;

    public string GetDebug() => _debug;
}
