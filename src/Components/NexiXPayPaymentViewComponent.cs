/*
 * Renders the NexiXPay payment-info view component at checkout. It builds a PaymentInfoModel from
 * store settings, licence status, API key presence, the billing address and, in AfterPayment mode,
 * cart warnings. InvokeAsync runs these checks in order. An expired licence or an empty API key
 * returns the view at once with a single warning. Only in AfterPayment mode, and only when the
 * warnings list is still empty, does the model get the start-payment URL and terms-of-service
 * data. Debug messages go to ZENDATRALogger only when the plugin's showDebugInfo setting is on.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;
using MelveVo.Plugin.Payments.NexiXPayPayment.Models;
using MelveVo.Plugin.Payments.NexiXPayPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Components;

[ViewComponent(Name = "NexiXPayPayment")]
public class NexiXPayPaymentViewComponent : NopViewComponent
{
    private readonly INexiXPayPaymentManager _paymentManager;
    private readonly ICustomerService _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly INopUrlHelper _nopUrlHelper;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly CommonSettings _commonSettings;
    private readonly OrderSettings _orderSettings;
    private readonly TestDataPlugin _licenseService;
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    public NexiXPayPaymentViewComponent(
        INexiXPayPaymentManager nexiXPayPaymentManager,
        ICustomerService customerService,
        ILocalizationService localizationService,
        IWorkContext workContext,
        IStoreContext storeContext,
        IShoppingCartService shoppingCartService,
        INopUrlHelper nopUrlHelper,
        IWebHelper webHelper,
        ILogger logger,
        CommonSettings commonSettings,
        OrderSettings orderSettings,
        NexiXPayPaymentSettings nexiXPayPaymentSettings,
        TestDataPlugin vsn,
        ZENDATRALogger zendatraLogger)
    {
        _paymentManager = nexiXPayPaymentManager;
        _customerService = customerService;
        _localizationService = localizationService;
        _workContext = workContext;
        _storeContext = storeContext;
        _shoppingCartService = shoppingCartService;
        _nopUrlHelper = nopUrlHelper;
        _webHelper = webHelper;
        _logger = logger;
        _commonSettings = commonSettings;
        _orderSettings = orderSettings;
        _licenseService = vsn;
        // The debug flag is read once, when the component is constructed, not on each invocation.
        _showDebugInfo = nexiXPayPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    private async Task LogDebugAsync(string message)
    {
        // Logging is skipped when debug output is off or no ZENDATRALogger was injected.
        if (!_showDebugInfo || _zendatraLogger == null) return;
        await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>Text presmerovani (z nastaveni nebo vychozi).</summary>
    private async Task<string> GetRedirectionTipPartAsync(NexiXPayPaymentSettings settings, int storeId)
    {
        var language = await _workContext.GetWorkingLanguageAsync();
        // A non-blank localized setting for the working language and store is returned unchanged,
        // so any HTML it holds reaches the view as written.
        var tip = await _localizationService.GetLocalizedSettingAsync(settings, x => x.RedirectionTip, language.Id, storeId);
        if (!string.IsNullOrWhiteSpace(tip))
            return tip;
        var defaultTip = await _localizationService.GetResourceAsync("Plugins.MelveVo.NexiXPay.PaymentMethodDescription");
        // The fallback resource text is HTML-encoded and wrapped in a paragraph. A blank resource
        // yields an empty string, so no empty paragraph is rendered.
        return string.IsNullOrWhiteSpace(defaultTip) ? "" : string.Concat("<p>", WebUtility.HtmlEncode(defaultTip), "</p>");
    }

    /// <summary>Vrati ViewComponent s modelem (StartPaymentUrl, RedirectionTip, chybove hlasky).</summary>
    public async Task<IViewComponentResult> InvokeAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _paymentManager.LoadSettingsAsync(store.Id);
        var model = new PaymentInfoModel
        {
            CreateOrderMode = settings.CreateOrderMode,
            RedirectionTip = await GetRedirectionTipPartAsync(settings, store.Id)
        };

        // This one view path serves every return from this method, so early exits still render the
        // same view with their warnings.
        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("CheckoutPaymentInfo");

        LicenseStatus licenseStatus;
        try
        {
            licenseStatus = await _licenseService.GetLicenseStatusAsync();
        }
        catch (Exception ex)
        {
            // A failure while logging is swallowed so that the fallback below still runs. If the
            // status lookup throws, the status counts as Registered and checkout goes on.
            try { await _logger.ErrorAsync(ex.Message, ex); } catch { }
            licenseStatus = LicenseStatus.Registered;
        }

        // Expired and trial-expired statuses return here with only the licence message, so the API
        // key, address and cart checks are skipped.
        if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
        {
            model.Warnings.Add(await _licenseService.GetMessageAboutLicenceAsync());
            return await base.ViewAsync(viewPath, model);
        }

        if (string.IsNullOrWhiteSpace(_paymentManager.GetApiKey(settings)))
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.NexiXPayPayment.APIKeyMissing"));
            return await base.ViewAsync(viewPath, model);
        }

        var customer = await _workContext.GetCurrentCustomerAsync();
        // A missing billing address only adds a warning and execution continues. In AfterPayment
        // mode that warning still keeps the start URL from being set.
        if (await _customerService.GetCustomerBillingAddressAsync(customer) == null)
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.NexiXPayPayment.NoBillingAddress"));

        var controller = "";
        // In any other mode the model keeps no start URL and no terms-of-service data from this
        // method.
        if (settings.CreateOrderMode == CreateOrderMode.AfterPayment)
        {
            try
            {
                var shoppingCart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
                var cartWarnings = await _paymentManager.GetCartWarningsAsync(shoppingCart, customer, store);
                foreach (var warning in cartWarnings)
                {
                    var encoded = WebUtility.HtmlEncode(warning);
                    // A warning is skipped if the list already holds either its raw or its encoded
                    // text. For example, "A & B" is checked both as itself and as "A &amp; B", and
                    // only the encoded form is added.
                    if (!model.Warnings.Contains(warning) && !model.Warnings.Contains(encoded))
                        model.Warnings.Add(encoded);
                }
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"Error in NexiXPayPayment ViewComponent, Customer Id: {customer?.Id}, Error: {ex.Message}", ex);
                // An exception from the cart check becomes a visible warning with the encoded
                // message, which also blocks the start URL below.
                model.Warnings.Add(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.NexiXPayPayment.ErrorWarningPattern"), WebUtility.HtmlEncode(ex.Message)));
            }

            // Any warning at all, the billing address one included, leaves StartPaymentUrl null.
            if (!model.Warnings.Any())
            {
                // The route URL is made absolute by passing the current request's protocol.
                model.StartPaymentUrl = Url.RouteUrl(NexiXPayDefaults.StartPaymentRoute, null, _webHelper.GetCurrentRequestProtocol());
                model.TermsOfServiceRequired = _orderSettings.TermsOfServiceOnOrderConfirmPage;
                if (model.TermsOfServiceRequired)
                {
                    model.TermsOfServicePopup = _commonSettings.PopupForTermsOfServiceLinks;
                    model.TermsOfServiceUrl = await _nopUrlHelper.RouteTopicUrlAsync("terms");
                    // Both the page URL and the popup URL are set, and TermsOfServicePopup tells
                    // the view which one to use.
                    model.TermsOfServicePopupUrl = Url.RouteUrl("TopicPopup", new { SystemName = "terms" });
                }

                try
                {
                    // A missing controller route value becomes an empty string, and so does any
                    // exception while reading it.
                    controller = (string)(ViewContext.RouteData.Values["controller"] ?? "");
                }
                catch { controller = ""; }
                // The comparison ignores case. Any other controller, including the empty string
                // from a failed lookup, marks the model as ExternalCheckoutPlugin.
                if (!controller.Equals("Checkout", StringComparison.InvariantCultureIgnoreCase))
                    model.ExternalCheckoutPlugin = true;
            }
        }

        // Checking the flag here avoids building the interpolated message when debug output is
        // off, even though LogDebugAsync checks it again.
        if (_showDebugInfo)
            await LogDebugAsync($"NexiXPayPayment: ViewComponent InvokeAsync, customerId={customer?.Id}, mode={settings.CreateOrderMode}, controller={controller}, StartPaymentUrl={model.StartPaymentUrl}, TOS={model.TermsOfServiceRequired}, warnings={model.Warnings.Count}");

        return await base.ViewAsync(viewPath, model);
    }
}
