// Stands in for nopCommerce (the host): the core contracts the plug-in calls (work and store context,
// web helper, exceptions, helpers, caching, locking, the HTTP client name, engine and start-up).
using System.Collections.Concurrent;
using System.Net.Mail;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task SetCurrentCustomerAsync(Customer customer);
        Task<Language> GetWorkingLanguageAsync();
        Task SetWorkingLanguageAsync(Language language);
        Task<Currency> GetWorkingCurrencyAsync();
        Task SetWorkingCurrencyAsync(Currency currency);
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWebHelper
    {
        string GetCurrentRequestProtocol();
        string GetCurrentIpAddress();
        string GetStoreLocation();
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message)
        {
        }
    }

    public static class CommonHelper
    {
        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;
            email = email.Trim();
            // This stub accepts an address only when MailAddress parses it back unchanged and its
            // host contains a dot; nopCommerce checks addresses against a regular expression, so
            // borderline addresses can be judged differently.
            return MailAddress.TryCreate(email, out var address) && address.Address == email && address.Host.Contains('.');
        }
    }

    public static class MimeTypes
    {
        public static string ApplicationJson => "application/json";
    }

    /// <summary>The customer comes from a cookie holding the customer GUID; without one, the first customer.</summary>
    public class WorkContext : IWorkContext
    {
        public const string CustomerCookieName = ".Nop.Customer";

        private readonly StandIn.NopStandInData _data;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly Domain.Directory.CurrencySettings _currencySettings;
        private Customer _customer;

        public WorkContext(StandIn.NopStandInData data, IHttpContextAccessor httpContextAccessor, Domain.Directory.CurrencySettings currencySettings)
        {
            _data = data;
            _httpContextAccessor = httpContextAccessor;
            _currencySettings = currencySettings;
        }

        public Task<Customer> GetCurrentCustomerAsync()
        {
            if (_customer != null)
                return Task.FromResult(_customer);

            var cookie = _httpContextAccessor.HttpContext?.Request.Cookies[CustomerCookieName];
            if (Guid.TryParse(cookie, out var guid))
                _customer = _data.Query<Customer>(c => c.CustomerGuid == guid).FirstOrDefault();
            // When the cookie is missing or matches no customer, this stub takes the first stored
            // customer, whereas nopCommerce creates and saves a new guest customer for the
            // visitor.
            _customer ??= _data.Query<Customer>().FirstOrDefault();
            return Task.FromResult(_customer);
        }

        public Task SetCurrentCustomerAsync(Customer customer)
        {
            _customer = customer;
            var response = _httpContextAccessor.HttpContext?.Response;
            if (customer != null && response != null && !response.HasStarted)
                response.Cookies.Append(CustomerCookieName, customer.CustomerGuid.ToString(), new CookieOptions { HttpOnly = true });
            return Task.CompletedTask;
        }

        public async Task<Language> GetWorkingLanguageAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            var languages = _data.Query<Language>(l => l.Published);
            return languages.FirstOrDefault(l => l.Id == customer?.LanguageId) ?? languages.FirstOrDefault();
        }

        public Task SetWorkingLanguageAsync(Language language) => SaveOnCustomerAsync(c => c.LanguageId = language?.Id);

        public async Task<Currency> GetWorkingCurrencyAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            var currencies = _data.Query<Currency>(c => c.Published);
            return currencies.FirstOrDefault(c => c.Id == customer?.CurrencyId)
                ?? currencies.FirstOrDefault(c => c.Id == _currencySettings.PrimaryStoreCurrencyId)
                ?? currencies.FirstOrDefault();
        }

        public Task SetWorkingCurrencyAsync(Currency currency) => SaveOnCustomerAsync(c => c.CurrencyId = currency?.Id);

        private async Task SaveOnCustomerAsync(Action<Customer> change)
        {
            var customer = await GetCurrentCustomerAsync();
            if (customer == null)
                return;
            change(customer);
            _data.Update(customer);
        }
    }

    /// <summary>The current store is the first store; the admin store scope is 0 unless several stores exist
    /// and the current customer chose one (generic attribute <see cref="StoreScopeAttribute"/>).</summary>
    public class StoreContext : IStoreContext
    {
        public const string StoreScopeAttribute = "AdminAreaStoreScopeConfiguration";

        private readonly StandIn.NopStandInData _data;
        private readonly IServiceProvider _serviceProvider;

        public StoreContext(StandIn.NopStandInData data, IServiceProvider serviceProvider)
        {
            _data = data;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// This stub always returns the first stored store; nopCommerce picks the store whose host
        /// values match the request's host, and only falls back to the first store when none match.
        /// </summary>
        public Task<Store> GetCurrentStoreAsync() => Task.FromResult(_data.Query<Store>().FirstOrDefault());

        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            if (_data.Query<Store>().Count < 2)
                return 0;
            var customer = await _serviceProvider.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();
            var storeId = await _serviceProvider.GetRequiredService<Services.Common.IGenericAttributeService>()
                .GetAttributeAsync<int>(customer, StoreScopeAttribute);
            return _data.GetById<Store>(storeId) != null ? storeId : 0;
        }
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebHelper(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public string GetCurrentRequestProtocol() =>
            _httpContextAccessor.HttpContext?.Request.IsHttps == true ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;

        public string GetCurrentIpAddress() =>
            _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? string.Empty;

        public string GetStoreLocation()
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            // Outside a request, or when the request has no host, this stub returns "/";
            // nopCommerce falls back to the current store's configured URL instead.
            return request == null || !request.Host.HasValue ? "/" : $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }
    }
}

namespace Nop.Core.Http
{
    public static class NopHttpDefaults
    {
        /// <summary>Name of the HTTP client the host registers for outgoing calls.</summary>
        public static string DefaultHttpClient => "default";
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key)
        {
            Key = key;
        }

        public string Key { get; }
        /// <summary>Minutes the value stays cached.</summary>
        public int CacheTime { get; set; } = 60;

        internal string Format(object[] parameters) =>
            parameters == null || parameters.Length == 0 ? Key : string.Format(Key, parameters);
    }

    public interface IStaticCacheManager
    {
        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
        Task SetAsync(CacheKey key, object data);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    /// <summary>Cache that lives for one request (one scope).</summary>
    public interface IShortTermCacheManager
    {
        void Remove(string cacheKey, params object[] cacheKeyParameters);
    }

    public interface ILocker
    {
        /// <summary>Runs the action unless another holder has the resource; false when it was held.</summary>
        Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action);
    }

    public class MemoryCacheManager : IStaticCacheManager, ILocker
    {
        private readonly IMemoryCache _cache;
        private static readonly ConcurrentDictionary<string, DateTime> Locks = new();

        public MemoryCacheManager(IMemoryCache cache)
        {
            _cache = cache;
        }

        public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire)
        {
            if (_cache.TryGetValue(key.Key, out var value) && value is T cached)
                return Task.FromResult(cached);
            var result = acquire();
            if (key.CacheTime > 0 && result != null)
                _cache.Set(key.Key, result, TimeSpan.FromMinutes(key.CacheTime));
            return Task.FromResult(result);
        }

        public Task SetAsync(CacheKey key, object data)
        {
            if (key.CacheTime > 0 && data != null)
                _cache.Set(key.Key, data, TimeSpan.FromMinutes(key.CacheTime));
            return Task.CompletedTask;
        }

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _cache.Remove(cacheKey.Format(cacheKeyParameters));
            return Task.CompletedTask;
        }

        public async Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action)
        {
            var now = DateTime.UtcNow;
            var expires = now + expirationTime;
            var taken = Locks.AddOrUpdate(resource, expires, (_, held) => held > now ? held : expires);
            if (taken != expires)
                return false;
            try
            {
                await action();
                return true;
            }
            finally
            {
                Locks.TryRemove(new KeyValuePair<string, DateTime>(resource, expires));
            }
        }
    }

    public class ShortTermCacheManager : IShortTermCacheManager
    {
        private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);

        internal T Get<T>(Func<T> acquire, CacheKey key, params object[] parameters)
        {
            var name = key.Format(parameters);
            if (_values.TryGetValue(name, out var value) && value is T cached)
                return cached;
            var result = acquire();
            _values[name] = result;
            return result;
        }

        public void Remove(string cacheKey, params object[] cacheKeyParameters) =>
            _values.Remove(new CacheKey(cacheKey).Format(cacheKeyParameters));
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>Gives static code the app's services: those of the current request, else of a scope of the app.</summary>
    public class NopEngine
    {
        private readonly IServiceProvider _root;
        private IServiceScope _scope;

        internal NopEngine(IServiceProvider root)
        {
            _root = root;
        }

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        private object Resolve(Type type)
        {
            var requestServices = _root.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices;
            if (requestServices == null)
            {
                // With no request in progress, this stub creates one scope on first use and keeps
                // it for the engine's life, so scoped services resolved outside requests are
                // shared by every such call; nopCommerce resolves them from the root service
                // provider instead.
                _scope ??= _root.CreateScope();
                requestServices = _scope.ServiceProvider;
            }
            return requestServices.GetService(type);
        }
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; private set; }

        internal static void Initialize(IServiceProvider root)
        {
            if (Current == null || !ReferenceEquals(Root, root))
            {
                Root = root;
                Current = new NopEngine(root);
            }
        }

        private static IServiceProvider Root { get; set; }
    }

    /// <summary>Sets the engine from the app's services when the app starts.</summary>
    internal class EngineStartupFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            EngineContext.Initialize(app.ApplicationServices);
            next(app);
        };
    }

    /// <summary>A start-up class of a plug-in: registers its services.</summary>
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
    }
}
