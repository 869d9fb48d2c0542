using System.Globalization;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;

/// <summary>
/// Builds and parses gateway <c>orderId</c> values.
///
/// Normal format: {<c>NopOrder.Id</c>}-{uniqueSuffix}.
/// Post-payment format: {<c>A</c>}-{<c>Customer.Id</c>}-{uniqueSuffix}.
///
/// The length is limited by the gateway.
/// </summary>
public static class NexiXPayOrderIdHelper
{
    public const string AfterPaymentPrefix = "A";

    public static string NewSuffix()
        => Guid.NewGuid().ToString(a.bkj("", 61800)).ToUpperInvariant()[..NexiXPayDefaults.OrderIdSuffixLength];

    public static string BuildBeforePayment(int orderId)
        => Validate($"{orderId.ToString(CultureInfo.InvariantCulture)}{NexiXPayDefaults.OrderIdSeparator}{NewSuffix()}");

    /// <summary>
    /// Post-payment gateway order id built from the customer id.
    /// </summary>
    public static string BuildAfterPayment(int customerId)
        => Validate($"{AfterPaymentPrefix}{NexiXPayDefaults.OrderIdSeparator}{customerId.ToString(CultureInfo.InvariantCulture)}{NexiXPayDefaults.OrderIdSeparator}{NewSuffix()}");

    public static bool IsAfterPayment(string xpayOrderId)
        => !string.IsNullOrWhiteSpace(xpayOrderId)
            && xpayOrderId.TrimStart().StartsWith($"{AfterPaymentPrefix}-", StringComparison.Ordinal);

    /// <summary>
    /// Try to extract the NopOrder.Id from an XPay orderId. Returns false when
    /// the value is empty or the first token is not a plain positive integer.
    /// </summary>
    public static bool TryGetNopOrderId(string xpayOrderId, out int orderId)
    {
        orderId = 0;
        if (string.IsNullOrWhiteSpace(xpayOrderId))
            return false;

        var idx = xpayOrderId.IndexOf('-');
        var token = idx > 0 ? xpayOrderId[..idx] : xpayOrderId;

        return int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out orderId) && orderId > 0;
    }

    /// <summary>
    /// Extract the Customer.Id from an after-payment XPay orderId.
    /// </summary>
    public static bool TryGetCustomerId(string xpayOrderId, out int customerId)
    {
        customerId = 0;
        if (string.IsNullOrWhiteSpace(xpayOrderId))
            return false;

        var value = xpayOrderId.Trim();
        if (!value.StartsWith($"{AfterPaymentPrefix}-", StringComparison.Ordinal))
            return false;

        var customerStart = AfterPaymentPrefix.Length + 1;
        var customerEnd = value.IndexOf('-', customerStart);
        if (customerEnd <= customerStart || customerEnd == value.Length - 1)
            return false;

        return int.TryParse(value[customerStart..customerEnd], NumberStyles.None, CultureInfo.InvariantCulture, out customerId)
            && customerId > 0;
    }

    private static string Validate(string value)
    {
        if (value.Length > NexiXPayDefaults.OrderIdMaxLength)
            throw new InvalidOperationException($"The generated XPay orderId '{value}' is longer than {NexiXPayDefaults.OrderIdMaxLength} characters.");

        return value;
    }
}
