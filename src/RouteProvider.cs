using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Payments.NexiXPayPayment;

/// <summary>
/// Represents plugin route provider
/// </summary>
public class RouteProvider : BaseRouteProvider, IRouteProvider
{
    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        //we allow to use language seo code in route (SEO for URL was employed)
        var pattern = GetLanguageRoutePattern();
        pattern += "/";

        //IPN or Notification URL
        endpointRouteBuilder.MapControllerRoute(NexiXPayDefaults.NotificationRoute,
            NexiXPayDefaults.NotificationUrl,
            new { controller = "NexiXPayPayment", action = "Notification" });

        //redirect handler
        endpointRouteBuilder.MapControllerRoute(NexiXPayDefaults.RedirectHandlerRoute,
            pattern + NexiXPayDefaults.RedirectHandlerUrl,
            new { controller = "NexiXPayPayment", action = "RedirectHandler" });

        //start payment
        endpointRouteBuilder.MapControllerRoute(NexiXPayDefaults.StartPaymentRoute,
            pattern + NexiXPayDefaults.StartPaymentUrl,
            new { controller = "NexiXPayPayment", action = "StartPayment" });

        //return handler
        endpointRouteBuilder.MapControllerRoute(NexiXPayDefaults.ReturnHandlerRoute,
            pattern + NexiXPayDefaults.ReturnHandlerUrl,
            new { controller = "NexiXPayPayment", action = "ReturnHandler" });

        //cancel handler
        endpointRouteBuilder.MapControllerRoute(NexiXPayDefaults.CancelHandlerRoute,
            pattern + NexiXPayDefaults.CancelHandlerUrl,
            new { controller = "NexiXPayPayment", action = "CancelHandler" });
    }

    /// <summary>
    /// Gets a priority of route provider
    /// </summary>
    public int Priority => -100;
}
