// Stands in for nopCommerce (the host): languages, locale resources per language (a missing resource
// reads as its key), localized settings, and the enum select lists the admin pages use.
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Localization;
using Nop.StandIn;

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<Language> GetLanguageByIdAsync(int languageId);
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false);
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        /// <summary>The resource in the language; when there is none, empty if asked, else the default value, else the key.</summary>
        Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
        Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, int storeId = 0, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new();
        Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, string value) where TSettings : ISettings, new();
    }

    internal class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }

    internal class LocalizedSettingValue : BaseEntity
    {
        public int SettingId { get; set; }
        public int LanguageId { get; set; }
        public string Value { get; set; }
    }

    public class LanguageService : ILanguageService
    {
        private readonly NopStandInData _data;

        public LanguageService(NopStandInData data)
        {
            _data = data;
        }

        public Task<Language> GetLanguageByIdAsync(int languageId) => Task.FromResult(_data.GetById<Language>(languageId));

        public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false) =>
            Task.FromResult(_data.Query<Language>(l => showHidden || l.Published));
    }

    public class LocalizationService : ILocalizationService
    {
        private readonly NopStandInData _data;
        private readonly IWorkContext _workContext;
        private readonly SettingService _settingService;
        private readonly ILogger _logger;

        public LocalizationService(NopStandInData data, IWorkContext workContext, ISettingService settingService, ILogger logger)
        {
            _data = data;
            _workContext = workContext;
            _settingService = (SettingService)settingService;
            _logger = logger;
        }

        private string FindResource(string resourceKey, int languageId) =>
            _data.Query<LocaleStringResource>(r => r.LanguageId == languageId
                && string.Equals(r.ResourceName, resourceKey?.Trim(), StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.ResourceValue;

        /// <summary>The resource in the working language, or null when there is none.</summary>
        internal async Task<string> FindResourceAsync(string resourceKey) =>
            FindResource(resourceKey, (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0);

        public async Task<string> GetResourceAsync(string resourceKey) =>
            await GetResourceAsync(resourceKey, (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0);

        public async Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "",
            bool returnEmptyIfNotFound = false)
        {
            var value = FindResource(resourceKey, languageId);
            if (value != null)
                return value;
            if (logIfNotFound)
                await _logger.WarningAsync($"Resource string ({resourceKey}) is not found. Language ID = {languageId}");
            // In this stub, returnEmptyIfNotFound wins over a non-empty defaultValue. nopCommerce
            // checks the default value first, so the same call there returns the default value
            // rather than an empty string.
            return returnEmptyIfNotFound ? string.Empty : !string.IsNullOrEmpty(defaultValue) ? defaultValue : resourceKey;
        }

        public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            foreach (var language in _data.Query<Language>(l => languageId == null || l.Id == languageId))
            {
                foreach (var (name, value) in resources)
                {
                    var resource = _data.Query<LocaleStringResource>(r => r.LanguageId == language.Id
                        && string.Equals(r.ResourceName, name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (resource == null)
                        _data.Insert(new LocaleStringResource { LanguageId = language.Id, ResourceName = name, ResourceValue = value });
                    else
                    {
                        resource.ResourceValue = value;
                        _data.Update(resource);
                    }
                }
            }

            return Task.CompletedTask;
        }

        public Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
        {
            var names = resourceNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var resource in _data.Query<LocaleStringResource>(r => (languageId == null || r.LanguageId == languageId)
                && names.Contains(r.ResourceName)))
                _data.Delete(resource);
            return Task.CompletedTask;
        }

        public async Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, int storeId = 0, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new()
        {
            var setting = await _settingService.GetSettingAsync(SettingService.GetKey(keySelector), storeId, true);
            if (setting == null)
                return null;

            var localize = !ensureTwoPublishedLanguages || _data.Query<Language>(l => l.Published).Count > 1;
            var localized = localize
                ? _data.Query<LocalizedSettingValue>(v => v.SettingId == setting.Id && v.LanguageId == languageId).FirstOrDefault()?.Value
                : null;
            return !string.IsNullOrEmpty(localized) ? localized : returnDefaultValue ? setting.Value : localized;
        }

        public async Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, string value) where TSettings : ISettings, new()
        {
            // localized values belong to the setting shared by all stores
            var setting = await _settingService.GetSettingAsync(SettingService.GetKey(keySelector), 0, false);
            if (setting == null)
                return;

            var stored = _data.Query<LocalizedSettingValue>(v => v.SettingId == setting.Id && v.LanguageId == languageId).FirstOrDefault();
            if (string.IsNullOrEmpty(value))
            {
                if (stored != null)
                    _data.Delete(stored);
            }
            else if (stored == null)
                _data.Insert(new LocalizedSettingValue { SettingId = setting.Id, LanguageId = languageId, Value = value });
            else
            {
                stored.Value = value;
                _data.Update(stored);
            }
        }
    }
}

namespace Nop.Services
{
    public static class EnumExtensions
    {
        /// <summary>A select list of the enum's values (as numbers); each text is the resource
        /// "Enums.{type}.{value}", else the value's name with spaces between its words.</summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
            int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
        {
            var localizationService = useLocalization ? EngineContext.Current?.Resolve<ILocalizationService>() as LocalizationService : null;
            var items = new List<SelectListItem>();
            foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
            {
                var number = Convert.ToInt32(value);
                if (valuesToExclude?.Contains(number) == true)
                    continue;
                var text = localizationService == null ? null
                    : await localizationService.FindResourceAsync($"Enums.{typeof(TEnum).FullName}.{value}");
                // Only a lower-case letter followed by a capital gets a space here, so "USDRate"
                // stays one word. nopCommerce's enum spacing puts a space before every capital.
                items.Add(new SelectListItem(text ?? Regex.Replace(value.ToString()!, "(?<=[a-z])(?=[A-Z])", " "), number.ToString()));
            }

            return new SelectList(items, "Value", "Text", markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
        }
    }
}
