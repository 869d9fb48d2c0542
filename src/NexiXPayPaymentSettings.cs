using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.NexiXPayPayment;

/// <summary>
/// Represents NexiXPay settings
/// </summary>
public class NexiXPayPaymentSettings : ISettings
{
    /// <summary>
    /// Gets or sets a platform
    /// </summary>
    public NexiXPayPlatform Platform { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to use Sandbox environment
    /// </summary>
    public bool UseSandbox { get; set; }

    /// <summary>
    /// Gets or sets the Api Key value
    /// </summary>
    public string ApiKey { get; set; }

    /// <summary>
    /// Gets or sets the transact mode value
    /// </summary>
    public TransactMode TransactMode { get; set; }

    /// <summary>
    /// Gets or sets a value indicating when the order is created
    /// </summary>
    public CreateOrderMode CreateOrderMode { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to activate a refund when creation of order fails
    /// </summary>
    public bool RefundWhenOrderFails { get; set; }

    /// <summary>
    /// Gets or sets the payment service value
    /// </summary>
    public string PaymentService { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to require a challenge
    /// </summary>
    public bool RequestChallenge { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to send customer info
    /// </summary>
    public bool SendCustomerInfo { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to skip payment info
    /// </summary>
    public bool SkipPaymentInfo { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the NexiXPay account is multi-currency
    /// </summary>
    public bool SupportMultiCurrency { get; set; }

    /// <summary>
    /// Gets or sets a description
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Gets or sets a redirection tip
    /// </summary>
    public string RedirectionTip { get; set; }

    /// <summary>
    /// Gets or sets the additional fee
    /// </summary>
    public decimal AdditionalFee { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the additional fee is a "percentage" or fixed value
    /// </summary>
    public bool AdditionalFeePercentage { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to show debug informations
    /// </summary>
    public bool showDebugInfo { get; set; }

    /// <summary>
    /// Gets or sets the serial number
    /// </summary>
    public string SerialNumber { get; set; }
}
