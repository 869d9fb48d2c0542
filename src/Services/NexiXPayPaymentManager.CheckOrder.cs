/*
 * Reconciles a nopCommerce order with a NexiXPay order status from the gateway. CheckOrderAsync
 * takes a per-order lock, reloads the order, and ignores statuses from another attempt or with a
 * different order guid. It then stores the latest operation id, a "type:result" key and the
 * payment circuit in the order's authorization fields. A new key or a changed operation id adds
 * order notes, and the resolved state drives capture handling, authorization reconciliation, a
 * failure note or an offline void.
 */
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services
{
	public partial class NexiXPayPaymentManager
	{
		/// <summary>
		/// Returns silently when either argument is null; the lock is held for the rest of the
		/// method.
		/// </summary>
		public async Task CheckOrderAsync(Order order, NexiXPayOrderStatusResponse status)
		{
			if (status == null || order == null)
				return;

			// Serializza i callback concorrenti sullo stesso ordine (anti-race con authorization/update)
			using var orderLock = await NexiXPayOrderLock.LockAsync(order.OrderGuid, 30000);

			// Re-fetch dell'ordine dopo il lock (valori aggiornati con quelli del processo precedente)
			order = await _orderService.GetOrderByIdAsync(order.Id);
			// The reload uses the locked, current data; a missing or deleted order is left alone.
			if (order == null || order.Deleted)
				return;

			// Orders paid with another payment method are never modified by these statuses.
			if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
				return;

			var operations = status.GetOperations();
			var state = ResolveState(status, out var latest);

			// Fingerprint dell'aggiornamento: orderId dello stato Nexi,
			// altrimenti quello dell'operazione corrente o della prima operazione.
			var nexiOrderId =
				status.Order?.OrderId
				?? latest?.OrderId
				?? operations.FirstOrDefault()?.OrderId;

			// The attempt check runs only when a gateway order id is known; without one, the
			// status is processed.
			if (!string.IsNullOrWhiteSpace(nexiOrderId) && !(await IsAttemptOfOrderAsync(order, nexiOrderId)))
			{
				await _logger.WarningAsync(
					$"NexiXPay: ignorata notifica dell'operazione {nexiOrderId} non riconducibile all'ordine {order.Id} " +
					$"(operatione di un ordine precedente). Ordine lasciato invariato.");

				return;
			}

			// Se lo stato espone customField (GUID), deve combaciare con OrderGuid del nop order.
			var customField = status.Order?.CustomField;
			// A custom field that is not a GUID is ignored; only a parsed GUID that differs from
			// the order's guid discards the status.
			if (!string.IsNullOrWhiteSpace(customField) && Guid.TryParse(customField, out var statusGuid) && statusGuid != order.OrderGuid)
			{
				await _logger.WarningAsync(
					$"NexiXPay: risposta di stato scartata per ordine {nexiOrderId}: " +
					$"CustomField ({statusGuid}) non corrisponde all'ordine ({order.Id}).");
				return;
			}

			// Chiave di dedup: tipo + esito dell'ultima operazione
			// Copre i retry del pollOrderStatus (stesso operationId, stesso esito)
			// ma registra come nuove le diverse transazioni dello stesso ordine
			var lastOperation = GetLatestOperation(operations, o => true);
			// The key is built from the newest operation in the whole history; it is empty when
			// there are no operations.
			var continuationKey = lastOperation == null ? "" : $"{lastOperation.OperationType}:{lastOperation.OperationResult}";

			// The stored result is compared case-insensitively, with null treated as empty.
			var alreadyRecorded = string.Equals(order.AuthorizationTransactionResult ?? "", continuationKey, StringComparison.OrdinalIgnoreCase);

			// A notification counts as new when an operation exists and either the key differs or
			// the latest operation id differs from the stored one. For example, the same key with
			// a new operation id still counts.
			var continuationChanged = lastOperation != null
				&& (!alreadyRecorded
					|| (latest != null && !string.Equals(order.AuthorizationTransactionId ?? "", latest.OperationId ?? "", StringComparison.Ordinal)));

			if (_showDebugInfo)
			{
				await LogDebugAsync($"NexiXPay: ordine {order.Id} ({order.PaymentStatus}), stato NexiXPay {nexiOrderId} = {state}, " +
					$"ultima operazione corrente: {continuationKey}, registrata: {order.AuthorizationTransactionResult}, " +
					$"operazione: Id {latest?.OperationId}, notificato {continuationChanged}");
			}

			var changed = false;

			// The latest operation id replaces the stored authorization id, which RefundAsync
			// later uses as its fallback target.
			if (!string.IsNullOrWhiteSpace(latest?.OperationId) && !string.Equals(order.AuthorizationTransactionId, latest.OperationId, StringComparison.Ordinal))
			{
				order.AuthorizationTransactionId = latest.OperationId;
				changed = true;
			}

			if (continuationChanged && !string.Equals(order.AuthorizationTransactionResult, continuationKey, StringComparison.Ordinal))
			{
				// The key is cut to 400 characters before storing.
				order.AuthorizationTransactionResult = Truncate(continuationKey, 400);
				changed = true;
			}

			// operation.paymentCircuit: circuito effettivo (visa, master card, maestro, visa electron, postepay, bancomat)
			if (!string.IsNullOrWhiteSpace(latest?.PaymentCircuit) && !string.Equals(order.AuthorizationTransactionCode, latest.PaymentCircuit, StringComparison.Ordinal))
			{
				order.AuthorizationTransactionCode = latest.PaymentCircuit;
				changed = true;
			}

			if (changed)
			{
				// The three field changes are saved with a single update.
				await _orderService.UpdateOrderAsync(order);
			}

			if (continuationChanged)
			{
				var builder = new StringBuilder();
				builder.AppendLine($"Transazione NexiXPay {nexiOrderId} - {state}");

				// The amount is formatted from the operation's minor-unit value and currency.
				builder.AppendLine($"{lastOperation.OperationType} {lastOperation.OperationResult} {NexiXPayAmount.Format(lastOperation.OperationAmount, lastOperation.OperationCurrency)}".Trim());

				// Se l'operazione corrente differisce dall'ultima della storia, registrala nella nota
				if (latest != null && !ReferenceEquals(latest, lastOperation))
				{
					builder.AppendLine($"Autorizzazione precedente {latest.OperationResult} {NexiXPayAmount.Format(latest.OperationAmount, latest.OperationCurrency)}".Trim());
				}

				await SaveOrderNoteAsync(order, builder.ToString());
				await AddPaymentStatusNoteAsync(order, status, state, latest ?? lastOperation);
				// The multi-currency correlation log is written only for new notifications.
				await LogNonEuroMultiCurrencyCorrelationIfNeeded(latest, order, await LoadSettingsAsync(order.StoreId));
			}

			var settings = await LoadSettingsAsync(order.StoreId);

			switch (state)
			{
				case NexiXPayPaymentState.Paid:
					// A paid state applies the authorization and capture status to the order.
					await ApplyOrderAuthorizationStatusAsync(status, latest, order, settings);
					break;
				case NexiXPayPaymentState.Authorized:
					await ReconcileAuthorizedOrderAsync(order, latest, settings);
					break;
				case NexiXPayPaymentState.Failed:
					// The failure note is added only once per distinct notification.
					if (continuationChanged) await SaveOrderNoteAsync(order, $"La transazione NexiXPay {nexiOrderId} non e' andata a buon fine: {latest?.OperationResult}.");
					break;
				case NexiXPayPaymentState.Canceled:
				case NexiXPayPaymentState.Voided:
					// The order is reloaded because the earlier steps saved it. A void happens
					// only if it is still Authorized and nopCommerce allows an offline void.
					order = await _orderService.GetOrderByIdAsync(order.Id);
					if (order!.PaymentStatus == PaymentStatus.Authorized && _orderProcessingService.CanVoidOffline(order))
					{
						await _orderProcessingService.VoidOfflineAsync(order);
						await SaveOrderNoteAsync(order, $"Transazione NexiXPay {nexiOrderId} {state.ToString().ToLowerInvariant()} (storno).");
					}
					break;
				default:
					break;
			}
		}
	}
}
