// Stands in for nopCommerce (the host): orders and their notes, shopping carts and their totals, placing
// an order from the cart, and the payment-status transitions (offline, or through the payment method).
using System.Text.Json;
using System.Xml.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Payments;
using Nop.StandIn;

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task UpdateOrderAsync(Order order);
        Task InsertOrderNoteAsync(OrderNote orderNote);
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);
        Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);
        Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes);
        Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
            string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null, int quantity = 1,
            bool addRequiredProducts = true, int shoppingCartItemId = 0, bool getStandardWarnings = true, bool getAttributesWarnings = true,
            bool getGiftCardWarnings = true, bool getRequiredProductWarnings = true, bool getRentalWarnings = true);
    }

    public interface IOrderTotalCalculationService
    {
        /// <summary>Item prices × quantities, plus the fee of the customer's selected payment method when asked;
        /// the stand-in has no discounts.</summary>
        Task<(decimal? shoppingCartTotal, decimal discountAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart,
            bool usePaymentMethodAdditionalFee = true);

        /// <summary>A payment method's fee: the amount itself, or that percentage of the cart's item total.</summary>
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
    }

    public interface IOrderProcessingService
    {
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);
        /// <summary>Keeps the payment request of the current customer's checkout; null forgets it.</summary>
        Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest = null);
        Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);
        Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        bool CanMarkOrderAsAuthorized(Order order);
        Task MarkAsAuthorizedAsync(Order order);
        bool CanRefundOffline(Order order);
        Task RefundOfflineAsync(Order order);
        bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);
        Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);
        bool CanVoidOffline(Order order);
        Task VoidOfflineAsync(Order order);
        Task<IList<string>> CaptureAsync(Order order);
        Task<IList<string>> RefundAsync(Order order);
        Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);
        Task<IList<string>> VoidAsync(Order order);
    }

    public class PlaceOrderResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public Order PlacedOrder { get; set; }

        public void AddError(string error) => Errors.Add(error);
    }

    /// <summary>Named values shown with an order, kept in <see cref="Order.CustomValuesXml"/>.</summary>
    public class CustomValues : Dictionary<string, string>
    {
        /// <summary>Reads the values from the XML; every value of the stand-in is shown to the customer,
        /// so <paramref name="displayToCustomerOnly"/> drops none.</summary>
        public void FillByXml(string customValuesXml, bool displayToCustomerOnly = false)
        {
            if (string.IsNullOrWhiteSpace(customValuesXml))
                return;
            foreach (var value in XElement.Parse(customValuesXml).Elements("Value"))
                this[(string)value.Attribute("Name") ?? string.Empty] = value.Value;
        }

        public string SerializeToXml() =>
            new XElement("CustomValues", this.Select(v => new XElement("Value", new XAttribute("Name", v.Key), v.Value))).ToString(SaveOptions.DisableFormatting);
    }

    public class OrderService : IOrderService
    {
        private readonly NopStandInData _data;

        public OrderService(NopStandInData data)
        {
            _data = data;
        }

        public Task<Order> GetOrderByIdAsync(int orderId) => Task.FromResult(_data.GetById<Order>(orderId));

        public Task<Order> GetOrderByGuidAsync(Guid orderGuid) =>
            Task.FromResult(orderGuid == Guid.Empty ? null : _data.Query<Order>(o => o.OrderGuid == orderGuid).FirstOrDefault());

        public Task UpdateOrderAsync(Order order)
        {
            _data.Update(order);
            return Task.CompletedTask;
        }

        public Task InsertOrderNoteAsync(OrderNote orderNote)
        {
            if (orderNote.CreatedOnUtc == default)
                orderNote.CreatedOnUtc = DateTime.UtcNow;
            _data.Insert(orderNote);
            return Task.CompletedTask;
        }
    }

    public class ShoppingCartService : IShoppingCartService, IOrderTotalCalculationService
    {
        private readonly NopStandInData _data;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IPaymentPluginManager _paymentPluginManager;

        public ShoppingCartService(NopStandInData data, IGenericAttributeService genericAttributeService, IPaymentPluginManager paymentPluginManager)
        {
            _data = data;
            _genericAttributeService = genericAttributeService;
            _paymentPluginManager = paymentPluginManager;
        }

        internal decimal GetSubTotal(IList<ShoppingCartItem> cart) =>
            cart.Sum(item => (_data.GetById<Product>(item.ProductId)?.Price ?? decimal.Zero) * item.Quantity);

        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0) =>
            Task.FromResult(_data.Query<ShoppingCartItem>(i => i.CustomerId == customer?.Id
                && (shoppingCartType == null || i.ShoppingCartType == shoppingCartType)
                && (storeId == 0 || i.StoreId == storeId)));

        public Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart) =>
            Task.FromResult(shoppingCart.Any(item => _data.GetById<Product>(item.ProductId)?.IsShipEnabled == true));

        /// <summary>The stand-in has no checkout attributes: the cart itself must not be empty.</summary>
        public Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes)
        {
            IList<string> warnings = new List<string>();
            if (shoppingCart == null || !shoppingCart.Any())
                warnings.Add("Your shopping cart is empty.");
            return Task.FromResult(warnings);
        }

        /// <summary>The stand-in's products have no attributes, gift cards, required products or rentals:
        /// only the standard checks apply.</summary>
        public Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product,
            int storeId, string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null,
            int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0, bool getStandardWarnings = true,
            bool getAttributesWarnings = true, bool getGiftCardWarnings = true, bool getRequiredProductWarnings = true, bool getRentalWarnings = true)
        {
            IList<string> warnings = new List<string>();
            if (getStandardWarnings && product == null)
                warnings.Add("The product is not available.");
            if (getStandardWarnings && quantity <= 0)
                warnings.Add("The quantity should be positive.");
            return Task.FromResult(warnings);
        }

        public async Task<(decimal? shoppingCartTotal, decimal discountAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart,
            bool usePaymentMethodAdditionalFee = true)
        {
            // The total is only item prices plus the payment fee; nopCommerce also adds shipping
            // and tax to the cart total.
            var total = GetSubTotal(cart);
            if (usePaymentMethodAdditionalFee && cart.Any())
            {
                var customer = _data.GetById<Customer>(cart[0].CustomerId);
                var systemName = customer == null ? null
                    : await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, cart[0].StoreId);
                var paymentMethod = string.IsNullOrEmpty(systemName) ? null : await _paymentPluginManager.LoadPluginBySystemNameAsync(systemName);
                if (paymentMethod != null)
                    total += await paymentMethod.GetAdditionalHandlingFeeAsync(cart);
            }

            return (total, decimal.Zero);
        }

        public Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage) =>
            Task.FromResult(Math.Round(usePercentage ? GetSubTotal(cart) * fee / 100m : fee, 2, MidpointRounding.AwayFromZero));
    }

    public class OrderProcessingService : IOrderProcessingService
    {
        private const string ProcessPaymentRequestAttribute = "OrderPaymentInfo";

        private readonly NopStandInData _data;
        private readonly IWorkContext _workContext;
        private readonly IWebHelper _webHelper;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly ShoppingCartService _shoppingCartService;
        private readonly CurrencySettings _currencySettings;
        private readonly OrderSettings _orderSettings;

        public OrderProcessingService(NopStandInData data, IWorkContext workContext, IWebHelper webHelper,
            IGenericAttributeService genericAttributeService, IPaymentPluginManager paymentPluginManager,
            IShoppingCartService shoppingCartService, CurrencySettings currencySettings, OrderSettings orderSettings)
        {
            _data = data;
            _workContext = workContext;
            _webHelper = webHelper;
            _genericAttributeService = genericAttributeService;
            _paymentPluginManager = paymentPluginManager;
            _shoppingCartService = (ShoppingCartService)shoppingCartService;
            _currencySettings = currencySettings;
            _orderSettings = orderSettings;
        }

        private void AddNote(Order order, string note) =>
            _data.Insert(new OrderNote { OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow });

        private void SetStatus(Order order, PaymentStatus status, string note)
        {
            order.PaymentStatus = status;
            _data.Update(order);
            AddNote(order, note);
        }

        public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new PlaceOrderResult();
            var customer = _data.GetById<Customer>(processPaymentRequest.CustomerId);
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(processPaymentRequest.PaymentMethodSystemName);
            if (customer == null)
                result.AddError("The customer is not known.");
            else if (!cart.Any())
                result.AddError("The shopping cart is empty.");
            else if (!_paymentPluginManager.IsPluginActive(paymentMethod))
                result.AddError("The payment method is not active.");
            if (!result.Success)
                return result;

            if (processPaymentRequest.OrderGuid == Guid.Empty)
                processPaymentRequest.OrderGuid = Guid.NewGuid();
            // The order total here is the item prices plus the payment fee; nopCommerce also
            // counts shipping, tax and discounts when it totals the order.
            var orderTotal = _shoppingCartService.GetSubTotal(cart) + await paymentMethod.GetAdditionalHandlingFeeAsync(cart);

            // This stub always calls the payment method, and the request carries no order total;
            // nopCommerce first sets the request's total and, when that total is zero, skips the
            // payment method and gives the order the paid status.
            var paymentResult = await paymentMethod.ProcessPaymentAsync(processPaymentRequest);
            if (!paymentResult.Success)
            {
                foreach (var error in paymentResult.Errors)
                    result.AddError(error);
                return result;
            }

            var currency = await _workContext.GetWorkingCurrencyAsync();
            var primaryCurrency = _data.GetById<Currency>(_currencySettings.PrimaryStoreCurrencyId) ?? currency;
            var order = _data.Insert(new Order
            {
                OrderGuid = processPaymentRequest.OrderGuid,
                StoreId = processPaymentRequest.StoreId,
                CustomerId = customer.Id,
                BillingAddressId = customer.BillingAddressId ?? 0,
                ShippingAddressId = customer.ShippingAddressId,
                CustomerLanguageId = (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0,
                CustomerCurrencyCode = currency?.CurrencyCode,
                CurrencyRate = primaryCurrency?.Rate > 0 ? currency.Rate / primaryCurrency.Rate : decimal.One,
                CustomerIp = _webHelper.GetCurrentIpAddress(),
                OrderTotal = orderTotal,
                PaymentStatus = paymentResult.NewPaymentStatus,
                PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
                CreatedOnUtc = DateTime.UtcNow
            });
            order.CustomOrderNumber = order.Id.ToString();
            _data.Update(order);
            // Unlike nopCommerce, placing an order here publishes no order-placed event and sends
            // no notifications.
            AddNote(order, "Order placed");

            foreach (var item in cart)
            {
                _data.Insert(new OrderItem { OrderId = order.Id, ProductId = item.ProductId, Quantity = item.Quantity,
                    UnitPrice = _data.GetById<Product>(item.ProductId)?.Price ?? decimal.Zero });
                _data.Delete(item);
            }

            result.PlacedOrder = order;
            return result;
        }

        public async Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest = null)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            if (customer != null)
                await _genericAttributeService.SaveAttributeAsync(customer, ProcessPaymentRequestAttribute,
                    processPaymentRequest == null ? null : JsonSerializer.Serialize(processPaymentRequest));
        }

        public Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart) =>
            Task.FromResult(!cart.Any() || _shoppingCartService.GetSubTotal(cart) >= _orderSettings.MinOrderSubtotalAmount);

        public async Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart) =>
            !cart.Any() || (await _shoppingCartService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal >= _orderSettings.MinOrderTotalAmount;

        public bool CanMarkOrderAsPaid(Order order) => order.PaymentStatus is PaymentStatus.Pending or PaymentStatus.Authorized;

        /// <summary>
        /// The stub sets the paid status without calling CanMarkOrderAsPaid first; nopCommerce
        /// throws NopException when that check fails and also records when the order was paid.
        /// </summary>
        public Task MarkOrderAsPaidAsync(Order order)
        {
            SetStatus(order, PaymentStatus.Paid, "Order has been marked as paid");
            return Task.CompletedTask;
        }

        public bool CanMarkOrderAsAuthorized(Order order) => order.PaymentStatus == PaymentStatus.Pending;

        public Task MarkAsAuthorizedAsync(Order order)
        {
            SetStatus(order, PaymentStatus.Authorized, "Order has been marked as authorized");
            return Task.CompletedTask;
        }

        public bool CanRefundOffline(Order order) =>
            order.PaymentStatus == PaymentStatus.Paid && order.OrderTotal > decimal.Zero && order.RefundedAmount == decimal.Zero;

        /// <summary>
        /// No CanRefundOffline check runs here, and VoidOfflineAsync and
        /// PartiallyRefundOfflineAsync also skip their checks; nopCommerce throws NopException when
        /// the matching check fails.
        /// </summary>
        public Task RefundOfflineAsync(Order order)
        {
            order.RefundedAmount = order.OrderTotal;
            SetStatus(order, PaymentStatus.Refunded, $"Order has been marked as refunded. Amount = {order.OrderTotal}");
            return Task.CompletedTask;
        }

        public bool CanPartiallyRefundOffline(Order order, decimal amountToRefund) =>
            order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded
            && amountToRefund > decimal.Zero && order.RefundedAmount + amountToRefund <= order.OrderTotal;

        public Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund)
        {
            order.RefundedAmount += amountToRefund;
            SetStatus(order, order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded,
                $"Order has been marked as partially refunded. Amount = {amountToRefund}");
            return Task.CompletedTask;
        }

        public bool CanVoidOffline(Order order) => order.PaymentStatus == PaymentStatus.Authorized;

        public Task VoidOfflineAsync(Order order)
        {
            SetStatus(order, PaymentStatus.Voided, "Order has been marked as voided");
            return Task.CompletedTask;
        }

        private Task<IPaymentMethod> GetPaymentMethodAsync(Order order) =>
            _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);

        public async Task<bool> CanCaptureAsync(Order order) =>
            order.PaymentStatus == PaymentStatus.Authorized && (await GetPaymentMethodAsync(order))?.SupportCapture == true;

        public async Task<bool> CanRefundAsync(Order order) =>
            CanRefundOffline(order) && (await GetPaymentMethodAsync(order))?.SupportRefund == true;

        public async Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund) =>
            CanPartiallyRefundOffline(order, amountToRefund) && (await GetPaymentMethodAsync(order))?.SupportPartiallyRefund == true;

        public async Task<bool> CanVoidAsync(Order order) =>
            order.PaymentStatus == PaymentStatus.Authorized && (await GetPaymentMethodAsync(order))?.SupportVoid == true;

        /// <summary>Applies a payment method's result to the order as the method left it; notes the errors otherwise.</summary>
        private IList<string> Apply(Order order, PaymentResult result, string action, string done, Action<Order> onSuccess)
        {
            var current = _data.GetById<Order>(order.Id);
            if (!result.Success)
            {
                AddNote(current, $"Unable to {action} order. {string.Join(". ", result.Errors)}");
                return result.Errors;
            }

            onSuccess(current);
            SetStatus(current, result.NewPaymentStatus, $"Order has been {done}");
            return result.Errors;
        }

        public async Task<IList<string>> CaptureAsync(Order order)
        {
            if (!await CanCaptureAsync(order))
                throw new NopException("Cannot do capture for order.");
            // An exception from the payment method propagates to the caller in this stub, and the
            // same holds for refund, partial refund and void; nopCommerce catches it and returns
            // its message in the error list.
            var result = await (await GetPaymentMethodAsync(order)).CaptureAsync(new CapturePaymentRequest { Order = order });
            return Apply(order, result, "capture", "captured", current =>
            {
                current.CaptureTransactionId = result.CaptureTransactionId;
                current.CaptureTransactionResult = result.CaptureTransactionResult;
            });
        }

        public async Task<IList<string>> RefundAsync(Order order)
        {
            if (!await CanRefundAsync(order))
                throw new NopException("Cannot do refund for order.");
            var amount = order.OrderTotal;
            var result = await (await GetPaymentMethodAsync(order)).RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amount });
            return Apply(order, result, "refund", "refunded", current => current.RefundedAmount += amount);
        }

        public async Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund)
        {
            if (!await CanPartiallyRefundAsync(order, amountToRefund))
                throw new NopException("Cannot do partial refund for order.");
            var result = await (await GetPaymentMethodAsync(order)).RefundAsync(new RefundPaymentRequest
            {
                Order = order,
                AmountToRefund = amountToRefund,
                IsPartialRefund = true
            });
            return Apply(order, result, "partially refund", "partially refunded", current => current.RefundedAmount += amountToRefund);
        }

        public async Task<IList<string>> VoidAsync(Order order)
        {
            if (!await CanVoidAsync(order))
                throw new NopException("Cannot do void for order.");
            var result = await (await GetPaymentMethodAsync(order)).VoidAsync(new VoidPaymentRequest { Order = order });
            return Apply(order, result, "void", "voided", _ => { });
        }
    }
}
