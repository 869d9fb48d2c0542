/*
 * Gathers ten NexiXPay payment service identifiers from NexiXPayDefaults.Services into one shared
 * static array.
 */
namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

/// <summary>
/// Elenco dei servizi di pagamento NexiXPay.
/// </summary>
public static class NexiXPayPaymentService
{
	/// <summary>
	/// Filled once when the type initializes, so every reader sees the same array, in the order
	/// listed below.
	/// </summary>
	public static readonly string[] All =
	[
		NexiXPayDefaults.Services.CreditCard,
		NexiXPayDefaults.Services.CreditSepa,
		NexiXPayDefaults.Services.Paypal,
		NexiXPayDefaults.Services.Scalapay,
		NexiXPayDefaults.Services.Satispay,
		NexiXPayDefaults.Services.GooglePay,
		NexiXPayDefaults.Services.ApplePay,
		NexiXPayDefaults.Services.Kenta,
		NexiXPayDefaults.Services.Yandex,
		NexiXPayDefaults.Services.BancaSellaPosteItaliane
	];
}
