/*
 * Holds the fixed string values exchanged with the Xpay API: operation types, gateway error codes,
 * capture modes, action types and 3-D Secure exemption preferences. The manager compares these
 * values with status responses and error replies.
 */
namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

/// <summary>
/// Constants of the NexiXPay H2H XML API.
/// </summary>
public static class NexiXPayOperationType
{
  /// <summary>
  /// Either this value or CARD_VERIFICATION marks the operation that carries the reservation, and
  /// ResolveState returns whichever one is found.
  /// </summary>
  public const string Authorization = "AUTHORIZATION";
  public const string Capture = "CAPTURE";
  public const string Void = "VOID";
  public const string Refund = "REFUND";
  public const string Cancel = "CANCEL";
  public const string CardVerification = "CARD_VERIFICATION";
}

/// <summary>
/// The manager matches these codes against error replies. GW0009, for example, is what Xpay returns
/// when a verify is repeated, which is why nop-level warnings are not sent back to it.
/// </summary>
public static class NexiXPayErrorCode
{
  /// <summary>Order not found.</summary>
  public const string OrderNotFound = "GW0007";

  /// <summary>Operation not allowed (logically-deleted order).</summary>
  public const string OperationNotAllowed = "GW0008";

  /// <summary>Operation not allowed in the current order state.</summary>
  public const string NotAllowedInCurrentState = "GW0009";

  /// <summary>An identical (same operationType) operation already exists.</summary>
  public const string SameOperationExists = "GW0017";

  /// <summary>Order with this orderId already exists.</summary>
  public const string OrderAlreadyExists = "GW0024";

  /// <summary>Operation not allowed on a transaction that does not exist.</summary>
  public const string TransactionNotFound = "GW0042";
}

public static class NexiXPayCaptureType
{
  public const string Implicit = "IMPLICIT";
  public const string Explicit = "EXPLICIT";
}

public static class NexiXPayActionType
{
  /// <summary>PreAuth for hosted/iframe, Auth for direct.</summary>
  public const string Pay = "PAY";

  public const string Verify = "VERIFY";
  /// <summary>
  /// Both hosted payment creators start a PREAUTH, which reserves the amount. A capture is then
  /// needed later to take the funds.
  /// </summary>
  public const string PreAuth = "PREAUTH";
}

public static class NexiXPayExemptions
{
  /// <summary>
  /// The two exemption preferences offered in a request: leave the choice to the issuer, or
  /// explicitly request a challenge.
  /// </summary>
  public const string NoPreference = "NO_PREFERENCE";
  public const string ChallengeRequested = "CHALLENGE_REQUESTED";
}
