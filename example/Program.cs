// The example store: does nopCommerce's part and no more. It registers the host stand-in (stubs/Nop) and the
// plug-in, installs the plug-in, seeds a store to shop in, and maps the routes.
using MelveVo.Plugin.Payments.NexiXPayPayment;
using MelveVo.Plugin.Payments.NexiXPayPayment.Infrastructure;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.StandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddNopStandIn(builder.Configuration);
// also adds the plug-in's assembly (controllers, view component, compiled views) to MVC
builder.Services.AddNopPlugin<NexiXPayPaymentProcessor>(PluginLog.SystemName);
new NopStartup().ConfigureServices(builder.Services, builder.Configuration);

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var services = scope.ServiceProvider;
    var data = services.GetRequiredService<NopStandInData>();
    var settingService = services.GetRequiredService<ISettingService>();

    data.Insert(new Store());
    var eur = data.Insert(new Currency { CurrencyCode = "EUR", Rate = 1m, Published = true });
    data.Insert(new Currency { CurrencyCode = "USD", Rate = 1.08m, Published = true });
    await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = eur.Id });
    data.Insert(new Language { LanguageCulture = "en-US", Published = true });
    data.Insert(new Language { LanguageCulture = "it-IT", Published = true });

    var italy = data.Insert(new Country { ThreeLetterIsoCode = "ITA" });
    var address = data.Insert(new Address
    {
        FirstName = "Ada", LastName = "Rossi", Email = "ada@example.com", Address1 = "Via Roma 1",
        City = "Milano", ZipPostalCode = "20100", CountryId = italy.Id
    });
    data.Insert(new Customer { CustomerGuid = Guid.NewGuid(), Email = "ada@example.com", BillingAddressId = address.Id });
    data.Insert(new Customer { CustomerGuid = Guid.NewGuid(), Email = "admin@example.com", IsAdmin = true });
    data.Insert(new Product { Name = "Espresso cup", Price = 12.50m });
    data.Insert(new Product { Name = "Coffee beans 1 kg", Price = 24.90m });

    var plugin = services.GetRequiredService<NexiXPayPaymentProcessor>();
    if (!plugin.PluginDescriptor.Installed)
        await plugin.InstallAsync();

    // the gateway's API key: from the setting Example:ApiKey, else set by the admin on the configure page
    var apiKey = builder.Configuration["Example:ApiKey"];
    if (!string.IsNullOrWhiteSpace(apiKey))
    {
        var settings = await settingService.LoadSettingAsync<NexiXPayPaymentSettings>();
        settings.ApiKey = apiKey;
        await settingService.SaveSettingAsync(settings, x => x.ApiKey);
    }
}

new RouteProvider().RegisterRoutes(app);
app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
app.MapControllers();

app.Run();

public partial class Program { }
