using MelveVo.Plugin.Payments.NexiXPayPayment.Components;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Infrastructure;
using MelveVo.Plugin.Payments.NexiXPayPayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Payments.NexiXPayPayment;

/// <summary>
/// Nexi XPay hosted payment page payment method
/// </summary>
public class NexiXPayPaymentProcessor : BasePlugin, IPaymentMethod
{
    #region Fields

    private readonly INexiXPayPaymentManager _nexiXPayPaymentManager;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly LinkGenerator _linkGenerator;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly ISettingService _settingService;
    private readonly IWebHelper _webHelper;
    private readonly NexiXPayPaymentSettings _nexiXPayPaymentSettings;

    #endregion

    #region Ctor

    public NexiXPayPaymentProcessor(INexiXPayPaymentManager nexiXPayPaymentManager,
        IHttpContextAccessor httpContextAccessor,
        LinkGenerator linkGenerator,
        IOrderTotalCalculationService orderTotalCalculationService,
        ISettingService settingService,
        IWebHelper webHelper,
        NexiXPayPaymentSettings nexiXPayPaymentSettings)
    {
        _nexiXPayPaymentManager = nexiXPayPaymentManager;
        _httpContextAccessor = httpContextAccessor;
        _linkGenerator = linkGenerator;
        _orderTotalCalculationService = orderTotalCalculationService;
        _settingService = settingService;
        _webHelper = webHelper;
        _nexiXPayPaymentSettings = nexiXPayPaymentSettings;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Process a payment. The payment itself happens on the hosted payment page: the order is placed
    /// pending and PostProcessPaymentAsync sends the customer there. While an order ticket is issued the
    /// order is being placed from a payment already made (payment-first mode), so there is nothing to do.
    /// </summary>
    public Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        var result = new ProcessPaymentResult();
        if (NexiXPayOrderTicket.IsIssued(processPaymentRequest.OrderGuid))
            return Task.FromResult(result);

        result.NewPaymentStatus = PaymentStatus.Pending;
        return Task.FromResult(result);
    }

    /// <summary>
    /// Post process payment: redirect the customer to the redirect handler, which creates the hosted payment
    /// </summary>
    public Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        var httpContext = _httpContextAccessor.HttpContext;
        var url = _linkGenerator.GetPathByRouteValues(httpContext, NexiXPayDefaults.RedirectHandlerRoute,
            new { orderId = postProcessPaymentRequest.Order.Id });
        httpContext.Response.Redirect(url);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Gets the additional handling fee (fixed or percentage of the cart total, from the settings)
    /// </summary>
    public Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart) =>
        _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart,
            _nexiXPayPaymentSettings.AdditionalFee, _nexiXPayPaymentSettings.AdditionalFeePercentage);

    public Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest) =>
        _nexiXPayPaymentManager.CaptureAsync(capturePaymentRequest);

    public Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest) =>
        _nexiXPayPaymentManager.RefundAsync(refundPaymentRequest);

    public Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest) =>
        _nexiXPayPaymentManager.VoidAsync(voidPaymentRequest);

    public Type GetPublicViewComponent() => typeof(NexiXPayPaymentViewComponent);

    public override string GetConfigurationPageUrl() =>
        $"{_webHelper.GetStoreLocation()}Admin/NexiXPayPaymentSettings/Configure";

    /// <summary>
    /// Install the plugin: default settings and locale resources
    /// </summary>
    public override async Task InstallAsync()
    {
        await _settingService.SaveSettingAsync(new NexiXPayPaymentSettings
        {
            Platform = NexiXPayPlatform.XPay,
            UseSandbox = true,
            CreateOrderMode = CreateOrderMode.AfterResult,
            TransactMode = TransactMode.Immediate,
            PaymentService = "",
            SendCustomerInfo = true,
            Description = "Order payment",
            RedirectionTip = ""
        });

        await InstallLocaleResources.UpdateAsync();

        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin: settings and locale resources
    /// </summary>
    public override async Task UninstallAsync()
    {
        await _settingService.DeleteSettingAsync<NexiXPayPaymentSettings>();
        await InstallLocaleResources.DeleteAsync();

        await base.UninstallAsync();
    }

    #endregion

    #region Properties

    public bool SupportCapture => true;

    public bool SupportPartiallyRefund => true;

    public bool SupportRefund => true;

    public bool SupportVoid => true;

    #endregion
}
