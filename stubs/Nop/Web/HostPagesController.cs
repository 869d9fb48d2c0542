// Stands in for nopCommerce (the host): its store pages and the admin order page, as plain HTML under the
// route names the plug-in uses (home, cart, checkout, checkout completed, order details, customer orders,
// reorder, topics), plus a page to sign in as the seeded customer or the admin.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.StandIn;
using Nop.Web.Areas.Admin.Models.Common;

namespace Nop.Web.Controllers
{
    public class HostPagesController : Controller
    {
        private readonly NopStandInData _data;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly ICustomerService _customerService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly ISettingService _settingService;
        private readonly IEventPublisher _eventPublisher;
        private readonly IEnumerable<PluginDescriptor> _plugins;
        private readonly CurrencySettings _currencySettings;

        public HostPagesController(NopStandInData data, IWorkContext workContext, IStoreContext storeContext, ICustomerService customerService,
            IGenericAttributeService genericAttributeService, IShoppingCartService shoppingCartService,
            IOrderTotalCalculationService orderTotalCalculationService, IOrderProcessingService orderProcessingService,
            IPaymentPluginManager paymentPluginManager, ISettingService settingService, IEventPublisher eventPublisher, IEnumerable<PluginDescriptor> plugins,
            CurrencySettings currencySettings)
        {
            _data = data;
            _workContext = workContext;
            _storeContext = storeContext;
            _customerService = customerService;
            _genericAttributeService = genericAttributeService;
            _shoppingCartService = shoppingCartService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _orderProcessingService = orderProcessingService;
            _paymentPluginManager = paymentPluginManager;
            _settingService = settingService;
            _eventPublisher = eventPublisher;
            _plugins = plugins;
            _currencySettings = currencySettings;
        }

        #region Utilities

        private static string E(object value) => WebUtility.HtmlEncode(Convert.ToString(value, CultureInfo.InvariantCulture));

        /// <summary>
        /// The amount is printed as given, with the primary store currency's code appended. It is
        /// never converted to the currency the customer has chosen, unlike nopCommerce's price
        /// formatter, which converts to the working currency first.
        /// </summary>
        private string Money(decimal amount) =>
            $"{amount.ToString("0.00", CultureInfo.InvariantCulture)} {_data.GetById<Currency>(_currencySettings.PrimaryStoreCurrencyId)?.CurrencyCode}";

        private static string List(IEnumerable<string> messages, string cssClass) =>
            string.Concat(messages.Select(m => $"<p class=\"{cssClass}\">{E(m)}</p>"));

        private async Task<ContentResult> PageAsync(string title, string body)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var html = new StringBuilder($"<!doctype html><html><head><meta charset=\"utf-8\" /><title>{E(title)}</title></head><body>");
            html.Append($"<p><a href=\"{Url.RouteUrl("Homepage")}\">Home</a> | <a href=\"{Url.RouteUrl("ShoppingCart")}\">Cart</a> | ")
                .Append($"<a href=\"{Url.RouteUrl("CheckoutOnePage")}\">Checkout</a> | <a href=\"{Url.RouteUrl("CustomerOrders")}\">My orders</a> | ")
                .Append($"<a href=\"/admin/orders\">Admin</a> | signed in as {E(customer?.Email)} (<a href=\"/login\">change</a>)</p><p>Currency:");
            foreach (var currency in _data.Query<Currency>(c => c.Published))
                html.Append($" <a href=\"/changecurrency/{currency.Id}\">{E(currency.CurrencyCode)}</a>");
            html.Append(" | Language:");
            foreach (var language in _data.Query<Language>(l => l.Published))
                html.Append($" <a href=\"/changelanguage/{language.Id}\">{E(language.LanguageCulture)}</a>");
            html.Append("</p>");
            if (TempData[NotificationService.NotificationListKey] is string json)
                foreach (var notification in JsonSerializer.Deserialize<List<NotifyData>>(json))
                    html.Append($"<p class=\"notification-{notification.Type.ToString().ToLowerInvariant()}\">{(notification.Encode ? E(notification.Message) : notification.Message)}</p>");
            html.Append($"<h1>{E(title)}</h1>{body}</body></html>");
            return Content(html.ToString(), "text/html; charset=utf-8");
        }

        private async Task<IList<ShoppingCartItem>> GetCartAsync() =>
            await _shoppingCartService.GetShoppingCartAsync(await _workContext.GetCurrentCustomerAsync(), ShoppingCartType.ShoppingCart,
                (await _storeContext.GetCurrentStoreAsync()).Id);

        private string ItemsTable(IEnumerable<(int productId, int quantity, decimal unitPrice)> items)
        {
            var html = new StringBuilder("<table><tr><th>Product</th><th>Quantity</th><th>Unit price</th><th>Total</th></tr>");
            foreach (var (productId, quantity, unitPrice) in items)
                html.Append($"<tr><td>{E(_data.GetById<Product>(productId)?.Name)}</td><td>{quantity}</td><td>{Money(unitPrice)}</td><td>{Money(unitPrice * quantity)}</td></tr>");
            return html.Append("</table>").ToString();
        }

        private string CartTable(IList<ShoppingCartItem> cart) =>
            ItemsTable(cart.Select(i => (i.ProductId, i.Quantity, _data.GetById<Product>(i.ProductId)?.Price ?? decimal.Zero)));

        /// <summary>The payment method the checkout offers: the one payment plug-in that is loaded.</summary>
        private PluginDescriptor GetPaymentDescriptor() => _plugins.FirstOrDefault(d => typeof(IPaymentMethod).IsAssignableFrom(d.PluginType));

        /// <summary>Renders a view component (the payment method's payment info) into the page.</summary>
        private async Task<string> RenderComponentAsync(Type componentType)
        {
            var helper = HttpContext.RequestServices.GetRequiredService<IViewComponentHelper>();
            ((IViewContextAware)helper).Contextualize(new ViewContext(ControllerContext, new NoView(), ViewData, TempData, TextWriter.Null, new HtmlHelperOptions()));
            await using var writer = new StringWriter();
            (await helper.InvokeAsync(componentType, null)).WriteTo(writer, HtmlEncoder.Default);
            return writer.ToString();
        }

        private sealed class NoView : IView
        {
            public string Path => string.Empty;
            public Task RenderAsync(ViewContext context) => Task.CompletedTask;
        }

        private async Task<string> OrderSummaryAsync(Order order, bool forAdmin)
        {
            var html = new StringBuilder($"<p>Order #{E(order.CustomOrderNumber)} of {order.CreatedOnUtc:u}</p>")
                .Append($"<p>Payment status: <strong id=\"payment-status\">{order.PaymentStatus}</strong> ({E(order.PaymentMethodSystemName)})</p>")
                .Append($"<p>Order total: <span id=\"order-total\">{Money(order.OrderTotal)}</span>; refunded: <span id=\"refunded\">{Money(order.RefundedAmount)}</span>; customer currency {E(order.CustomerCurrencyCode)} at rate {order.CurrencyRate.ToString(CultureInfo.InvariantCulture)}</p>")
                .Append(ItemsTable(_data.Query<OrderItem>(i => i.OrderId == order.Id).Select(i => (i.ProductId, i.Quantity, i.UnitPrice))));
            var customValues = new CustomValues();
            customValues.FillByXml(order.CustomValuesXml, true);
            foreach (var (name, value) in customValues)
                html.Append($"<p>{E(name)}: {E(value)}</p>");
            if (forAdmin)
            {
                html.Append($"<p>Authorization transaction: {E(order.AuthorizationTransactionId)} {E(order.AuthorizationTransactionCode)} {E(order.AuthorizationTransactionResult)}; ")
                    .Append($"capture transaction: {E(order.CaptureTransactionId)} {E(order.CaptureTransactionResult)}</p><h2>Attributes</h2>");
                foreach (var attribute in await _genericAttributeService.GetAttributesForEntityAsync(order.Id, nameof(Order)))
                    html.Append($"<p>{E(attribute.Key)} = {E(attribute.Value)}</p>");
            }

            html.Append("<h2>Notes</h2><ul id=\"notes\">");
            foreach (var note in _data.Query<OrderNote>(n => n.OrderId == order.Id && (forAdmin || n.DisplayToCustomer)))
                html.Append($"<li>{note.CreatedOnUtc:u}: {E(note.Note)}{(forAdmin && note.DisplayToCustomer ? " (shown to the customer)" : "")}</li>");
            return html.Append("</ul>").ToString();
        }

        private async Task<Order> GetOwnOrderAsync(int orderId)
        {
            var order = _data.GetById<Order>(orderId);
            return order == null || order.Deleted || order.CustomerId != (await _workContext.GetCurrentCustomerAsync())?.Id ? null : order;
        }

        private async Task<bool> IsAdminAsync() => (await _workContext.GetCurrentCustomerAsync())?.IsAdmin == true;

        #endregion

        #region Store

        [HttpGet("/", Name = "Homepage")]
        public async Task<IActionResult> Homepage()
        {
            var html = new StringBuilder("<ul>");
            foreach (var product in _data.Query<Product>())
                html.Append($"<li>{E(product.Name)}: {Money(product.Price)} <form method=\"post\" action=\"/cart/add/{product.Id}\" style=\"display:inline\">")
                    .Append("<input name=\"quantity\" value=\"1\" size=\"2\" /> <button type=\"submit\">Add to cart</button></form></li>");
            return await PageAsync("Store", html.Append("</ul>").ToString());
        }

        [HttpPost("/cart/add/{productId:int}")]
        public async Task<IActionResult> AddToCart(int productId, int quantity = 1)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var product = _data.GetById<Product>(productId);
            // Warnings are checked for the quantity being added alone, and that quantity is then
            // merged into any existing line below. nopCommerce's AddToCartAsync checks the merged
            // quantity instead. For example, with 3 in the cart and 2 more added, only 2 is
            // checked here, while nopCommerce checks 5.
            var warnings = await _shoppingCartService.GetShoppingCartItemWarningsAsync(customer, ShoppingCartType.ShoppingCart, product, store.Id,
                null, decimal.Zero, quantity: quantity);
            if (warnings.Any())
                return await PageAsync("Shopping cart", List(warnings, "error"));

            var item = (await GetCartAsync()).FirstOrDefault(i => i.ProductId == productId);
            if (item == null)
                _data.Insert(new ShoppingCartItem { CustomerId = customer.Id, StoreId = store.Id, ShoppingCartType = ShoppingCartType.ShoppingCart, ProductId = productId, Quantity = quantity });
            else
            {
                item.Quantity += quantity;
                _data.Update(item);
            }

            return RedirectToRoute("ShoppingCart");
        }

        [HttpPost("/cart/clear")]
        public async Task<IActionResult> ClearCart()
        {
            foreach (var item in await GetCartAsync())
                _data.Delete(item);
            return RedirectToRoute("ShoppingCart");
        }

        [HttpGet("/cart", Name = "ShoppingCart")]
        public async Task<IActionResult> ShoppingCart()
        {
            var cart = await GetCartAsync();
            if (!cart.Any())
                return await PageAsync("Shopping cart", "<p>Your shopping cart is empty.</p>");
            var (total, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, false);
            return await PageAsync("Shopping cart", CartTable(cart) + $"<p>Subtotal: {Money(total ?? decimal.Zero)}</p>" +
                $"<p><a href=\"{Url.RouteUrl("CheckoutOnePage")}\">Checkout</a></p><form method=\"post\" action=\"/cart/clear\"><button type=\"submit\">Clear cart</button></form>");
        }

        [HttpGet("/onepagecheckout", Name = "CheckoutOnePage")]
        [HttpGet("/checkout/paymentmethod", Name = "CheckoutPaymentMethod")]
        public Task<IActionResult> Checkout() => CheckoutPageAsync(new List<string>());

        private async Task<IActionResult> CheckoutPageAsync(IList<string> errors)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var cart = await GetCartAsync();
            var descriptor = GetPaymentDescriptor();
            var paymentMethod = descriptor == null ? null : await _paymentPluginManager.LoadPluginBySystemNameAsync(descriptor.SystemName);
            if (!cart.Any())
                return RedirectToRoute("ShoppingCart");
            if (!_paymentPluginManager.IsPluginActive(paymentMethod))
                return await PageAsync("Checkout", "<p class=\"error\">No payment method is available.</p>");

            // the only payment method is the one chosen
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, descriptor.SystemName, store.Id);
            var (total, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            // The billing address stored on the customer is only displayed. nopCommerce's checkout
            // has the customer choose or enter it, and the shipping details as well when they are
            // needed.
            var billing = await _customerService.GetCustomerBillingAddressAsync(customer);
            var html = new StringBuilder(CartTable(cart))
                .Append($"<p>Total with the payment fee: <span id=\"checkout-total\">{Money(total ?? decimal.Zero)}</span></p>")
                .Append(billing == null ? "<p>No billing address.</p>"
                    : $"<p>Billing address: {E(billing.FirstName)} {E(billing.LastName)}, {E(billing.Address1)}, {E(billing.ZipPostalCode)} {E(billing.City)}, {E(billing.Email)}</p>")
                .Append(List(errors, "error"))
                .Append($"<h2>Payment: {E(descriptor.SystemName)}</h2>")
                .Append(await RenderComponentAsync(paymentMethod.GetPublicViewComponent()));

            // in the plug-in's payment-first mode (its setting CreateOrderMode = AfterPayment) its own button starts the payment
            var mode = await ((SettingService)_settingService).GetSettingAsync("nexixpaypaymentsettings.createordermode", store.Id, true);
            if (mode?.Value != "AfterPayment")
                html.Append("<form method=\"post\" action=\"/checkout/confirm\"><button type=\"submit\" name=\"confirm\">Confirm order</button></form>");
            return await PageAsync("Checkout", html.ToString());
        }

        [HttpPost("/checkout/confirm")]
        public async Task<IActionResult> Confirm()
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var descriptor = GetPaymentDescriptor();
            if (descriptor == null)
                return RedirectToRoute("ShoppingCart");

            // nopCommerce takes this request from the session, where its payment-info step stored
            // what the plug-in's GetPaymentInfoAsync built after ValidatePaymentFormAsync, and
            // gives it an order GUID. Here the request carries only the store, the customer and
            // the payment method, and no payment form is read.
            var result = await _orderProcessingService.PlaceOrderAsync(new ProcessPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                PaymentMethodSystemName = descriptor.SystemName
            });
            if (!result.Success)
                return await CheckoutPageAsync(result.Errors);

            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(descriptor.SystemName);
            await paymentMethod.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = result.PlacedOrder });

            // a redirection payment method has sent the customer on
            if (Response.StatusCode is >= 300 and < 400)
                return new EmptyResult();
            return RedirectToRoute("CheckoutCompleted", new { orderId = result.PlacedOrder.Id });
        }

        [HttpGet("/checkout/completed/{orderId:int?}", Name = "CheckoutCompleted")]
        public async Task<IActionResult> CheckoutCompleted(int? orderId)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var order = orderId.HasValue
                ? await GetOwnOrderAsync(orderId.Value)
                : _data.Query<Order>(o => o.CustomerId == customer.Id && !o.Deleted).LastOrDefault();
            if (order == null)
                return RedirectToRoute("Homepage");
            return await PageAsync("Thank you", $"<p>Your order has been successfully processed. Order number: {E(order.CustomOrderNumber)}</p>" +
                $"<p><a href=\"{Url.RouteUrl("OrderDetails", new { orderId = order.Id })}\">Order details</a></p>");
        }

        [HttpGet("/orderdetails/{orderId:int}", Name = "OrderDetails")]
        public async Task<IActionResult> OrderDetails(int orderId)
        {
            var order = await GetOwnOrderAsync(orderId);
            if (order == null)
                return Challenge();
            return await PageAsync($"Order #{order.CustomOrderNumber}", await OrderSummaryAsync(order, false));
        }

        [HttpGet("/customer/orders", Name = "CustomerOrders")]
        public async Task<IActionResult> CustomerOrders()
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            var html = new StringBuilder("<ul>");
            foreach (var order in _data.Query<Order>(o => o.CustomerId == customer.Id && !o.Deleted))
                html.Append($"<li><a href=\"{Url.RouteUrl("OrderDetails", new { orderId = order.Id })}\">Order #{E(order.CustomOrderNumber)}</a>: {Money(order.OrderTotal)}, {order.PaymentStatus}</li>");
            return await PageAsync("My orders", html.Append("</ul>").ToString());
        }

        /// <summary>Puts the items of an order back in the cart.</summary>
        [HttpGet("/reorder/{orderId:int}", Name = "ReOrder")]
        public async Task<IActionResult> ReOrder(int orderId)
        {
            var order = await GetOwnOrderAsync(orderId);
            if (order == null)
                return Challenge();
            foreach (var item in _data.Query<OrderItem>(i => i.OrderId == order.Id))
                await AddToCart(item.ProductId, item.Quantity);
            return RedirectToRoute("ShoppingCart");
        }

        [HttpGet("/t/{SystemName}", Name = "Topic")]
        [HttpGet("/t-popup/{SystemName}", Name = "TopicPopup")]
        public Task<ContentResult> Topic(string systemName) =>
            PageAsync(systemName, $"<p>The store's {E(systemName)} are agreed to by placing an order.</p>");

        [HttpGet("/changecurrency/{currencyId:int}", Name = "ChangeCurrency")]
        public async Task<IActionResult> ChangeCurrency(int currencyId)
        {
            await _workContext.SetWorkingCurrencyAsync(_data.GetById<Currency>(currencyId));
            // This always returns to the home page, while nopCommerce's currency switch returns to
            // the local returnUrl it is given. The language switch below does the same.
            return RedirectToRoute("Homepage");
        }

        [HttpGet("/changelanguage/{languageId:int}", Name = "ChangeLanguage")]
        public async Task<IActionResult> ChangeLanguage(int languageId)
        {
            await _workContext.SetWorkingLanguageAsync(_data.GetById<Language>(languageId));
            return RedirectToRoute("Homepage");
        }

        /// <summary>Signs in as the seeded admin (admin=1) or the seeded customer (admin=0).</summary>
        [HttpGet("/login")]
        public async Task<IActionResult> Login(int? admin, string returnUrl)
        {
            if (admin == null)
                return await PageAsync("Sign in", $"<p><a href=\"/login?admin=1&returnUrl={Uri.EscapeDataString(returnUrl ?? "/")}\">as the admin</a> | " +
                    $"<a href=\"/login?admin=0&returnUrl={Uri.EscapeDataString(returnUrl ?? "/")}\">as the customer</a></p>");
            // No password is asked. The first seeded customer whose IsAdmin flag matches is signed
            // in, so any admin value other than 1 picks a non-admin. nopCommerce's login checks
            // credentials instead.
            await _workContext.SetCurrentCustomerAsync(_data.Query<Customer>(c => c.IsAdmin == (admin == 1)).FirstOrDefault());
            return LocalRedirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "/");
        }

        #endregion

        #region Admin

        [HttpGet("/admin/orders")]
        public async Task<IActionResult> AdminOrders()
        {
            // Admin access here rests only on the customer's IsAdmin flag, whereas nopCommerce
            // checks the order-management permission through its permission service. A non-admin
            // POST to the order page also ends here, through AdminOrderPageAsync.
            if (!await IsAdminAsync())
                return Challenge();
            // No host checks are added before publishing, so the list shows only what the event's
            // consumers add. nopCommerce's system-information page adds its own checks first and
            // then publishes this event.
            var systemWarnings = new SystemWarningCreatedEvent();
            await _eventPublisher.PublishAsync(systemWarnings);
            var html = new StringBuilder("<h2>System warnings</h2><ul id=\"system-warnings\">");
            foreach (var warning in systemWarnings.SystemWarnings)
                html.Append($"<li>{warning.Level}: {(warning.DontEncode ? warning.Text : E(warning.Text))}</li>");
            html.Append("</ul><h2>Payment methods</h2><ul>");
            foreach (var descriptor in _plugins)
            {
                var plugin = await _paymentPluginManager.LoadPluginBySystemNameAsync(descriptor.SystemName);
                html.Append($"<li>{E(descriptor.SystemName)} (installed: {descriptor.Installed}) <a href=\"{E(plugin?.GetConfigurationPageUrl())}\">Configure</a></li>");
            }

            html.Append("</ul><h2>Orders</h2><ul>");
            foreach (var order in _data.Query<Order>(o => !o.Deleted))
                html.Append($"<li><a href=\"/admin/order/{order.Id}\">Order #{E(order.CustomOrderNumber)}</a>: {Money(order.OrderTotal)}, {order.PaymentStatus}</li>");
            return await PageAsync("Admin", html.Append("</ul>").ToString());
        }

        [HttpGet("/admin/order/{id:int}")]
        public async Task<IActionResult> AdminOrder(int id) => await AdminOrderPageAsync(id, new List<string>());

        /// <summary>Capture, refund, partial refund or void, through the host's order processing.</summary>
        [HttpPost("/admin/order/{id:int}")]
        public async Task<IActionResult> AdminOrder(int id, string operation, decimal amountToRefund)
        {
            var order = _data.GetById<Order>(id);
            if (!await IsAdminAsync() || order == null)
                return await AdminOrderPageAsync(id, new List<string>());

            IList<string> errors;
            try
            {
                errors = operation switch
                {
                    "capture" => await _orderProcessingService.CaptureAsync(order),
                    "refund" => await _orderProcessingService.RefundAsync(order),
                    "partialrefund" => await _orderProcessingService.PartiallyRefundAsync(order, amountToRefund),
                    "void" => await _orderProcessingService.VoidAsync(order),
                    _ => new List<string> { $"Unknown operation '{operation}'." }
                };
            }
            catch (Exception exception)
            {
                errors = new List<string> { exception.Message };
            }

            return await AdminOrderPageAsync(id, errors);
        }

        private async Task<IActionResult> AdminOrderPageAsync(int id, IList<string> errors)
        {
            if (!await IsAdminAsync())
                return Challenge();
            var order = _data.GetById<Order>(id);
            if (order == null)
                return NotFound();
            // Capture, refund and void are always offered. nopCommerce's order page shows each of
            // them only when order processing allows it for that order.
            return await PageAsync($"Admin: order #{order.CustomOrderNumber}", List(errors, "error") + await OrderSummaryAsync(order, true) +
                $"<form method=\"post\" action=\"/admin/order/{order.Id}\"><button name=\"operation\" value=\"capture\">Capture</button> " +
                "<button name=\"operation\" value=\"refund\">Refund</button> <button name=\"operation\" value=\"void\">Void</button></form>" +
                $"<form method=\"post\" action=\"/admin/order/{order.Id}\"><input name=\"amountToRefund\" value=\"0.00\" size=\"6\" /> " +
                "<button name=\"operation\" value=\"partialrefund\">Partial refund</button></form>");
        }

        #endregion
    }
}
