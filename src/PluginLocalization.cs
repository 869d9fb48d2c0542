namespace MelveVo.Plugin.Payments.NexiXPayPayment;

/// <summary>
/// Locale resource keys of the messages the payment manager shows to the customer.
/// </summary>
public static class PluginLocalization
{
    public const string CartEmpty = "MelveVo.NexiXPayPayment.Error.CartEmpty";
    public const string CartChanged = "MelveVo.NexiXPayPayment.Error.CartChanged";
    public const string RefreshAndRetry = "MelveVo.NexiXPayPayment.Error.RefreshAndRetry";

    /// <summary>Text takes {0}: the reason the order could not be placed.</summary>
    public const string ExceptionPlacement = "MelveVo.NexiXPayPayment.Error.ExceptionPlacement";

    public const string CreateOrderFailed = "MelveVo.NexiXPayPayment.Error.CreateOrderFailed";
    public const string CreateOrderNotSettled = "MelveVo.NexiXPayPayment.Error.CreateOrderNotSettled";
    public const string StoreMismatch = "MelveVo.NexiXPayPayment.Error.StoreMismatch";
    public const string AttemptExpired = "MelveVo.NexiXPayPayment.Error.AttemptExpired";

    /// <summary>Text takes {0}: the reason the confirmation failed.</summary>
    public const string AttemptConfirmationFailed = "MelveVo.NexiXPayPayment.Error.AttemptConfirmationFailed";

    public const string ErrorOrderTotalZero = "MelveVo.NexiXPayPayment.Error.OrderTotalZero";

    /// <summary>Text takes {0}: the formatted minimum subtotal.</summary>
    public const string ErrorMinSubtotal = "MelveVo.NexiXPayPayment.Error.MinOrderSubtotal";

    /// <summary>Text takes {0}: the formatted minimum total.</summary>
    public const string ErrorMinTotal = "MelveVo.NexiXPayPayment.Error.MinOrderTotal";

    public const string ErrorBillingEmailRequired = "MelveVo.NexiXPayPayment.Error.BillingEmailRequired";
    public const string ErrorShippingMethodRequired = "MelveVo.NexiXPayPayment.Error.ShippingMethodRequired";
    public const string ErrorUnableToCalculateTotal = "MelveVo.NexiXPayPayment.Error.UnableToCalculateTotal";
}
