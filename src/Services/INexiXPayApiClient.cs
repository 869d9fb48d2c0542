using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

/// <summary>
/// Calls of the XPay REST API.
/// </summary>
public interface INexiXPayApiClient
{
    /// <summary>Creates the order and its hosted payment page (POST /orders/hpp).</summary>
    Task<NexiXPayHppResponse> CreateHostedPaymentAsync(NexiXPayCreateHppRequest request, string apiKey, string baseUrl);

    /// <summary>Gets the order status with its operations (GET /orders/{orderId}).</summary>
    Task<NexiXPayOrderStatusResponse> GetOrderAsync(string xpayOrderId, string apiKey, string baseUrl);

    /// <summary>Captures an authorized operation.</summary>
    Task<NexiXPayPostOperationResponse> CaptureAsync(string operationId, string amountMinor, string currency,
        string description, string apiKey, string baseUrl);

    /// <summary>Refunds a captured operation.</summary>
    Task<NexiXPayPostOperationResponse> RefundAsync(string operationId, string amountMinor, string currency,
        string description, string apiKey, string baseUrl);

    /// <summary>Gets the payment methods enabled for the API key.</summary>
    Task<IList<NexiXPayPaymentMethod>> GetPaymentMethodsAsync(string apiKey, string baseUrl);
}
