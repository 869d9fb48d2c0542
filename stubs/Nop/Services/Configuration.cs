// Stands in for nopCommerce (the host): settings stored property by property, per store, with fallback
// to store 0 (all stores), kept in memory and cached as a whole until the cache is cleared.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.StandIn;

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task ClearCacheAsync();
    }

    internal class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }

    public class SettingService : ISettingService
    {
        private readonly NopStandInData _data;
        private readonly IStaticCacheManager _cache;

        public SettingService(NopStandInData data, IStaticCacheManager cache)
        {
            _data = data;
            _cache = cache;
        }

        internal static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            GetKey(typeof(T), GetProperty(keySelector));

        internal static string GetKey(Type type, PropertyInfo property) => (type.Name + "." + property.Name).ToLowerInvariant();

        internal static PropertyInfo GetProperty<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
        {
            var body = keySelector.Body is UnaryExpression unary ? unary.Operand : keySelector.Body;
            return (body as MemberExpression)?.Member as PropertyInfo
                ?? throw new ArgumentException($"Expression '{keySelector}' does not refer to a property.");
        }

        private static IEnumerable<PropertyInfo> StoredProperties(Type type) =>
            type.GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);

        private async Task<Dictionary<string, List<Setting>>> GetAllAsync() =>
            await _cache.GetAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey, () => _data.Query<Setting>()
                .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase));

        /// <summary>The setting of the store, else (when asked) the one shared by all stores.</summary>
        internal async Task<Setting> GetSettingAsync(string key, int storeId, bool loadSharedValueIfNotFound)
        {
            var all = await GetAllAsync();
            if (!all.TryGetValue(key, out var settings))
                return null;
            return settings.FirstOrDefault(s => s.StoreId == storeId)
                ?? (loadSharedValueIfNotFound && storeId > 0 ? settings.FirstOrDefault(s => s.StoreId == 0) : null);
        }

        private async Task SetSettingAsync(string key, object value, Type type, int storeId, bool clearCache)
        {
            var text = value == null ? string.Empty : TypeDescriptor.GetConverter(type).ConvertToInvariantString(value) ?? string.Empty;
            var setting = _data.Query<Setting>(s => s.StoreId == storeId && string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (setting == null)
                _data.Insert(new Setting { Name = key, Value = text, StoreId = storeId });
            else
            {
                setting.Value = text;
                _data.Update(setting);
            }

            if (clearCache)
                await ClearCacheAsync();
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var settings = new T();
            foreach (var property in StoredProperties(typeof(T)))
            {
                var setting = await GetSettingAsync(GetKey(typeof(T), property), storeId, true);
                var converter = TypeDescriptor.GetConverter(property.PropertyType);
                if (setting == null || !converter.CanConvertFrom(typeof(string)) || !converter.IsValid(setting.Value))
                    continue;
                property.SetValue(settings, converter.ConvertFromInvariantString(setting.Value));
            }

            return settings;
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in StoredProperties(typeof(T)))
                await SetSettingAsync(GetKey(typeof(T), property), property.GetValue(settings), property.PropertyType, storeId, false);
            await ClearCacheAsync();
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
            where T : ISettings, new()
        {
            var property = GetProperty(keySelector);
            return SetSettingAsync(GetKey(typeof(T), property), property.GetValue(settings), property.PropertyType, storeId, clearCache);
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
            {
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
                return;
            }

            var key = GetKey(keySelector);
            foreach (var setting in _data.Query<Setting>(s => s.StoreId == storeId && string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase)))
                _data.Delete(setting);
            if (clearCache)
                await ClearCacheAsync();
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
            where T : ISettings, new() =>
            await GetSettingAsync(GetKey(keySelector), storeId, false) != null;

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var keys = StoredProperties(typeof(T)).Select(p => GetKey(typeof(T), p)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var setting in _data.Query<Setting>(s => keys.Contains(s.Name)))
                _data.Delete(setting);
            await ClearCacheAsync();
        }

        public Task ClearCacheAsync() => _cache.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
    }
}
