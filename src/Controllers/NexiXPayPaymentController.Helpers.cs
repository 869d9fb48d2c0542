using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Controllers;

public partial class NexiXPayPaymentController : BasePaymentController
{
    #region Utilities

    private string ShoppingCartUrl() => Url.RouteUrl("ShoppingCart");

    private string OrderDetailsUrl(int orderId) => Url.RouteUrl("OrderDetails", new { orderId });

    private Task<string> GetBackToCartTextAsync() =>
        _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.BackToCart");

    private Task<string> GetBackToOrdersTextAsync() =>
        _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.BackToOrder");

    /// <summary>Text of the link back (used in the return text slot).</summary>
    private Task<string> GetBackHomeTextAsync() =>
        _localizationService.GetResourceAsync("MelveVo.NexiXPayPayment.BackHome");

    /// <summary>Text of the continue-shopping link (used in the return text slot).</summary>
    private Task<string> GetContinueShoppingTextAsync() =>
        _localizationService.GetResourceAsync("Plugins.MelveVo.NexiXPay.Checkout.ContinueShopping");

    /// <summary>Returns true when the payment state allows placing the order (paid or authorized).</summary>
    private static bool IsPaidState(NexiXPayPaymentState state) =>
        state is NexiXPayPaymentState.Paid or NexiXPayPaymentState.Authorized;

    /// <summary>Records a notification for an order id that matches no nop order, so that staff can identify it by hand.</summary>
    private Task MarkOrderThatWasPossiblyPaidAsync(string xpayOrderId, string message) =>
        _logger.WarningAsync($"NexiXPay order <<{xpayOrderId}>>:{message}");

    /// <summary>Logs an unexpected browser success callback.</summary>
    private Task LogActionRequestAsync(string xpayOrderId, string message) =>
        _logger.WarningAsync($"NexiXPay order '{xpayOrderId}': {message}");

    #endregion
}
