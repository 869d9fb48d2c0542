namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

/// <summary>
/// Eccezione restituita dalle API NexiXPay (errori HTTP o body di errore).
/// </summary>
public class NexiXPayException : Exception
{
	public NexiXPayException(int status, string? code, string? description, string rawBody)
		: base(BuildMessage(status, code, description))
	{
		Status = status;
		Code = code;
		Description = description;
		RawBody = rawBody;
	}

	public NexiXPayException(string message) : this(message, null)
	{
	}

	public NexiXPayException(string message, Exception inner) : base(message, inner)
	{
		Status = 0;
		Description = message;
	}

	/// <summary>Codice HTTP della risposta (0 quando l'errore non proviene da una risposta HTTP).</summary>
	public int Status { get; }

	/// <summary>Codice errore restituito dalle API.</summary>
	public string? Code { get; }

	/// <summary>Descrizione dell'errore.</summary>
	public string? Description { get; }

	/// <summary>Body grezzo della risposta in caso di errore.</summary>
	public string RawBody { get; }

	/// <summary>True quando la risposta è HTTP 401.</summary>
	public bool IsUnauthorized => Status == 401;

	/// <summary>True quando la risorsa richiesta non esiste (HTTP 404 o codice di risorsa non trovata).</summary>
	public bool IsNotFound => Status == 404
		|| HasCode(NexiXPayErrorCode.OrderNotFound)
		|| HasCode(NexiXPayErrorCode.TransactionNotFound);

	/// <summary>True quando l'orderId è già stato usato per un altro ordine.</summary>
	public bool IsOrderIdAlreadyUsed => HasCode(NexiXPayErrorCode.OrderAlreadyExists);

	/// <summary>True quando la risposta è HTTP 400.</summary>
	public bool IsBadRequest => Status == 400;

	/// <summary>True quando l'operazione richiesta non è prevista o permessa.</summary>
	public bool IsNotAllowed =>
		HasCode(NexiXPayErrorCode.NotAllowedInCurrentState) ||
		HasCode(NexiXPayErrorCode.SameOperationExists) ||
		HasCode(NexiXPayErrorCode.OperationNotAllowed);

	private bool HasCode(string value) =>
		string.Equals(Code ?? string.Empty, value, StringComparison.OrdinalIgnoreCase);

	private static string BuildMessage(int status, string? code, string? description)
	{
		if (string.IsNullOrWhiteSpace(description))
			return string.IsNullOrWhiteSpace(code)
				? $"NexiXPay error (HTTP {status})"
				: $"NexiXPay error {code} (HTTP {status})";

		return string.IsNullOrWhiteSpace(code)
			? description!
			: $"{description} ({code})";
	}
}
