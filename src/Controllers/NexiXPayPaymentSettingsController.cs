/*
 * Serves the admin configuration page for the payment plugin. The GET Configure action loads the
 * settings for the active store scope into a ConfigurationModel. It adds the payment method list
 * fetched through INexiXPayPaymentManager, values read from _testDataPlugin, per-store override
 * flags and warnings, then renders the plugin view. The POST Configure action normalizes the
 * posted values, saves two of them store-independently and the rest per store scope, refreshes the
 * setting caches and the localized redirection tips, and then re-renders through the GET action.
 * The remaining actions clear or download the _zendatraLogger file, or ask _testDataPlugin to
 * renew its trial, and each redirects back to Configure.
 */
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Services;
using MelveVo.Plugin.Payments.NexiXPayPayment.Models;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Caching;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Areas.Admin.Controllers;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using static Nop.Web.Framework.Mvc.Filters.CheckPermissionAttribute;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Controllers;
using static MelveVo.Plugin.Payments.NexiXPayPayment.Models.ConfigurationModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NexiXPayPayment.Infrastructure;
using MelveVo.Plugin.Payments.NexiXPayPayment;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Controllers
{
    /// <summary>
    /// Admin controller for the plugin settings; every public action requires the
    /// MANAGE_PAYMENT_METHODS configuration permission.
    /// </summary>
    public class NexiXPayPaymentSettingsController : BaseAdminController
    {
        #region fields

        private readonly INexiXPayPaymentManager _nexiXPayPaymentManager;
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly ILanguageService _languageService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreService _storeService;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        /// <summary>
        /// Captured once in the constructor from the injected settings, so it reflects the value at
        /// the time this controller instance was built, not any value saved later in the same
        /// request.
        /// </summary>
        private bool _showDebugInfo = false;
        private readonly TestDataPlugin _testDataPlugin;
        private readonly ZENDATRALogger _zendatraLogger;
        #endregion

        #region ctor

        /// <summary>
        /// All dependencies are injected; NexiXPayPaymentSettings is used only to read
        /// showDebugInfo and is not stored.
        /// </summary>
        public NexiXPayPaymentSettingsController(INexiXPayPaymentManager nexiXPayPaymentManager,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            ILanguageService languageService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreService storeService,
            IStoreContext storeContext,
            IWebHelper webHelper,
            ILogger logger,
            NexiXPayPaymentSettings nexiXPayPaymentSettings,
            TestDataPlugin testDataPlugin,
            ZENDATRALogger zendatraLogger)
        {
            _nexiXPayPaymentManager = nexiXPayPaymentManager;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _languageService = languageService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeService = storeService;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _logger = logger;
            _showDebugInfo = nexiXPayPaymentSettings.showDebugInfo;
            _testDataPlugin = testDataPlugin;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region methods

        /// <summary>
        /// Writes to the plugin's own logger only when debug output was enabled at construction;
        /// otherwise the message is dropped silently.
        /// </summary>
        private async Task LogAsync(string message)
        {
            if (_showDebugInfo)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Builds a view path relative to PluginLog.Folder, for example "Configure" becomes
        /// "{Folder}/Configure.cshtml".
        /// </summary>
        private string GetViewPath(string viewName)
        {
            return PluginLog.Folder + "/" +
                viewName + ".cshtml";
        }

        /// <summary>
        /// Shows the message returned by _testDataPlugin as an error notification, only when it is
        /// non-empty.
        /// </summary>
        private async Task WarningIfInactiveAsync()
        {
            var message = await _testDataPlugin.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(message))
                ErrorNotification(message, true);
        }
        
        /// <summary>
        /// The notification wrappers default to persisting the message for the next request, so a
        /// message still shows when the action ends in a redirect.
        /// </summary>
        private void ErrorNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.ErrorNotification(message, persistForTheNextRequest);
        }


        private void WarningNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.WarningNotification(message, persistForTheNextRequest);
        }


        private void SuccessNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.SuccessNotification(message, persistForTheNextRequest);
        }

        /// <summary>
        /// Produces a log-friendly form of the key, so the real key never reaches the debug log.
        /// </summary>
        private static string MaskApiKey(string apiKey)
        {
            if (string.IsNullOrEmpty(apiKey))
                return "(empty)";

            // Keys longer than 9 characters keep their first and last 4 characters around a fixed
            // run of 16 asterisks, so the true length is hidden; a 12-character key "ABCDEFGHIJKL"
            // becomes "ABCD" + 16 '*' + "IJKL". Keys of 1 to 9 characters collapse to "****".
            if (apiKey.Length > 9)
                return apiKey.Substring(0, 4) + new string('*', 16) + apiKey.Substring(apiKey.Length - 4);

            return "****";
        }

        private static bool IsValidNotificationUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return false;

            if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return false;

            // The substring test also rejects any host that merely contains "localhost", such as a
            // subdomain built on it, regardless of case.
            if (uri.IsLoopback || uri.Host.Contains("localhost", StringComparison.OrdinalIgnoreCase) || uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
                return false;

            // An explicit non-default port, such as 8443 on https, fails here even when everything
            // else passes.
            return uri.IsDefaultPort;
        }

        /// <summary>
        /// Loads payment method list into the model
        /// </summary>
        /// <param name="model">ConfigurationModel</param>
        private async Task PrepareMethodListAsync(ConfigurationModel model, NexiXPayPaymentSettings settings)
        {
            // The flag starts false and only becomes true at the end, if at least one method was
            // added; each early return below leaves it false with MethodListError set.
            model.MethodListLoaded = false;

            // Without an API key no remote call is attempted.
            if (string.IsNullOrWhiteSpace(_nexiXPayPaymentManager.GetApiKey(settings)))
            {
                model.MethodListError = await _localizationService.GetResourceAsync("Admin.Plugins.NexiXPayPayment.Methods.NoApiKey");
                return;
            }

            IList<NexiXPayPaymentMethod> methods;
            try
            {
                methods = await _nexiXPayPaymentManager.GetPaymentMethodsAsync(settings);
            }
            catch (Exception ex)
            {
                // A failed fetch is logged with the exception, and its message is formatted into
                // the localized error text, so the page still renders.
                await _logger.ErrorAsync("Nexi XPay Payment - Payment method load error: " + ex.Message, ex);

                model.MethodListError = string.Format(
                    await _localizationService.GetResourceAsync("Admin.Plugins.NexiXPayPayment.Methods.LoadError"),
                    ex.Message);
                return;
            }

            // Entries that are null or have a blank Circuit are skipped; a missing
            // RecurringSupported value is shown as false.
            foreach (var method in methods.Where(m => m != null && !string.IsNullOrWhiteSpace(m.Circuit)))
            {
                model.AvailableMethods.Add(new PaymentMethodListModel
                {
                    Circuit = method.Circuit,
                    MethodType = method.MethodType,
                    ImageUrl = method.ImageLink,
                    RecurringSupported = method.RecurringSupported ?? false
                });
            }


            // If every returned entry was filtered out, or the list was empty, this stays false
            // and the NoFoundMethods message is shown.
            model.MethodListLoaded = model.AvailableMethods.Any();

            if (!model.MethodListLoaded)
            {
                model.MethodListError = await _localizationService.GetResourceAsync("Admin.Plugins.NexiXPayPayment.Methods.NoFoundMethods");
            }
        }

        /// <summary>
        /// The first entry has an empty value and stands for the built-in choice; the codes from
        /// NexiXPayPaymentService.All follow with identical text and value.
        /// </summary>
        private async Task<SelectList> GetPaymentServiceListAsync(string selected)
        {
            var items = new List<SelectListItem>
            {
                new SelectListItem(await _localizationService.GetResourceAsync("Admin.Plugins.NexiXPayPayment.PaymentService.BuiltIn"), "")
            };

            items.AddRange(NexiXPayPaymentService.All.Select(code => new SelectListItem(code, code)));

            // A null selection is mapped to "", so a setting that was never chosen selects the
            // built-in entry.
            return new SelectList(items, "Value", "Text", selected ?? "");
        }
        #endregion

        #region Methods

        /// <summary>
        /// Builds the page from stored settings only; the POST action also calls this to re-render
        /// after saving or after validation fails.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure()
        {
            // Update resources if needed
            await InstallLocaleResources.UpdateAsync();

            //load settings for a chosen store scope
            var activeStoreScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

            // Settings are resolved for the active scope, so a store without its own override sees
            // the store-independent values.
            var nexiXPayPaymentSettings = await _settingService.LoadSettingAsync<NexiXPayPaymentSettings>(activeStoreScope);

            // Enum settings are passed as integer ids for the form, with select lists built from
            // the current enum values; a null PaymentService is shown as "".
            var model = new ConfigurationModel
            {
                PlatformId = (int)nexiXPayPaymentSettings.Platform,
                UseSandbox = nexiXPayPaymentSettings.UseSandbox,
                ApiKey = nexiXPayPaymentSettings.ApiKey,
                NotificationUrl = _nexiXPayPaymentManager.GetNotificationUrl(nexiXPayPaymentSettings),
                CreateOrderModeId = (int)nexiXPayPaymentSettings.CreateOrderMode,
                RefundWhenOrderFails = nexiXPayPaymentSettings.RefundWhenOrderFails,
                TransactModeId = (int)nexiXPayPaymentSettings.TransactMode,
                PaymentService = nexiXPayPaymentSettings.PaymentService ?? "",
                RequestChallenge = nexiXPayPaymentSettings.RequestChallenge,
                SendCustomerInfo = nexiXPayPaymentSettings.SendCustomerInfo,
                SkipPaymentInfo = nexiXPayPaymentSettings.SkipPaymentInfo,
                SupportMultiCurrency = nexiXPayPaymentSettings.SupportMultiCurrency,
                Description = nexiXPayPaymentSettings.Description,
                RedirectionTip = nexiXPayPaymentSettings.RedirectionTip,
                AdditionalFee = nexiXPayPaymentSettings.AdditionalFee,
                AdditionalFeePercentage = nexiXPayPaymentSettings.AdditionalFeePercentage,
                showDebugInfo = nexiXPayPaymentSettings.showDebugInfo,
                SerialNumber = nexiXPayPaymentSettings.SerialNumber,
                PlatformValues = await nexiXPayPaymentSettings.Platform.ToSelectListAsync(),
                CreateOrderModeValues = await nexiXPayPaymentSettings.CreateOrderMode.ToSelectListAsync(),
                TransactModeValues = await nexiXPayPaymentSettings.TransactMode.ToSelectListAsync(),
                PaymentServiceValues = await GetPaymentServiceListAsync(nexiXPayPaymentSettings.PaymentService),
                ActiveStoreScopeConfiguration = activeStoreScope,
            };

            // Fills one RedirectionTip per language from the localized setting values.
            await AddLocalesAsync(_languageService, model.Locales, async (locale, languageId) =>
            {
                locale.RedirectionTip = await _localizationService.GetLocalizedSettingAsync(nexiXPayPaymentSettings, x => x.RedirectionTip, languageId);
            });

            // May call the payment API over the network; any error is turned into MethodListError
            // rather than thrown.
            await PrepareMethodListAsync(model, nexiXPayPaymentSettings);

            // ApiMode is only set when a key is stored. In sandbox mode the localized text is
            // formatted with the host part of the manager's base URL.
            if (!string.IsNullOrWhiteSpace(model.ApiKey))
            {
                model.ApiMode = nexiXPayPaymentSettings.UseSandbox
                    ? string.Format(await _localizationService.GetResourceAsync("Admin.Plugins.NexiXPayPayment.ApiMode.Testing"), new Uri(_nexiXPayPaymentManager.GetBaseUrl(nexiXPayPaymentSettings)).Host)
                    : await _localizationService.GetResourceAsync("Admin.Plugins.NexiXPayPayment.ApiMode.Live");
            }

            // These values come from _testDataPlugin and are shown on the page as they are
            // returned.
            model.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
            model.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();

            model.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd();

            // Override check boxes only matter when a specific store is selected (scope above
            // zero); otherwise they keep their default values.
            if (activeStoreScope > 0)
            {
                model.PlatformId_OverrideForStore = await _settingService.SettingExistsAsync(nexiXPayPaymentSettings, x => x.Platform, activeStoreScope);
                model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(nexiXPayPaymentSettings, x => x.UseSandbox, activeStoreScope);
                model.ApiKey_OverrideForStore = await _settingService.SettingExistsAsync(nexiXPayPaymentSettings, x => x.ApiKey, activeStoreScope);
                model.CreateOrderModeId_OverrideForStore = await _settingService.SettingExistsAsync(nexiXPayPaymentSettings, x => x.CreateOrderMode, activeStoreScope);
                model.RefundWhenOrderFails_OverrideForStore = await _settingService.SettingExistsAsync(nexiXPayPaymentSettings, x => x.RefundWhenOrderFails, activeStoreScope);
                model.TransactModeId_OverrideForStore = await _settingService.SettingExistsAsync(nexiXPayPaymentSettings, x => x.TransactMode, activeStoreScope);
                model.PaymentService_OverrideForStore = await _settingService.SettingExistsAsync(nexiXPayPaymentSettings, x => x.PaymentService, activeStoreScope);
                model.RequestChallenge_OverrideForStore = await _settingService.SettingExistsAsync(nexiXPayPaymentSettings, x => x.RequestChallenge, activeStoreScope);
                model.SendCustomerInfo_OverrideForStore = await _settingService.SettingExistsAsync(nexiXPayPaymentSettings, x => x.SendCustomerInfo, activeStoreScope);
                model.SkipPaymentInfo_OverrideForStore = await _settingService.SettingExistsAsync(nexiXPayPaymentSettings, x => x.SkipPaymentInfo, activeStoreScope);
                model.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(nexiXPayPaymentSettings, x => x.SupportMultiCurrency, activeStoreScope);
                model.Description_OverrideForStore = await _settingService.SettingExistsAsync(nexiXPayPaymentSettings, x => x.Description, activeStoreScope);
                model.RedirectionTip_OverrideForStore = await _settingService.SettingExistsAsync(nexiXPayPaymentSettings, x => x.RedirectionTip, activeStoreScope);
                model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(nexiXPayPaymentSettings, x => x.AdditionalFee, activeStoreScope);
                model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(nexiXPayPaymentSettings, x => x.AdditionalFeePercentage, activeStoreScope);
            }

            // Any errors collected by _testDataPlugin are shown as persisted error notifications,
            // one per error.
            if (_testDataPlugin.HasErrors())
            {
                foreach (var error in _testDataPlugin.GetErrors())
                {
                    ErrorNotification(error, true);
                }
            }

            // Adds a further error notification if _testDataPlugin returns a non-empty message.
            await WarningIfInactiveAsync();
            
            // The URL check is run on the URL the manager derives from the settings, not on a
            // value the admin typed.
            if(!IsValidNotificationUrl(model.NotificationUrl))
            {
                var message = await _localizationService.GetResourceAsync("Admin.Plugins.NexiXPayPayment.Fields.NotificationUrl.InvalidWarning");
                WarningNotification(message);

                // The extra order-mode warning is only raised together with the invalid-URL
                // warning, and only when order creation mode is AfterPayment.
                if(nexiXPayPaymentSettings.CreateOrderMode == CreateOrderMode.AfterPayment)
                {
                    var modeMessage = await _localizationService.GetResourceAsync("Admin.Plugins.NexiXPayPayment.Fields.CreateOrderMode.Warning");
                    WarningNotification(modeMessage);
                }
            }

            return View(GetViewPath("Configure"), model);
        }


        /// <summary>
        /// Runs only when the form was submitted with the button named "save".
        /// </summary>
        [FormValueRequired("save")]
        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            // On validation failure the page is rebuilt from stored settings through the GET
            // action, so the posted values are not shown again.
            if (!ModelState.IsValid)
            {
                return await Configure();
            }
            //load settings for a chosen store scope
            var activeStoreScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

            // Settings are reloaded for the scope, overwritten with the posted values below, and
            // saved property by property.
            var nexiXPayPaymentSettings = await _settingService.LoadSettingAsync<NexiXPayPaymentSettings>(activeStoreScope);

            //save settings
            nexiXPayPaymentSettings.Platform = Enum.IsDefined(typeof(NexiXPayPlatform), model.PlatformId) ? (NexiXPayPlatform)model.PlatformId : NexiXPayPlatform.XPay;
            nexiXPayPaymentSettings.UseSandbox = model.UseSandbox;
            // The key is trimmed and a null key is stored as "", so a blank field clears the key.
            nexiXPayPaymentSettings.ApiKey = (model.ApiKey ?? "").Trim();
            // Ids that are not defined members of their enum fall back to fixed defaults. For
            // example, a PlatformId of 99 saves XPay, an unknown CreateOrderModeId saves
            // AfterResult and an unknown TransactModeId saves Immediate.
            nexiXPayPaymentSettings.CreateOrderMode = Enum.IsDefined(typeof(CreateOrderMode), model.CreateOrderModeId) ? (CreateOrderMode)model.CreateOrderModeId : CreateOrderMode.AfterResult;
            nexiXPayPaymentSettings.RefundWhenOrderFails = model.RefundWhenOrderFails;
            nexiXPayPaymentSettings.TransactMode = Enum.IsDefined(typeof(TransactMode), model.TransactModeId) ? (TransactMode)model.TransactModeId : TransactMode.Immediate;
            // The code is trimmed and upper-cased before the lookup, so " abc " is checked as
            // "ABC".
            var paymentService = (model.PaymentService ?? "").Trim().ToUpperInvariant();
            // A code that is not in NexiXPayPaymentService.All, including an empty one, is stored
            // as "", which the select list shows as the built-in option.
            nexiXPayPaymentSettings.PaymentService = NexiXPayPaymentService.All.Contains(paymentService) ? paymentService : "";
            nexiXPayPaymentSettings.RequestChallenge = model.RequestChallenge;
            nexiXPayPaymentSettings.SendCustomerInfo = model.SendCustomerInfo;
            nexiXPayPaymentSettings.SkipPaymentInfo = model.SkipPaymentInfo;
            nexiXPayPaymentSettings.SupportMultiCurrency = model.SupportMultiCurrency;
            // Angle brackets become spaces before trimming, for example "<b>Pay</b>" becomes "b
            // Pay /b".
            nexiXPayPaymentSettings.Description = (model.Description ?? "").Replace('<', ' ').Replace('>', ' ').Trim();
            // A description left blank after cleaning gets the fixed text "Order payment".
            if (string.IsNullOrWhiteSpace(nexiXPayPaymentSettings.Description))
                nexiXPayPaymentSettings.Description = "Order payment";
            // The description is cut to NexiXPayDefaults.DescriptionMaxLength characters; shorter
            // text is kept whole.
            if (nexiXPayPaymentSettings.Description.Length > NexiXPayDefaults.DescriptionMaxLength)
                nexiXPayPaymentSettings.Description = nexiXPayPaymentSettings.Description.Substring(0, NexiXPayDefaults.DescriptionMaxLength);
            nexiXPayPaymentSettings.RedirectionTip = (model.RedirectionTip ?? "").Trim();
            nexiXPayPaymentSettings.AdditionalFee = model.AdditionalFee;
            nexiXPayPaymentSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            nexiXPayPaymentSettings.showDebugInfo = model.showDebugInfo;
            // A null or empty serial number is stored as ""; anything else is trimmed.
            nexiXPayPaymentSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            // These two settings are saved without a store id, so they are not overridden per
            // store and ignore the override check boxes.
            await _settingService.SaveSettingAsync(nexiXPayPaymentSettings, x => x.showDebugInfo);
            await _settingService.SaveSettingAsync(nexiXPayPaymentSettings, x => x.SerialNumber);
            // Each of these calls saves the value for the current scope when its override box is
            // ticked or the scope is all stores; otherwise it removes the store-specific value, so
            // the store falls back to the shared one.
            await _settingService.SaveSettingOverridablePerStoreAsync(nexiXPayPaymentSettings, x => x.Platform, model.PlatformId_OverrideForStore, activeStoreScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(nexiXPayPaymentSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, activeStoreScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(nexiXPayPaymentSettings, x => x.ApiKey, model.ApiKey_OverrideForStore, activeStoreScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(nexiXPayPaymentSettings, x => x.CreateOrderMode, model.CreateOrderModeId_OverrideForStore, activeStoreScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(nexiXPayPaymentSettings, x => x.RefundWhenOrderFails, model.RefundWhenOrderFails_OverrideForStore, activeStoreScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(nexiXPayPaymentSettings, x => x.TransactMode, model.TransactModeId_OverrideForStore, activeStoreScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(nexiXPayPaymentSettings, x => x.PaymentService, model.PaymentService_OverrideForStore, activeStoreScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(nexiXPayPaymentSettings, x => x.RequestChallenge, model.RequestChallenge_OverrideForStore, activeStoreScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(nexiXPayPaymentSettings, x => x.SendCustomerInfo, model.SendCustomerInfo_OverrideForStore, activeStoreScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(nexiXPayPaymentSettings, x => x.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, activeStoreScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(nexiXPayPaymentSettings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, activeStoreScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(nexiXPayPaymentSettings, x => x.Description, model.Description_OverrideForStore, activeStoreScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(nexiXPayPaymentSettings, x => x.RedirectionTip, model.RedirectionTip_OverrideForStore, activeStoreScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(nexiXPayPaymentSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, activeStoreScope);
            await _settingService.SaveSettingOverridablePerStoreAsync(nexiXPayPaymentSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, activeStoreScope);

            // Clears the setting cache after the batch of saves, so the lookups below read fresh
            // data.
            await _settingService.ClearCacheAsync();

            // Checks for a store-independent RedirectionTip record and writes it for store 0 if it
            // is missing, so a base record exists before the localized values below are saved
            // against it.
            var overrideRedirectionTip = await _settingService.SettingExistsAsync(nexiXPayPaymentSettings, x => x.RedirectionTip);
            if (!overrideRedirectionTip)
                await _settingService.SaveSettingAsync(nexiXPayPaymentSettings, x => x.RedirectionTip, 0, true);

            // Drops the cached dictionary of all settings, so a record created just above is
            // visible to later reads.
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // One localized tip is saved per language in the form; null entries are stored as "".
            foreach (var localized in model.Locales)
            {
                await _localizationService.SaveLocalizedSettingAsync(nexiXPayPaymentSettings, x => x.RedirectionTip, localized.LanguageId, (localized.RedirectionTip ?? "").Trim());
            }

            // Called after every successful save, before the notifications are built.
            await _testDataPlugin.RefreshRegisterAsync();
            
            // Choosing Authorize as the transaction mode always adds a warning notification.
            if (nexiXPayPaymentSettings.TransactMode == TransactMode.Authorize)
            {
                var message = await _localizationService.GetResourceAsync("Admin.Plugins.NexiXPayPayment.Fields.TransactMode.Warning");
                WarningNotification(message);
            }

            // Uses the debug flag captured before the save or the newly posted one. Switching
            // debug off therefore still logs this save once, and switching it on logs it at once.
            if(_showDebugInfo || model.showDebugInfo)
            {
                // The API key passes through MaskApiKey. The "verify order" label reports
                // RefundWhenOrderFails.
                var send = $"store scope - {activeStoreScope}; platform - {nexiXPayPaymentSettings.Platform}; use Sandbox - {nexiXPayPaymentSettings.UseSandbox}; api key - {MaskApiKey(nexiXPayPaymentSettings.ApiKey)}; order mode - {nexiXPayPaymentSettings.CreateOrderMode}; verify order - {nexiXPayPaymentSettings.RefundWhenOrderFails}; transact mode - {nexiXPayPaymentSettings.TransactMode}; payment service - {nexiXPayPaymentSettings.PaymentService}; challenge - {nexiXPayPaymentSettings.RequestChallenge}; send customer info - {nexiXPayPaymentSettings.SendCustomerInfo}";
            
                await _zendatraLogger.LogMessageAsync(send);
            }
            
            // The success message is queued before the page is rebuilt.
            var warningSaved = await _localizationService.GetResourceAsync("Admin.Plugins.NexiXPayPayment.Fields.Saved");
            SuccessNotification(warningSaved);
            // Renders through the GET action instead of redirecting, so the page shows the values
            // just saved, as read back from storage.
            return await Configure();
        }

        /// <summary>
        /// Empties the log file kept by _zendatraLogger and returns to the configuration page.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public IActionResult ClearLogFile()
        {
            _zendatraLogger.ClearLogFile();

            return RedirectToAction("Configure");
        }

        /// <summary>
        /// Sends the log file as a plain-text download named after the log file path.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> GetLogFile()
        {
            var fileData = await _zendatraLogger.ReadAllBytesAsync();
            // A null result from the logger means there is nothing to send, so the admin is
            // redirected to the configuration page instead.
            if (fileData is null)
                return RedirectToAction("Configure");

            var fullName = Path.GetFileName(_zendatraLogger.GetLogFilePath());
            return File(fileData, "text/plain", fullName);
        }


        /// <summary>
        /// Asks _testDataPlugin to renew the trial and reports the outcome as notifications before
        /// redirecting to Configure.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> ExtendTrial()
        {
            // A false result is treated as failure. The error notifications are persisted, so they
            // survive the redirect.
            var rep = await _testDataPlugin.RenewTrialPeriodAsync();

            if (!rep)
            {
                // The debug text from _testDataPlugin is only written when debug output was
                // enabled when this controller was built.
                await LogAsync(_testDataPlugin.GetDebug());

                if (_testDataPlugin.HasErrors())
                {
                    foreach (var error in _testDataPlugin.GetErrors())
                    {
                        ErrorNotification(error, true);
                    }
                }
            }
            else
            {
                // The success text is a fixed English string and is not looked up in the
                // localization resources.
                SuccessNotification("License updated successfully", true);
            }

            return RedirectToAction("Configure");

        }
        #endregion
    }
}
