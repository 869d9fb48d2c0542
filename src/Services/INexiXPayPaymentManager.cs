/*
 * Declares the service that every plugin flow goes through: per-store settings and the values
 * derived from them, the cart and order hosted-payment paths, status lookup and state mapping, and
 * capture, refund and void. In the cart path BuildCartQuoteAsync feeds
 * CreateHostedPaymentFromCartAsync. The recorded attempt is later found by Xpay orderId, checked
 * with GetOrderStatusAsync, ResolveState and IsPendingExpired, and placed by
 * CreateOrderFromPendingAttemptAsync. In the order path CreateHostedPaymentAsync pays an existing
 * order and CheckOrderAsync applies the verified status. Transaction attempts are the shared
 * state. They are keyed per customer by Xpay orderId or nop order GUID.
 */
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

/// <summary>
/// Orchestrates the whole NexiXPay plugin: admin settings, the create/verify/capture/refund/void
/// flows and the order state mapping.
/// </summary>
public interface INexiXPayPaymentManager
{
  /// <summary>
  /// Settings are resolved per store, and the returned object is what GetApiKey, GetBaseUrl,
  /// GetNotificationUrl, BuildCartQuoteAsync and GetPaymentMethodsAsync take. A caller therefore
  /// loads the settings of the store that owns the cart or order first. Values read from the wrong
  /// store's settings would address another merchant configuration.
  /// </summary>
  Task<NexiXPayPaymentSettings> LoadSettingsAsync(int storeId);

  /// <summary>
  /// Synchronous and given only the settings object, so the key it returns depends entirely on
  /// which store's settings were loaded. The key is an input to both GetSecurityTokenAsync MAC
  /// formulas, so a key from another store's settings yields a MAC that does not match.
  /// </summary>
  string GetApiKey(NexiXPayPaymentSettings settings);
  /// <summary>
  /// Takes no store id or order, so every API call built from this base address inherits whichever
  /// store's settings the caller passed in. GetOrderStatusAsync instead takes a storeId so that a
  /// status lookup reaches the store that owns the order.
  /// </summary>
  string GetBaseUrl(NexiXPayPaymentSettings settings);
  /// <summary>
  /// Derived only from the settings passed in, like the key and base address. Incoming
  /// notifications carry an Xpay orderId that GetNopOrderByXPayOrderIdAsync resolves back to a nop
  /// order. GetOrderStatusAsync then addresses the owning store, so a notification reaching the
  /// wrong store resolves to nothing.
  /// </summary>
  string GetNotificationUrl(NexiXPayPaymentSettings settings);

  /// <summary>
  /// Converts <paramref name="amount"/> (expressed in the primary store currency) into
  /// <paramref name="order"/>.CustomerCurrencyCode (ISO 4217), for the outgoing
  /// <c>currency</c> and <c>amount</c> fields. If the conversion is disabled or the
  /// customer currency equals the primary one, returns the original amount with the
  /// primary currency. Also updates the order's
  /// <c>CurrencyRate</c> consistently: for a fresh order the new <c>CurrencyRate</c>
  /// gets updated too.
  /// </summary>
  Task<(decimal convertedAmount, Nop.Core.Domain.Directory.Currency? currency)> GetCurrencyAmountFromOrderAsync(
      decimal amount, Order order, bool supportMultiCurrency);

  /// <summary>
  /// Xpay <c>orderId</c> for a nop order: <c>YYYYMMDD-Iii-nnn</c>. Per transaction attempt: retries reuse the
  /// same id, so a reappearing Nexi notification resolves to its attempt - never to the placed order.
  /// Returns null if the attempt index is exhausted for the day.
  /// </summary>
  string BuildXPayOrderId(Order order);

  /// <summary>Xpay <c>orderId</c> backing the order's most recent transaction attempt, or null if there is none.</summary>
  Task<string> GetXPayOrderIdAsync(Order order);

  /// <summary>
  /// MAC for session-based H2H calls (POST /transactions/pay, POST /transactions/verify with
  /// threeDSAuthResponse). They have no xpayOrderId: the per-call
  /// <c>sha1(stage + apiKey + timeStamp)</c>.
  /// </summary>
  Task<string> GetSecurityTokenAsync(Order order);

  /// <summary>
  /// MAC for operations on the order's confirmed xpayOrderId (PreAuth, verify, capture, refund, void,
  /// retries): sha1(xpayOrderId + stage + apiKey + timeStamp). The single shared Nexi environment
  /// would otherwise reject the shorter MAC with SE0050.
  /// </summary>
  Task<string> GetSecurityTokenAsync(Order order, string xpayOrderId);

  /// <summary>
  /// Resolves an own transaction attempt nop lost track of (an orphan) via its Xpay id and re-attaches it
  /// to the order. True only when the attempt belongs to the order.
  /// </summary>
  Task<bool> RestorePaymentAttemptAsync(Order order, string xpayOrderId);

  /// <summary>
  /// Recovers a hosted payment that left a customer checkout-less before it was confirmed into the order:
  /// reads the attempt from outside when the customer came back without the return values, or adopts a
  /// still in-flight attempt a sibling checkout abandoned. Returns the attempt to be confirmed, or null
  /// when there is nothing to recover.
  /// </summary>
  Task<NexiXPayOrderStatusResponse?> FindActivePreviousAttemptAsync(Order order);

  /// <summary>True when <paramref name="xpayOrderId"/> is one of the order's own transaction attempts.</summary>
  Task<bool> IsAttemptOfOrderAsync(Order order, string xpayOrderId);

  /// <summary>
  /// Guarantees the order carries <paramref name="attempt"/>'s xpayOrderId after a pending-payment
  /// confirmation (legacy pending records and schema-less orders are adopted by the first confirmed
  /// attempt). A successful pending checkout orphans the sibling attempts by re-pointing the order.
  /// </summary>
  Task EnsureAttemptOnOrderAsync(Order order, NexiXPayPendingAttempt attempt);

  /// <summary>True when the order was created by confirming a pending payment rather than the nop checkout.</summary>
  Task<bool> IsCreatedAfterPaymentAsync(Order order);

  /// <summary>
  /// Non-blocking checkout warnings mapped from Xpay <c>productValidation</c>. Empty when the cart is
  /// payable. Validation failures are logged and swallowed: the cart must never be blocked by them.
  /// </summary>
  Task<IList<string>> GetCartWarningsAsync(IList<ShoppingCartItem> cart, Customer? customer, Store store);

  /// <summary>
  /// Computes the cart amount with the existing pipeline (shipping + payment cost, voucher, no reward
  /// points redeem) and builds the cart snapshot that goes into <c>customData</c>. A non-minimal configured
  /// currency means the MAC path, so the conversion factor comes from the checked store rates instead.
  /// </summary>
  Task<NexiXPayCartQuote> BuildCartQuoteAsync(IList<ShoppingCartItem> cart, Customer? customer, Store store,
      NexiXPayPaymentSettings settings);

  /// <summary>
  /// Creates a hosted PreAuth payment from the current cart (no order exists yet) and records it as a
  /// pending payment together with the raw nop cart. Returns the response whose
  /// <c>hostedPage</c> the plugin redirects to. Throws mapped exceptions on Xpay
  /// error status codes.
  /// </summary>
  Task<(NexiXPayHppResponse hpp, NexiXPayPendingAttempt pending)> CreateHostedPaymentFromCartAsync(
      NexiXPayCartQuote quote, IList<ShoppingCartItem> cart, Customer? customer, Store store,
      string resultUrl, string cancelUrl);

  /// <summary>Pending hosted payment of the customer, or null when there is none or it is expired.</summary>
  Task<NexiXPayPendingPayment?> GetPendingPaymentAsync(Customer customer, int storeId);

  /// <summary>Records a pending hosted payment keyed by the Xpay payment id.</summary>
  Task SavePendingPaymentAsync(Customer customer, int storeId, NexiXPayPendingPayment record);

  /// <summary>Transaction attempt recorded from the checkout, or null when there is none.</summary>
  Task<NexiXPayPendingAttempt?> FindPendingAttemptAsync(Customer customer, string xpayOrderId);

  /// <summary>
  /// All transaction attempts of a nop order cart, newest first. The record is keyed by the nop order GUID
  /// so retries reuse it; empty when there is no record.
  /// </summary>
  Task<IList<NexiXPayPendingAttempt>> GetPendingAttemptsAsync(Customer customer, Guid orderGuid);

  /// <summary>Updates the lifecycle state of a recorded transaction attempt.</summary>
  Task MarkPendingAttemptAsync(Customer customer, string xpayOrderId, string state, string? note = null, int orderId = 0);

  /// <summary>
  /// Places the nop order from a recorded transaction attempt of the nop order cart and settles it from
  /// the verified status. Returns the order and the nop-level warnings: they are not sent to Xpay
  /// (a re-verify would then be refused with GW0009) - the verify result page shows them to the customer.
  /// </summary>
  Task<(Order? order, IList<string> warnings)> CreateOrderFromPendingAttemptAsync(Customer customer,
      NexiXPayPendingAttempt attempt, NexiXPayOrderStatusResponse status);

  /// <summary>
  /// Creates a hosted PreAuth payment for the given order.
  /// Returns the response whose <c>hostedPage</c> the plugin redirects to.
  /// Throws mapped exceptions on Xpay error status codes.
  /// </summary>
  Task<(NexiXPayHppResponse hpp, string xpayOrderId)> CreateHostedPaymentAsync(
      Order order, Customer? customer, Store store, string resultUrl, string cancelUrl);

  /// <summary>
  /// Queries a transaction by its Xpay orderId. The binding is stored on the nop order, so the
  /// call is addressed to the store that owns the order - a return with <c>a</c> and a mismatching
  /// <c>t</c>, or a wrong-store notification, then resolves to nothing.
  /// </summary>
  Task<NexiXPayOrderStatusResponse> GetOrderStatusAsync(string xpayOrderId, int storeId);

  /// <summary>
  /// Maps the Xpay operationResult to the nop-level lifecycle state.
  /// <paramref name="authorization"/> receives the operation that carried the reservation
  /// (CARD_VERIFICATION or AUTHORIZATION).
  /// </summary>
  NexiXPayPaymentState ResolveState(NexiXPayOrderStatusResponse status, out NexiXPayOperation? authorization);

  /// <summary>True when the pending payment must be abandoned instead of confirmed.</summary>
  bool IsPendingExpired(NexiXPayOrderStatusResponse status, DateTime fallbackStartedOnUtc);

  /// <summary>
  /// Re-checks that the transaction still describes the order and its amount, then applies the
  /// result. A VOID/REFUND closes onto the authorized amount (NC63/NC65), so the recomputed
  /// minor amount is only a conversion check and must not be compared with it. A mismatch
  /// releases the transaction and holds the order on-hold.
  /// </summary>
  Task CheckOrderAsync(Order order, NexiXPayOrderStatusResponse status);

  /// <summary>Resolves the nop order carried by a notification or verify result.</summary>
  Task<Order?> GetNopOrderByXPayOrderIdAsync(string xpayOrderId);

  /// <summary>
  /// Uses the standard nop payment request and result types, so the outcome, including failure, is
  /// reported through the returned result object to nop's order processing. Per the two-argument
  /// GetSecurityTokenAsync contract, capture works on the order's confirmed xpayOrderId and signs
  /// with sha1(xpayOrderId + stage + apiKey + timeStamp) rather than the session MAC.
  /// </summary>
  Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
  /// <summary>
  /// Like capture, a refund addresses the order's confirmed xpayOrderId with the longer MAC.
  /// CheckOrderAsync treats a REFUND as closing onto the authorized amount, so after a refund the
  /// recomputed minor amount is only a conversion check and is not compared with the closed amount.
  /// </summary>
  Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
  /// <summary>
  /// A void also runs on the confirmed xpayOrderId with the longer MAC. It closes onto the
  /// authorized amount in the same way as a refund. CheckOrderAsync itself releases the transaction
  /// on a mismatch, so a void can result from that check as well as from this admin call.
  /// </summary>
  Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);

  /// <summary>Used by the setting-check widget: GET /analytics/merchants/paymentMethods.
  /// Single-page page-size request with a session nonce. Throws on failure (connection, XML,
  /// <c>XpayErrors 000</c>) - the controller shows the message.</summary>
  Task<IList<NexiXPayPaymentMethod>> GetPaymentMethodsAsync(NexiXPayPaymentSettings settings);

  /// <summary>
  /// Appends a note to the order history. Writes directly from an H2H request (not through
  /// IOrderProcessingService), which otherwise fires workflow notifications (order placed / paid)
  /// for the same event twice.
  /// </summary>
  Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false);
}
