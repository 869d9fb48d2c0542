/*
 * Holds the locale resource keys of the customer-facing payment outcome messages.
 * InstallLocaleResources maps each constant to its English text, so renaming a value here changes
 * the key that gets installed.
 */
namespace MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;

/// <summary>
/// Resource keys of the customer-facing payment outcome messages
/// </summary>
public static class NexiXPayOutcomeMessages
{
    public const string NotAuthenticatedOrExpired = "MelveVo.Plugin.Payments.NexiXPayPayment.Outcome.NotAuthenticatedOrExpired";

    /// <summary>{0} = operation result</summary>
    public const string FailedCardAuthorization = "MelveVo.Plugin.Payments.NexiXPayPayment.Outcome.FailedCardAuthorization";

    /// <summary>
    /// Its English text takes no placeholder, unlike FailedCardAuthorization.
    /// </summary>
    public const string OperationCanceledForUnknownReason = "MelveVo.Plugin.Payments.NexiXPayPayment.Outcome.OperationCanceledForUnknownReason";

    public const string InvalidCardAuthorization = "MelveVo.Plugin.Payments.NexiXPayPayment.Outcome.InvalidCardAuthorization";
}
