namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

/// <summary>
/// Risultati canonici NexiXPay per le operazioni di pagamento (autorizzazione,
/// cattura, void) e per la lettura delle transazioni.
/// </summary>
public static class NexiXPayOperationResult
{
	public const string Authorized = "AUTHORIZED";
	public const string Executed = "EXECUTED";
	public const string Declined = "DECLINED";
	public const string DeniedByRisk = "DENIED_BY_RISK";
	public const string ThreeDsValidated = "THREEDS_VALIDATED";
	public const string ThreeDsFailed = "THREEDS_FAILED";
	public const string Pending = "PENDING";
	public const string Canceled = "CANCELED";
	public const string Voided = "VOIDED";
	public const string Refunded = "REFUNDED";
	public const string Failed = "FAILED";

	/// <summary>Esito di insuccesso definitivo.</summary>
	public static bool IsFinalFailure(string result) =>
		Is(result, DeniedByRisk) || Is(result, Declined) || Is(result, ThreeDsFailed) || Is(result, Failed);

	/// <summary>Esito ancora non definitivo (attesa 3DS, autenticazione in corso).</summary>
	public static bool IsPending(string result) =>
		Is(result, Pending) || Is(result, ThreeDsValidated);

	/// <summary>Esito di successo.</summary>
	public static bool IsSuccess(string result) =>
		Is(result, Authorized) || Is(result, Executed);

	public static bool Is(string? value, string expected) =>
		string.Equals(value ?? string.Empty, expected, StringComparison.OrdinalIgnoreCase);
}
