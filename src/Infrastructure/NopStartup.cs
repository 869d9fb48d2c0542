using MelveVo.Plugin.Payments.NexiXPayPayment.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Infrastructure;

/// <summary>
/// Represents object for the configuring services on application startup
/// </summary>
public class NopStartup : INopStartup
{
    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<ZENDATRALogger>();
        services.AddScoped<NexiXPayApiClient>();
        services.AddScoped<INexiXPayApiClient>(serviceProvider => serviceProvider.GetRequiredService<NexiXPayApiClient>());
        services.AddScoped<INexiXPayPaymentManager, NexiXPayPaymentManager>();
        services.AddScoped<TestDataPlugin>();
    }
}
