using System;

namespace MelveVo.Plugin.Payments.NexiXPayPayment;

/// <summary>
/// Default values for NexiXPay (NexiPay CheckOut) plugin
/// </summary>
public static class NexiXPayDefaults
{
    /// <summary>
    /// Default NexiXPay API base URL (test/sandbox environment)
    /// NexiXPay Test endpoint is https://int-ecommerce.nexi.it/
    /// </summary>
    public static string SandboxApiBaseUrl => "https://int-ecommerce.nexi.it/";

    /// <summary>
    /// Default NexiXPay API base URL (globally test/sandbox environment)
    /// NexiXPay Test endpoint is https://xpaysandbox.nexigroup.com/
    /// </summary>
    public static string GlobalSandboxApiBaseUrl => "https://xpaysandbox.nexigroup.com/";

    /// <summary>
    /// Default NexiXPay API base URL (live/production environment)
    /// NexiXPay Live endpoint is https://xpaygw.nexi.it/
    /// </summary>
    public static string ProductionApiBaseUrl => "https://xpaygw.nexi.it/";

    /// <summary>
    /// User agent for API requests
    /// </summary>
    public static string UserAgent => $"nopCommerce-NexiXPayPayment/{PluginLog.ReleaseVersion} (https://www.melvevo.com)";

    /// <summary>
    /// API request timeout in seconds
    /// </summary>
    public static int RequestTimeoutSeconds => 30;

    /// <summary>
    /// Redirect handler route name
    /// </summary>
    public static string RedirectHandlerRoute => $"Plugin.MelveVo.Payments.NexiXPayPayment.RedirectHandler";

    /// <summary>
    /// Redirect handler URL path
    /// </summary>
    public static string RedirectHandlerUrl => $"processredirectnexixpay";

    /// <summary>
    /// Return handler route name
    /// </summary>
    public static string ReturnHandlerRoute => $"Plugin.MelveVo.Payments.NexiXPayPayment.ReturnHandler";

    /// <summary>
    /// Return handler URL path
    /// </summary>
    public static string ReturnHandlerUrl => $"processreturnnexixpay";

    /// <summary>
    /// Cancel handler route name (plugin-owned redirect URLCANCEL target)
    /// </summary>
    public static string CancelHandlerRoute => $"Plugin.MelveVo.Payments.NexiXPayPayment.CancelHandler";

    /// <summary>
    /// Cancel handler URL path
    /// </summary>
    public static string CancelHandlerUrl => $"processcancelnexixpay";

    /// <summary>
    /// Notification route name
    /// </summary>
    public static string NotificationRoute => $"Plugin.MelveVo.Payments.NexiXPayPayment.Notification";

    /// <summary>
    /// Notification URL path
    /// </summary>
    public static string NotificationUrl => $"notifynexixpay";

    /// <summary>
    /// Start-payment route name (plugin-owned entry point)
    /// </summary>
    public static string StartPaymentRoute => $"Plugin.MelveVo.Payments.NexiXPayPayment.StartPayment";

    /// <summary>
    /// Start-payment URL path (POST /startnexixpay)
    /// </summary>
    public static string StartPaymentUrl => $"startnexixpay";

    /// <summary>
    /// Generic Attribute key storing the NexiXPay attempt object (JSON).
    /// </summary>
    public static string PendingPaymentAttribute => $"Plugin.MelveVo.Payments.NexiXPayPayment.AttemptJson";

    /// <summary>
    /// Maximum number of payment-link attempts per order.
    /// </summary>
    public static int PendingAttemptsMax => 10;

    /// <summary>
    /// Time window (minutes) during which a saved attempt may be reused
    /// instead of building a brand new attempt.
    /// </summary>
    public static int PendingAttemptReuseMinutes => 120;

    /// <summary>
    /// How long (days) to keep stale attempt data around before it is pruned.
    /// </summary>
    public static int PendingAttemptRetentionDays => 7;

    /// <summary>
    /// Maximum lifetime (seconds) of an order ticket recorded against a gateway
    /// callback (the ticket is the orderIdXPay value sent to NexiXPay).
    /// </summary>
    public static int OrderTicketLifetimeSeconds => 120;

    /// <summary>
    /// Cache key for the brief lock that serialises order creation.
    /// </summary>
    public static string CreateOrderLockKey => $"Plugin.MelveVo.Payments.NexiXPayPayment.CreateOrderLock";

    /// <summary>
    /// How long (seconds) the order-creation lock may be held.
    /// </summary>
    public static int CreateOrderLockSeconds => 60;

    /// <summary>
    /// How many times a late callback may retry the lookup for the order
    /// assigned to its ticket before giving up.
    /// </summary>
    public static int CreateOrderWaitRetries => 20;

    /// <summary>
    /// Delay between CreateOrderWaitRetries probes (ms).
    /// </summary>
    public static int CreateOrderWaitDelayMs => 500;

    /// <summary>
    /// Generic Attribute key storing the NexiXPay order id (ticket) recorded on the order.
    /// </summary>
    public static string XPayOrderIdAttribute => $"Plugin.MelveVo.Payments.NexiXPayPayment.XPayOrderId";

    /// <summary>
    /// Generic Attribute key storing the access-control token appended to
    /// redirect/notification/cancel URLs for this plugin.
    /// </summary>
    public static string SecurityTokenAttribute => $"Plugin.MelveVo.Payments.NexiXPayPayment.SecurityToken";

    /// <summary>
    /// Generic Attribute key storing previous payment attempts.
    /// </summary>
    public static string PreviousAttemptsAttribute => $"Plugin.MelveVo.Payments.NexiXPayPayment.PreviousAttempts";

    /// <summary>
    /// Maximum number of previous attempts kept.
    /// </summary>
    public static int PreviousAttemptsMax => 10;

    /// <summary>
    /// Generic-Attribute keys used for the long-tail refund case (refund
    /// initiated well after the original callback).
    /// </summary>
    public static string CreatedAfterPaymentAttribute => $"Plugin.MelveVo.Payments.NexiXPayPayment.CreatedAfterPayment";

    /// <summary>
    /// Cache key for a transient flag protecting a refund call in progress.
    /// </summary>
    public static string RefundInProgressCacheKey => $"Plugin.MelveVo.Payments.NexiXPayPayment.RefundInProgress";

    /// <summary>
    /// How many times to retry the late-IPN fallback order lookup.
    /// </summary>
    public static int OrderLookupRetries => 6;

    /// <summary>
    /// Delay between order-lookup retries (ms).
    /// </summary>
    public static int OrderLookupDelayMs => 500;

    /// <summary>
    /// How many times the browser return action re-queries NexiXPay for the
    /// final payment outcome when the result is missing or non-definitive.
    /// </summary>
    public static int ReturnStatusRetries => 3;

    /// <summary>
    /// Delay between return-handler status retries (ms). Raise for slow banks,
    /// lower if your deployment shows user complaints about return-page latency.
    /// </summary>
    public static int ReturnStatusDelayMs => 1500;

    /// <summary>
    /// Time (minutes) after which a pending payment is considered timed out.
    /// </summary>
    public static int PendingPaymentTimeoutMinutes => 60;

    /// <summary>
    /// Maximum length NexiXPay enforces for the orderId.
    /// </summary>
    public static int OrderIdMaxLength => 18;

    /// <summary>
    /// Maximum length NexiXPay enforces for the customerId field.
    /// </summary>
    public static int CustomerIdMaxLength => 27;

    /// <summary>
    /// Maximum length NexiXPay enforces for the description field.
    /// </summary>
    public static int DescriptionMaxLength => 255;

    /// <summary>
    /// Length of the per-attempt suffix appended to the orderId.
    /// </summary>
    public static int OrderIdSuffixLength => 6;

    /// <summary>
    /// Default language code for NexiXPay checkout.
    /// </summary>
    public static string DefaultLanguage => "ITA"; //https://developer.nexi.it/en/api/xpay-hosted

    /// <summary>
    /// Path of the XPay REST API under the base URL
    /// </summary>
    public static string ApiPrefix => "/api/phoenix-0.0/psp/api/v1";

    /// <summary>
    /// Creates an order for the hosted payment page (POST)
    /// </summary>
    public static string OrderHppPath => "/orders/hpp";

    /// <summary>
    /// Order status (GET, followed by /{orderId})
    /// </summary>
    public static string OrderStatusPath => "/orders";

    /// <summary>
    /// Operation details (GET, followed by /{operationId})
    /// </summary>
    public static string OperationInfoPath => "/operations";

    /// <summary>
    /// Operations on which captures, refunds and cancels are posted (followed by /{operationId})
    /// </summary>
    public static string OperationPath => "/operations";

    /// <summary>
    /// Capture of an operation
    /// </summary>
    public static string CapturePath => "/captures";

    /// <summary>
    /// Refund of an operation
    /// </summary>
    public static string RefundPath => "/refunds";

    /// <summary>
    /// Cancel of an operation
    /// </summary>
    public static string CancelPath => "/cancels";

    /// <summary>
    /// Payment methods enabled for the API key (GET)
    /// </summary>
    public static string PaymentMethodsPath => "/payment_methods";

    /// <summary>
    /// Header carrying the API key
    /// </summary>
    public static string ApiKeyHeader => "X-Api-Key";

    /// <summary>
    /// Header carrying the request id (a new UUID per request)
    /// </summary>
    public static string RequestIdHeader => "Correlation-Id";

    /// <summary>
    /// Header carrying the idempotency key of captures, refunds and cancels
    /// </summary>
    public static string IdempotencyKeyHeader => "Idempotency-Key";

    /// <summary>
    /// Header carrying the plugin name and version (<see cref="UserAgent"/>)
    /// </summary>
    public static string UserAgentHeader => "User-Agent";

    /// <summary>
    /// Checkout payment method page route name
    /// </summary>
    public static string CheckoutPaymentMethodRoute => "CheckoutPaymentMethod";

    /// <summary>
    /// One page checkout route name
    /// </summary>
    public static string OnePageCheckoutRoute => "CheckoutOnePage";

    /// <summary>
    /// Checkout completed route name
    /// </summary>
    public static string CheckoutCompletedRoute => "CheckoutCompleted";

    /// <summary>
    /// Re-order route name (takes orderId)
    /// </summary>
    public static string RepeatOrderRoute => "ReOrder";

    /// <summary>
    /// Separator between the parts of the XPay orderId
    /// </summary>
    public static string OrderIdSeparator => "-";

    /// <summary>
    /// Separator between the stored payment attempts
    /// </summary>
    public static string PaymentAttemptsSeparator => ";";

    /// <summary>
    /// Separator between the XPay orderId and the security token of a stored payment attempt
    /// </summary>
    public static string PaymentAttemptsItemSeparator => "|";

    /// <summary>
    /// Separator between the payment circuit and the instrument in the order payment details
    /// </summary>
    public static string PaymentDetailFieldSeparator => " ";

    /// <summary>
    /// Resource key of the name of the order custom value holding the payment details
    /// </summary>
    public static string PaymentDetailsCustomResource => "MelveVo.NexiXPayPayment.PaymentDetails";

    /// <summary>
    /// Name of the order custom value holding the payment details, when the resource is missing
    /// </summary>
    public static string PaymentDetailFieldName => "Payment details";

    /// <summary>
    /// States (and notes) of a pending payment attempt
    /// </summary>
    public static class AttemptStates
    {
        public const string Pending = "Pending";
        public const string Failed = "Failed";
        public const string Completed = "Completed";
        public const string NoAction = "NoAction";

        /// <summary>Note of an attempt whose payment is authorized</summary>
        public const string AuthorizedNote = "Authorized";

        /// <summary>Start of the note of an attempt made in another store</summary>
        public const string StoreMismatchMarker = "StoreMismatch";
    }

    /// <summary>
    /// XPay payment service codes (paymentService)
    /// </summary>
    public static class Services
    {
        public const string CreditCard = "CARDS";
        public const string CreditSepa = "CREDITSEPA";
        public const string Paypal = "PAYPAL";
        public const string Scalapay = "SCALAPAY";
        public const string Satispay = "SATISPAY";
        public const string GooglePay = "GOOGLEPAY";
        public const string ApplePay = "APPLEPAY";
        public const string Kenta = "KENTA";
        public const string Yandex = "YANDEX";
        public const string BancaSellaPosteItaliane = "BANCASELLAPOSTEITALIANE";
    }
}
