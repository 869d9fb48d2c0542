// Stands in for nopCommerce (the host): registers the host's services, and loads a plug-in the way the
// host's plug-in discovery would (its descriptor, its settings classes and event consumers, its MVC parts).
using System.Reflection;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.StandIn
{
    public static class ServiceCollectionExtensions
    {
        private static readonly MethodInfo LoadSettingsMethod =
            typeof(ServiceCollectionExtensions).GetMethod(nameof(LoadSettings), BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>Registers every service of the host stand-in. Outgoing calls of the named client
        /// <see cref="NopHttpDefaults.DefaultHttpClient"/> to the gateway go to the address in
        /// <see cref="XPayStandInHandler.BaseUrlKey"/>.</summary>
        public static IServiceCollection AddNopStandIn(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddHttpContextAccessor();
            services.AddMemoryCache();
            // the host's models take empty strings: no implicit [Required] for the plug-in's non-nullable strings
            services.AddControllersWithViews(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true)
                .ConfigureApplicationPartManager(manager =>
                {
                    // the host pages (Web/HostPagesController.cs)
                    var assembly = typeof(ServiceCollectionExtensions).Assembly;
                    if (!manager.ApplicationParts.OfType<AssemblyPart>().Any(part => part.Assembly == assembly))
                        manager.ApplicationParts.Add(new AssemblyPart(assembly));
                });
            services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(options => options.LoginPath = "/login");
            services.AddSingleton<NopStandInData>();
            services.AddTransient<IStartupFilter, EngineStartupFilter>();

            services.AddSingleton<MemoryCacheManager>();
            services.AddSingleton<IStaticCacheManager>(sp => sp.GetRequiredService<MemoryCacheManager>());
            services.AddSingleton<ILocker>(sp => sp.GetRequiredService<MemoryCacheManager>());
            services.AddScoped<IShortTermCacheManager, ShortTermCacheManager>();

            services.AddScoped<IWorkContext, WorkContext>();
            services.AddScoped<IStoreContext, StoreContext>();
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ILanguageService, LanguageService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<DirectoryService>();
            services.AddScoped<ICountryService>(sp => sp.GetRequiredService<DirectoryService>());
            services.AddScoped<IStateProvinceService>(sp => sp.GetRequiredService<DirectoryService>());
            services.AddScoped<ICurrencyService>(sp => sp.GetRequiredService<DirectoryService>());
            services.AddScoped<CatalogService>();
            services.AddScoped<IProductService>(sp => sp.GetRequiredService<CatalogService>());
            services.AddScoped<IPriceFormatter>(sp => sp.GetRequiredService<CatalogService>());
            services.AddScoped<IPriceCalculationService>(sp => sp.GetRequiredService<CatalogService>());
            services.AddScoped<ILogger, DefaultLogger>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<ShoppingCartService>();
            services.AddScoped<IShoppingCartService>(sp => sp.GetRequiredService<ShoppingCartService>());
            services.AddScoped<IOrderTotalCalculationService>(sp => sp.GetRequiredService<ShoppingCartService>());
            services.AddScoped<IOrderProcessingService, OrderProcessingService>();
            services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
            services.AddScoped<IEventPublisher, EventPublisher>();
            services.AddScoped<INopUrlHelper, NopUrlHelper>();

            foreach (var type in new[] { typeof(OrderSettings), typeof(CommonSettings), typeof(CurrencySettings), typeof(ShoppingCartSettings), typeof(ShippingSettings) })
                AddSettings(services, type);

            services.AddTransient<XPayStandInHandler>();
            services.AddHttpClient(NopHttpDefaults.DefaultHttpClient).AddHttpMessageHandler<XPayStandInHandler>();
            return services;
        }

        /// <summary>Loads a plug-in: its descriptor under <paramref name="systemName"/>, the plug-in class, the
        /// settings classes and event consumers of its assembly, and its controllers and compiled views.</summary>
        public static IServiceCollection AddNopPlugin<TPlugin>(this IServiceCollection services, string systemName) where TPlugin : class, IPlugin
        {
            // nopCommerce reads a plug-in's descriptor from its plugin.json, with its friendly
            // name, version, group and other details. Here only the system name and the plug-in
            // type are set, and every other descriptor property keeps its default.
            var descriptor = new PluginDescriptor { SystemName = systemName, PluginType = typeof(TPlugin) };
            services.AddSingleton(descriptor);
            services.AddScoped(sp =>
            {
                var plugin = ActivatorUtilities.CreateInstance<TPlugin>(sp);
                plugin.PluginDescriptor = descriptor;
                return plugin;
            });

            var assembly = typeof(TPlugin).Assembly;
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
            {
                if (typeof(ISettings).IsAssignableFrom(type))
                    AddSettings(services, type);
                foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(consumer, type);
            }

            services.AddControllersWithViews().ConfigureApplicationPartManager(manager =>
            {
                if (manager.ApplicationParts.OfType<AssemblyPart>().Any(part => part.Assembly == assembly))
                    return;
                foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(assembly).GetApplicationParts(assembly))
                    manager.ApplicationParts.Add(part);
            });
            return services;
        }

        /// <summary>A settings class is handed out as loaded for the current store.</summary>
        private static void AddSettings(IServiceCollection services, Type type) =>
            services.AddScoped(type, sp => LoadSettingsMethod.MakeGenericMethod(type).Invoke(null, new object[] { sp }));

        private static T LoadSettings<T>(IServiceProvider serviceProvider) where T : ISettings, new()
        {
            var store = serviceProvider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult();
            return serviceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<T>(store?.Id ?? 0).GetAwaiter().GetResult();
        }
    }
}
