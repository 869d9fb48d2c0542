// Stands in for nopCommerce (the host): generic attributes, addresses, customers, stores, countries,
// currencies, products, prices, the log and the page notifications, all over the in-memory data.
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.StandIn;

namespace Nop.Services.Common
{
    public static class NopCommonDefaults
    {
        /// <summary>Short-term cache of an entity's attributes; {0}: entity id, {1}: key group.</summary>
        public static CacheKey GenericAttributeCacheKey => new("Nop.genericattribute.{0}-{1}");
    }

    public interface IGenericAttributeService
    {
        Task<IList<GenericAttribute>> GetAttributesForEntityAsync(int entityId, string keyGroup);
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        /// <summary>Saves the value; a null or blank value deletes the attribute.</summary>
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly NopStandInData _data;
        private readonly ShortTermCacheManager _shortTermCache;

        public GenericAttributeService(NopStandInData data, IShortTermCacheManager shortTermCache)
        {
            _data = data;
            _shortTermCache = (ShortTermCacheManager)shortTermCache;
        }

        public Task<IList<GenericAttribute>> GetAttributesForEntityAsync(int entityId, string keyGroup) =>
            Task.FromResult(_shortTermCache.Get(() => _data.Query<GenericAttribute>(a => a.EntityId == entityId && a.KeyGroup == keyGroup),
                NopCommonDefaults.GenericAttributeCacheKey, entityId, keyGroup));

        public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var attribute = (await GetAttributesForEntityAsync(entity.Id, entity.GetType().Name))
                .FirstOrDefault(a => a.StoreId == storeId && string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(attribute?.Value))
                return defaultValue;

            var converter = TypeDescriptor.GetConverter(typeof(TPropType));
            return converter.CanConvertFrom(typeof(string))
                ? (TPropType)converter.ConvertFromInvariantString(attribute.Value)
                : JsonSerializer.Deserialize<TPropType>(attribute.Value);
        }

        public Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            var keyGroup = entity.GetType().Name;
            var converter = TypeDescriptor.GetConverter(typeof(TPropType));
            var text = value == null ? null
                : converter.CanConvertTo(typeof(string)) && converter.CanConvertFrom(typeof(string)) ? converter.ConvertToInvariantString(value)
                : JsonSerializer.Serialize(value);

            var attribute = _data.Query<GenericAttribute>(a => a.EntityId == entity.Id && a.KeyGroup == keyGroup && a.StoreId == storeId
                && string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(text))
            {
                if (attribute != null)
                    _data.Delete(attribute);
            }
            else if (attribute == null)
                _data.Insert(new GenericAttribute { EntityId = entity.Id, KeyGroup = keyGroup, Key = key, Value = text, StoreId = storeId });
            else
            {
                attribute.Value = text;
                _data.Update(attribute);
            }

            _shortTermCache.Remove(NopCommonDefaults.GenericAttributeCacheKey.Key, entity.Id, keyGroup);
            return Task.CompletedTask;
        }
    }

    public class AddressService : IAddressService
    {
        private readonly NopStandInData _data;

        public AddressService(NopStandInData data)
        {
            _data = data;
        }

        public Task<Address> GetAddressByIdAsync(int addressId) => Task.FromResult(_data.GetById<Address>(addressId));
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Customer> GetCustomerByGuidAsync(Guid customerGuid);
        /// <summary>A guest is a customer who has not registered, so has no e-mail.</summary>
        Task<bool> IsGuestAsync(Customer customer);
        Task<Address> GetCustomerBillingAddressAsync(Customer customer);
        Task<Address> GetCustomerShippingAddressAsync(Customer customer);
    }

    public class CustomerService : ICustomerService
    {
        private readonly NopStandInData _data;

        public CustomerService(NopStandInData data)
        {
            _data = data;
        }

        public Task<Customer> GetCustomerByIdAsync(int customerId) => Task.FromResult(_data.GetById<Customer>(customerId));

        public Task<Customer> GetCustomerByGuidAsync(Guid customerGuid) =>
            Task.FromResult(_data.Query<Customer>(c => c.CustomerGuid == customerGuid).FirstOrDefault());

        /// <summary>
        /// In this stub a customer is a guest when the e-mail is blank, and a null customer counts
        /// as a guest. nopCommerce decides by membership in the Guests customer role instead.
        /// </summary>
        public Task<bool> IsGuestAsync(Customer customer) => Task.FromResult(string.IsNullOrWhiteSpace(customer?.Email));

        public Task<Address> GetCustomerBillingAddressAsync(Customer customer) =>
            Task.FromResult(customer?.BillingAddressId is int id ? _data.GetById<Address>(id) : null);

        public Task<Address> GetCustomerShippingAddressAsync(Customer customer) =>
            Task.FromResult(customer?.ShippingAddressId is int id ? _data.GetById<Address>(id) : null);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService : IStoreService
    {
        private readonly NopStandInData _data;

        public StoreService(NopStandInData data)
        {
            _data = data;
        }

        public Task<Store> GetStoreByIdAsync(int storeId) => Task.FromResult(_data.GetById<Store>(storeId));
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
    }

    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    }

    public class DirectoryService : ICountryService, IStateProvinceService, ICurrencyService
    {
        private readonly NopStandInData _data;
        private readonly CurrencySettings _currencySettings;

        public DirectoryService(NopStandInData data, CurrencySettings currencySettings)
        {
            _data = data;
            _currencySettings = currencySettings;
        }

        public Task<Country> GetCountryByIdAsync(int countryId) => Task.FromResult(_data.GetById<Country>(countryId));

        public Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId) => Task.FromResult(_data.GetById<StateProvince>(stateProvinceId));

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => Task.FromResult(_data.GetById<Currency>(currencyId));

        public Task<Currency> GetCurrencyByCodeAsync(string currencyCode) =>
            Task.FromResult(_data.Query<Currency>(c => string.Equals(c.CurrencyCode, currencyCode?.Trim(), StringComparison.OrdinalIgnoreCase)).FirstOrDefault());

        /// <summary>Rates are against one common base, so the amount goes through the primary currency's rate.</summary>
        public Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
        {
            var primary = _data.GetById<Currency>(_currencySettings.PrimaryStoreCurrencyId);
            if (primary == null || targetCurrency == null || primary.Id == targetCurrency.Id || primary.Rate == decimal.Zero)
                return Task.FromResult(amount);
            return Task.FromResult(amount / primary.Rate * targetCurrency.Rate);
        }
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
    }

    public interface IPriceFormatter
    {
        /// <summary>Formats the price (already in the working currency); the stand-in's prices carry no tax.</summary>
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax);
    }

    public interface IPriceCalculationService
    {
        Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
    }

    public class CatalogService : IProductService, IPriceFormatter, IPriceCalculationService
    {
        private readonly NopStandInData _data;
        private readonly IWorkContext _workContext;

        public CatalogService(NopStandInData data, IWorkContext workContext)
        {
            _data = data;
            _workContext = workContext;
        }

        public Task<Product> GetProductByIdAsync(int productId) => Task.FromResult(_data.GetById<Product>(productId));

        public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax)
        {
            // showTax is ignored, and the text is always the invariant "N2" form followed by the
            // working currency's code: 1234.5 gives "1,234.50 USD". nopCommerce formats the price
            // by the currency's display locale or custom format.
            var text = price.ToString("N2", CultureInfo.InvariantCulture);
            return showCurrency ? $"{text} {(await _workContext.GetWorkingCurrencyAsync())?.CurrencyCode}".Trim() : text;
        }

        /// <summary>
        /// The currency argument is ignored, and the value is always rounded to two places with
        /// midpoints away from zero: 2.345 gives 2.35. nopCommerce rounds by the currency's
        /// rounding type.
        /// </summary>
        public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null) =>
            Task.FromResult(Math.Round(value, 2, MidpointRounding.AwayFromZero));
    }
}

namespace Nop.Services.Logging
{
    internal enum LogLevel
    {
        Warning,
        Error
    }

    internal class Log : BaseEntity
    {
        public LogLevel LogLevel { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public int? CustomerId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public interface ILogger
    {
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    /// <summary>Keeps the log entries as <see cref="Log"/> records.</summary>
    public class DefaultLogger : ILogger
    {
        private readonly NopStandInData _data;

        public DefaultLogger(NopStandInData data)
        {
            _data = data;
        }

        private Task InsertLogAsync(LogLevel level, string message, Exception exception, Customer customer)
        {
            _data.Insert(new Log
            {
                LogLevel = level,
                ShortMessage = message,
                FullMessage = exception?.ToString() ?? string.Empty,
                CustomerId = customer?.Id,
                CreatedOnUtc = DateTime.UtcNow
            });
            return Task.CompletedTask;
        }

        public Task WarningAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Warning, message, exception, customer);

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) =>
            InsertLogAsync(LogLevel.Error, message, exception, customer);
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Warning,
        Error
    }

    public class NotifyData
    {
        public NotifyType Type { get; set; }
        public string Message { get; set; }
        public bool Encode { get; set; }
    }

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true, int timeout = 0);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>Keeps the messages in TempData (key <see cref="NotificationListKey"/>, a JSON list of
    /// <see cref="NotifyData"/>) for the page that shows them, in this request or after a redirect.</summary>
    public class NotificationService : INotificationService
    {
        public const string NotificationListKey = "NopNotifications";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        private void PrepareTempData(NotifyType type, string message, bool encode)
        {
            var context = _httpContextAccessor.HttpContext;
            if (context == null)
                return;

            var tempData = _tempDataDictionaryFactory.GetTempData(context);
            var messages = tempData.Peek(NotificationListKey) is string json
                ? JsonSerializer.Deserialize<List<NotifyData>>(json)
                : new List<NotifyData>();
            messages.Add(new NotifyData { Type = type, Message = message, Encode = encode });
            tempData[NotificationListKey] = JsonSerializer.Serialize(messages);
        }

        public void SuccessNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Success, message, encode);

        public void WarningNotification(string message, bool encode = true, int timeout = 0) =>
            PrepareTempData(NotifyType.Warning, message, encode);

        public void ErrorNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Error, message, encode);
    }
}
