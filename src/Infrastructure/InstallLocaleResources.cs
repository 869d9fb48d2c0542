/*
 * Supplies the English text for every locale resource key the plugin reads and keeps the store's
 * resource tables in step with it. Keys come partly from literals and partly from constants in
 * NexiXPayOutcomeMessages, PluginLocalization and NexiXPayDefaults, so renaming a constant changes
 * the installed key. UpdateAsync only fills gaps, language by language, and never overwrites a
 * text that is already present. DeleteAsync removes every key in the same map. Both resolve their
 * services through EngineContext because the class is static and has no constructor to inject
 * them.
 */
using MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Infrastructure;

/// <summary>
/// The plugin's locale resources (English)
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// Every resource key the plugin reads, with its English text
    /// </summary>
    public static IDictionary<string, string> Resources => new Dictionary<string, string>
    {
        //admin: field labels
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.Platform"] = "Platform",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.UseSandbox"] = "Use sandbox",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.ApiKey"] = "API key",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.NotificationUrl"] = "Notification URL",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.CreateOrderMode"] = "Create order",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.RefundWhenOrderFails"] = "Refund when the order cannot be placed",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.TransactMode"] = "Transaction mode",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.PaymentService"] = "Payment service",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.RequestChallenge"] = "Request 3-D Secure challenge",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.SendCustomerInfo"] = "Send customer info",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.SkipPaymentInfo"] = "Skip payment info",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.SupportMultiCurrency"] = "Multi-currency account",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.Description"] = "Payment description",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.RedirectionTip"] = "Redirection tip",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.AdditionalFee"] = "Additional fee",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.AdditionalFeePercentage"] = "Additional fee. Use percentage",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.showDebugInfo"] = "Write debug log",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.StoreUrl"] = "Store URL",
        ["Admin.MelveVo.Plugin.Payments.NexiXPayPayment.SerialNumber"] = "Serial number",

        //admin: configuration page
        ["Admin.Plugins.NexiXPayPayment.Methods.NoApiKey"] = "Enter the API key to load the payment methods.",
        ["Admin.Plugins.NexiXPayPayment.Methods.LoadError"] = "The payment methods could not be loaded: {0}",
        ["Admin.Plugins.NexiXPayPayment.Methods.NoFoundMethods"] = "No payment methods are enabled for this terminal.",
        ["Admin.Plugins.NexiXPayPayment.PaymentService.BuiltIn"] = "All methods (hosted page choice)",
        ["Admin.Plugins.NexiXPayPayment.ApiMode.Testing"] = "Test mode ({0})",
        ["Admin.Plugins.NexiXPayPayment.ApiMode.Live"] = "Live mode",
        ["Admin.Plugins.NexiXPayPayment.Fields.NotificationUrl.InvalidWarning"] = "The notification URL must be a public HTTPS address on the default port; the gateway cannot notify this store.",
        ["Admin.Plugins.NexiXPayPayment.Fields.CreateOrderMode.Warning"] = "Orders are created after payment: without notifications an order is placed only when the customer returns to the store.",
        ["Admin.Plugins.NexiXPayPayment.Fields.TransactMode.Warning"] = "Deferred mode: payments are only authorized and must be captured from the order page.",
        ["Admin.Plugins.NexiXPayPayment.Fields.Saved"] = "The settings have been saved.",

        //public: hosted payment
        ["MelveVo.Plugin.Payments.NexiXPayPayment.HostedPayment.ErrorTitle"] = "Payment not available",
        ["MelveVo.Plugin.Payments.NexiXPayPayment.HostedPayment.StatusWarning"] = "Order {0} cannot be paid, its payment status is {1}.",
        ["MelveVo.Plugin.Payments.NexiXPayPayment.HostedPayment.WarningForm"] = "The payment page could not be opened: {0}",
        ["MelveVo.Plugin.Payments.NexiXPayPayment.HostedPayment.Exception"] = "An error occurred while opening the payment page: {0}",
        ["MelveVo.Plugin.Payments.NexiXPayPayment.HostedPayment.GatewayError"] = "The payment was not completed by the gateway.",
        [NexiXPayOutcomeMessages.NotAuthenticatedOrExpired] = "The payment was not authenticated or the payment session expired.",
        [NexiXPayOutcomeMessages.FailedCardAuthorization] = "The card authorization failed ({0}).",
        [NexiXPayOutcomeMessages.OperationCanceledForUnknownReason] = "The payment was cancelled.",
        [NexiXPayOutcomeMessages.InvalidCardAuthorization] = "The payment was not authorized.",

        //public: start payment and return
        ["MelveVo.NexiXPayPayment.Error.InitiationFailed"] = "The payment could not be started: {0}",
        ["MelveVo.NexiXPayPayment.Error.Unexpected"] = "An unexpected error occurred: {0}",
        ["MelveVo.NexiXPayPayment.Error.CustomerNotFound"] = "Customer {0} was not found.",
        ["MelveVo.NexiXPayPayment.Error.OrderDeleted"] = "Order {0} has been deleted.",
        ["MelveVo.NexiXPayPayment.Error.OrderMismatch"] = "No payment was found for this order.",
        ["MelveVo.NexiXPayPayment.Error.StatusCheckFailed"] = "The payment status could not be checked: {0}",
        ["MelveVo.NexiXPayPayment.Error.CheckOrderFailed"] = "The order could not be updated from the payment: {0}",
        ["MelveVo.NexiXPayPayment.OutcomeMessage.Pending"] = "The payment is being processed.",
        ["MelveVo.NexiXPayPayment.OutcomeMessage.Confirmed"] = "The payment of order {0} is confirmed.",
        ["MelveVo.NexiXPayPayment.BackHome"] = "Back to home page",
        ["MelveVo.NexiXPayPayment.BackToCart"] = "Back to cart",
        ["MelveVo.NexiXPayPayment.BackToOrder"] = "Back to order",
        ["Melvevo.Plugin.Payments.NexiXPay.Return.DifferentCustomer"] = "The payment was not found for your session.",
        ["Melvevo.Plugin.Payments.NexiXPay.PlaceOrder.DifferentCustomer"] = "No payment was found for order {0}.",
        ["Melvevo.Plugin.Payments.NexiXPay.Return.StatusError"] = "The payment status could not be checked: {0}",
        ["Melvevo.Plugin.Payments.NexiXPay.Return.Pending"] = "The payment is being processed; the order is placed as soon as it is confirmed.",
        ["Melvevo.Plugin.Payments.NexiXPay.Order.Return.MessagePaid"] = "The payment is confirmed and order {0} has been placed.",

        //public: cancel
        ["Plugins.MelveVo.NexiXPay.Checkout.OrderNotFoundForCancel"] = "Order {0} was not found.",
        ["Plugins.MelveVo.NexiXPay.Checkout.ContinueShopping"] = "Continue shopping",
        ["Plugins.MelveVo.NexiXPay.Checkout.CancelMessage"] = "The payment was cancelled.",
        ["Plugins.MelveVo.NexiXPay.Checkout.Cancelled"] = "The payment was cancelled.",

        //public: checkout payment info
        ["Plugins.MelveVo.NexiXPay.PaymentMethodDescription"] = "You will be redirected to the Nexi XPay payment page to complete the payment.",
        ["Plugins.MelveVo.NexiXPayPayment.APIKeyMissing"] = "The payment method is not configured.",
        ["Plugins.MelveVo.NexiXPayPayment.NoBillingAddress"] = "Enter a billing address before paying.",
        ["Plugins.MelveVo.NexiXPayPayment.ErrorWarningPattern"] = "An error occurred: {0}",
        ["Plugins.MelveVo.NexiXPayPayment.ConfirmRedirect.DiagnosticCorrelation.NonEuro.Header"] = "Diagnostic correlation of the authorized amount and the order amount",

        //public: order placement from a payment
        ["Plugins.Payments.NexiXPay.OrderFailed.Refunded"] = "The order could not be placed; the payment has been refunded.",
        ["Plugins.Payments.NexiXPay.OrderFailed.ContactStore"] = "The order could not be placed after the payment; please contact the store.",
        [PluginLocalization.CreateOrderFailed] = "The order could not be created.",
        [PluginLocalization.CreateOrderNotSettled] = "The payment is not settled yet; the order could not be created.",
        [PluginLocalization.CartEmpty] = "Your shopping cart is empty.",
        [PluginLocalization.RefreshAndRetry] = "The order total could not be calculated; refresh the page and try again.",
        [PluginLocalization.ExceptionPlacement] = "The order could not be placed: {0}",
        [PluginLocalization.CartChanged] = "Your shopping cart changed during the payment.",
        [PluginLocalization.StoreMismatch] = "The payment was made in another store.",
        [PluginLocalization.AttemptExpired] = "The payment session has expired.",
        [PluginLocalization.AttemptConfirmationFailed] = "The payment could not be confirmed: {0}",
        [PluginLocalization.ErrorUnableToCalculateTotal] = "The order total could not be calculated.",
        [PluginLocalization.ErrorShippingMethodRequired] = "Select a shipping method.",
        [PluginLocalization.ErrorOrderTotalZero] = "The order total is zero.",
        [PluginLocalization.ErrorMinTotal] = "The minimum order total is {0}.",
        [PluginLocalization.ErrorMinSubtotal] = "The minimum order subtotal is {0}.",
        [PluginLocalization.ErrorBillingEmailRequired] = "A billing email is required.",
        [NexiXPayDefaults.PaymentDetailsCustomResource] = "Nexi XPay payment"
    };

    /// <summary>
    /// Adds the resources that are missing in any language
    /// </summary>
    public static async Task UpdateAsync()
    {
        // Services are resolved at call time from the running engine, so this method can only be
        // called once the nopCommerce service provider is built.
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        var languageService = EngineContext.Current.Resolve<ILanguageService>();

        // The true argument includes unpublished languages, so hidden languages are filled as
        // well. Every language receives the English values, not a translation.
        foreach (var language in await languageService.GetAllLanguagesAsync(true))
        {
            // Rebuilt for each language so that one language's gaps are never written into another
            // language.
            var missing = new Dictionary<string, string>();
            // Resources is an expression-bodied property, so each access here builds a fresh
            // dictionary with the same entries. Because the map uses indexer initializers, a key
            // listed twice keeps its last text instead of throwing.
            foreach (var resource in Resources)
            {
                // Passing logIfNotFound false and returnEmptyIfNotFound true makes an absent key
                // come back as an empty string, not logged and not echoed as the key, which is
                // what the empty test relies on. A key stored with empty text also counts as
                // missing and is refilled. For example, if a language already has every key except
                // CartChanged, only that one entry goes into the batch.
                if (string.IsNullOrEmpty(await localizationService.GetResourceAsync(resource.Key, language.Id, false, "", true)))
                    missing[resource.Key] = resource.Value;
            }

            // Skips the write when the language already has every key, so repeated runs on an
            // up-to-date install store nothing.
            if (missing.Any())
                await localizationService.AddOrUpdateLocaleResourceAsync(missing, language.Id);
        }
    }

    /// <summary>
    /// Deletes the plugin's resources
    /// </summary>
    public static async Task DeleteAsync()
    {
        // Resolved the same way as in UpdateAsync, so it also needs the engine to be running.
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        // Deletes by the keys of the same Resources map, so every key UpdateAsync can add is
        // covered. Texts stored under keys outside the map are left alone. ToList gives the list
        // type the call expects.
        await localizationService.DeleteLocaleResourcesAsync(Resources.Keys.ToList());
    }
}
