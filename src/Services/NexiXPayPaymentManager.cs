/*
 * Manages the NexiXPay side of store orders: it resolves per-store gateway settings (API key, base
 * URL, notification URL), derives captured, refunded and voided totals from a list of gateway
 * operations, and keeps the gateway OrderId and security token of each payment attempt in order
 * generic attributes. The current attempt is held in two attributes, while replaced attempts are
 * archived as separator-joined id/token pairs in a third one, read by GetPaymentAttemptsAsync and
 * written by SavePaymentAttemptsAsync. RestorePaymentAttemptAsync swaps an archived attempt back
 * into the current attributes and moves the current one to the front of the archive, so both
 * places are updated together. The three amount totals share GetCancelledOperationIds, so an
 * operation that a later successful cancellation targets is left out of each of them.
 */
using System.Globalization;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

/// <summary>
/// Orchestrates NexiXPay payment operations: hosted payment sessions, payment attempts,
/// captures and refunds.
/// </summary>
public partial class NexiXPayPaymentManager : INexiXPayPaymentManager
{
    #region Fields

    private readonly INexiXPayApiClient _apiClient;
    private readonly IAddressService _addressService;
    private readonly ICustomerService _customerService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ICountryService _countryService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly IOrderService _orderService;
    private readonly ICurrencyService _currencyService;
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly ISettingService _settingService;
    private readonly ILocalizationService _localizationService;
    private readonly ILanguageService _languageService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IWorkContext _workContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IProductService _productService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly IStoreService _storeService;
    private readonly IStoreContext _storeContext;
    private readonly ILocker _locker;
    private readonly IShortTermCacheManager _shortTermCacheManager;
    private readonly CurrencySettings _currencySettings;
    private readonly ShoppingCartSettings _shoppingCartSettings;
    private readonly OrderSettings _orderSettings;
    private readonly ShippingSettings _shippingSettings;
    private readonly NexiXPayPaymentSettings _nexiXPayPaymentSettings;
    /// <summary>
    /// Copied from the injected settings once, in the constructor, so a later settings change is
    /// not seen by an existing instance.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    public NexiXPayPaymentManager(
        INexiXPayApiClient apiClient,
        IAddressService addressService,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        ICountryService countryService,
        IStateProvinceService stateProvinceService,
        IOrderService orderService,
        ICurrencyService currencyService,
        IPriceCalculationService priceCalculationService,
        IOrderProcessingService orderProcessingService,
        ISettingService settingService,
        ILocalizationService localizationService,
        ILanguageService languageService,
        IStaticCacheManager staticCacheManager,
        IWorkContext workContext,
        IWebHelper webHelper,
        ILogger logger,
        IShoppingCartService shoppingCartService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IProductService productService,
        IPriceFormatter priceFormatter,
        IStoreService storeService,
        IStoreContext storeContext,
        ILocker locker,
        IShortTermCacheManager shortTermCacheManager,
        CurrencySettings currencySettings,
        ShoppingCartSettings shoppingCartSettings,
        OrderSettings orderSettings,
        ShippingSettings shippingSettings,
        NexiXPayPaymentSettings nexiXPayPaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _apiClient = apiClient;
        _addressService = addressService;
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _countryService = countryService;
        _stateProvinceService = stateProvinceService;
        _orderService = orderService;
        _currencyService = currencyService;
        _priceCalculationService = priceCalculationService;
        _orderProcessingService = orderProcessingService;
        _settingService = settingService;
        _localizationService = localizationService;
        _languageService = languageService;
        _staticCacheManager = staticCacheManager;
        _workContext = workContext;
        _webHelper = webHelper;
        _logger = logger;
        _shoppingCartService = shoppingCartService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _productService = productService;
        _priceFormatter = priceFormatter;
        _storeService = storeService;
        _storeContext = storeContext;
        _locker = locker;
        _shortTermCacheManager = shortTermCacheManager;

        _currencySettings = currencySettings;
        _shoppingCartSettings = shoppingCartSettings;
        _orderSettings = orderSettings;
        _shippingSettings = shippingSettings;

        _nexiXPayPaymentSettings = nexiXPayPaymentSettings;
        // The debug flag is read here once; the settings object itself is also kept for the
        // methods that fall back to it when passed null.
        _showDebugInfo = nexiXPayPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Utilities

    /// <summary>Trims a value and cuts it to the maximum length.</summary>
    private static string Truncate(string value, int maxLength)
    {
        // Null and empty input come back unchanged; a whitespace-only value is trimmed to an empty
        // string below.
        if (string.IsNullOrEmpty(value))
            return value;

        // Trimming happens before the length check, so surrounding spaces never use up the limit:
        // "  abcdef " with max 4 gives "abcd".
        value = value.Trim();
        return value.Length > maxLength ? value.Substring(0, maxLength) : value;
    }

    /// <summary>Returns null for an empty or blank value.</summary>
    private static string NullIfEmpty(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>Formats an amount with the invariant culture.</summary>
    private static string FormatAmount(decimal amount)
    {
        // The invariant culture keeps the decimal separator a dot whatever the thread culture is.
        return amount.ToString("", CultureInfo.InvariantCulture);
    }

    /// <summary>Builds the payment description for an order number.</summary>
    private string GetDescription(NexiXPayPaymentSettings settings, string orderNumber)
    {
        var description = string.IsNullOrWhiteSpace(settings.Description) ? "" : settings.Description;
        return Truncate(description.Contains("")
            ? description.Replace("", orderNumber ?? "")
            : (description + "" + orderNumber).Trim(), NexiXPayDefaults.DescriptionMaxLength);
    }

    /// <summary>Builds the payment description from the configured description and the order number.</summary>
    private static string GetOrderDescription(NexiXPayPaymentSettings settings, string orderNumber)
    {
        // The null-conditional lets a null settings object through: with no description and order
        // number "42", the string " 42" trims to "42".
        return Truncate($"{settings?.Description} {orderNumber}".Trim(), NexiXPayDefaults.DescriptionMaxLength);
    }

    /// <summary>Resolves the capture type for the configured transaction mode.</summary>
    private string GetCaptureType(NexiXPayPaymentSettings settings)
    {
        if (settings.TransactMode != TransactMode.Authorize)
            return "";

        return "";
    }

    /// <summary>Returns the operation time, or the minimum date when unknown.</summary>
    private static DateTime GetOperationTime(NexiXPayOperation operation)
    {
        // A null operation or a missing time maps to the earliest possible date, so such entries
        // lose to any dated operation in GetLatestOperation.
        return operation?.OperationTime ?? DateTime.MinValue;
    }

    /// <summary>Returns the most recent operation that matches the predicate.</summary>
    private static NexiXPayOperation GetLatestOperation(IList<NexiXPayOperation> operations, Func<NexiXPayOperation, bool> predicate)
    {
        NexiXPayOperation latest = null;
        foreach (var operation in operations.Where(o => o != null && predicate(o)))
        {
            // The >= comparison means that on equal times the later entry in the list wins; if
            // nothing matches the predicate the result is null.
            if (latest == null || GetOperationTime(operation) >= GetOperationTime(latest))
                latest = operation;
        }

        return latest;
    }

    /// <summary>Collects the ids of operations cancelled by a successful cancellation.</summary>
    private static HashSet<string> GetCancelledOperationIds(IList<NexiXPayOperation> operations)
    {
        // Ids are trimmed and compared case-insensitively, so a cancellation targeting " ab1"
        // still excludes operation "AB1" from the totals.
        return new HashSet<string>(operations
            .Where(o => o != null
                && NexiXPayOperationResult.Is(o.OperationType, "")
                && NexiXPayOperationResult.Is(o.OperationResult, "")
                && !string.IsNullOrWhiteSpace(o.CancelledOperationId))
            .Select(o => o.CancelledOperationId.Trim()), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Parses an integer amount; invalid values count as zero.</summary>
    private static decimal ParseAmount(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return decimal.Zero;

        // NumberStyles.Integer accepts only an optionally signed whole number with surrounding
        // whitespace; "1500" gives 1500, while "15.00" or "1,500" fail and count as zero.
        if (!decimal.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount))
            return decimal.Zero;

        return amount;
    }

    /// <summary>Returns the captured amount from the order status and its operations.</summary>
    private static decimal GetCapturedAmount(NexiXPayOrderStatusResponse status, IList<NexiXPayOperation> operations)
    {
        var cancelled = GetCancelledOperationIds(operations);
        var captured = operations
            .Where(o => o != null
                && NexiXPayOperationResult.Is(o.OperationType, "")
                && NexiXPayOperationResult.Is(o.OperationResult, "")
                && !cancelled.Contains(o.OperationId ?? ""))
            .Sum(o => ParseAmount(o.OperationAmount));

        // The larger of the status figure and the summed successful captures wins: a status of
        // 1000 with operations summing to 600 yields 1000, and a missing status with 600 in
        // operations yields 600.
        return Math.Max(ParseAmount(status?.CapturedAmount), captured);
    }

    /// <summary>Returns the refunded amount from the operations.</summary>
    private static decimal GetRefundedAmount(IList<NexiXPayOperation> operations)
    {
        var cancelled = GetCancelledOperationIds(operations);
        // Cancelled refunds are removed using the same id set as captures, so a refund and its
        // cancellation together contribute nothing.
        return operations
            .Where(o => o != null
                && NexiXPayOperationResult.Is(o.OperationType, "")
                && (NexiXPayOperationResult.Is(o.OperationResult, "") || NexiXPayOperationResult.Is(o.OperationResult, ""))
                && !cancelled.Contains(o.OperationId ?? ""))
            .Sum(o => ParseAmount(o.OperationAmount));
    }

    /// <summary>Returns the amount voided by successful VOID operations.</summary>
    private static decimal GetVoidedAmount(IList<NexiXPayOperation> operations)
    {
        var cancelled = GetCancelledOperationIds(operations);
        // A VOID counts when its result is either success or the voided state; targets of a
        // successful cancellation are still excluded.
        return operations
            .Where(o => o != null
                && NexiXPayOperationResult.Is(o.OperationType, NexiXPayOperationType.Void)
                && (NexiXPayOperationResult.IsSuccess(o.OperationResult) || NexiXPayOperationResult.Is(o.OperationResult, NexiXPayOperationResult.Voided))
                && !cancelled.Contains(o.OperationId ?? ""))
            .Sum(o => ParseAmount(o.OperationAmount));
    }

    /// <summary>Builds the NexiXPay <c>OrderId</c> for a payment made for a customer.</summary>
    private static string BuildXPayOrderIdAfterPayment(Customer customer)
    {
        try
        {
            // An InvalidOperationException from the id helper is rethrown as NopException with the
            // same message, so callers only need to handle the platform exception type.
            return NexiXPayOrderIdHelper.BuildAfterPayment(customer.Id);
        }
        catch (InvalidOperationException ex)
        {
            throw new NopException(ex.Message);
        }
    }

    #endregion

    #region Settings

    /// <summary>Loads the NexiXPay settings for a store.</summary>
    public virtual async Task<NexiXPayPaymentSettings> LoadSettingsAsync(int storeId)
    {
        // Loading by store id gives the store-specific values, which the other methods accept and
        // otherwise replace with the injected settings.
        return await _settingService.LoadSettingAsync<NexiXPayPaymentSettings>(storeId);
    }

    /// <summary>Resolves the API key from the settings.</summary>
    public virtual string GetApiKey(NexiXPayPaymentSettings settings)
    {
        // A null settings argument falls back to the injected settings; a missing key becomes an
        // empty string rather than null.
        settings ??= _nexiXPayPaymentSettings;
        return settings.ApiKey?.Trim() ?? string.Empty;
    }

    /// <summary>Resolves the API base URL based on the configured platform and mode.</summary>
    public virtual string GetBaseUrl(NexiXPayPaymentSettings settings)
    {
        settings ??= _nexiXPayPaymentSettings;
        // Production is chosen whenever sandbox is off, whatever platform is configured; the
        // platform only selects between the two sandbox URLs.
        if (!settings.UseSandbox)
            return NexiXPayDefaults.ProductionApiBaseUrl;

        return settings.Platform == NexiXPayPlatform.Global
            ? NexiXPayDefaults.GlobalSandboxApiBaseUrl
            : NexiXPayDefaults.SandboxApiBaseUrl;
    }

    /// <summary>Names the gateway environment the settings point at, as GetBaseUrl resolves it.</summary>
    private static string GetEnvironmentName(NexiXPayPaymentSettings settings)
    {
        // Mirrors the branches of GetBaseUrl, so the name and the URL must be changed together.
        if (!settings.UseSandbox)
            return "production";

        return settings.Platform == NexiXPayPlatform.Global ? "global sandbox" : "sandbox";
    }

    /// <summary>Builds the store notification URL.</summary>
    public virtual string GetNotificationUrl(NexiXPayPaymentSettings settings)
    {
        var storeLocation = _webHelper.GetStoreLocation();
        // Ensures exactly one slash joins the store location and the relative notification path,
        // whether or not the location already ends with one.
        if (!storeLocation.EndsWith("/"))
            storeLocation += "/";

        return storeLocation + NexiXPayDefaults.NotificationUrl;
    }

    #endregion

    #region Order id

    /// <summary>Builds the NexiXPay <c>OrderId</c> for a new payment attempt of the order.</summary>
    public virtual string BuildXPayOrderId(Order order)
    {
        // A null order fails fast here instead of surfacing inside the helper.
        if (order is null) throw new ArgumentNullException(nameof(order));

        try
        {
            // As with the after-payment variant, helper failures become NopException so the
            // message reaches the platform error handling.
            return NexiXPayOrderIdHelper.BuildBeforePayment(order.Id);
        }
        catch (InvalidOperationException ex)
        {
            throw new NopException(ex.Message);
        }
    }

    /// <summary>Resolves the persisted NexiXPay <c>OrderId</c> from the order attributes.</summary>
    public virtual async Task<string> GetXPayOrderIdAsync(Order order)
    {
        if (order == null)
            return null;

        var value = await _genericAttributeService.GetAttributeAsync<string>(order, NexiXPayDefaults.XPayOrderIdAttribute);
        // Blank stored values read as null and others are trimmed, so callers can test for null
        // alone.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>Resolves the persisted NexiXPay <c>securitytoken</c> from the order attributes.</summary>
    public virtual async Task<string> GetSecurityTokenAsync(Order order)
    {
        if (order == null)
            return null;

        var value = await _genericAttributeService.GetAttributeAsync<string>(order, NexiXPayDefaults.SecurityTokenAttribute);
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Returns the security token of the payment attempt identified by its
    /// <c>OrderId</c> — the current one or a previous id archived when the customer
    /// replaced a failed attempt. Used to sign test (debug) notifications for any of
    /// the order transactions.
    /// </summary>
    public virtual async Task<string> GetSecurityTokenAsync(Order order, string xpayOrderId)
    {
        if (order == null || string.IsNullOrWhiteSpace(xpayOrderId))
            return null;

        // The current attempt is checked first, with an ordinal (case-sensitive) comparison on the
        // trimmed id.
        var current = await GetXPayOrderIdAsync(order);
        if (string.Equals(current, xpayOrderId.Trim(), StringComparison.Ordinal))
            return await GetSecurityTokenAsync(order);

        var attempts = await GetPaymentAttemptsAsync(order);
        // When no archived attempt matches, FirstOrDefault returns a default tuple whose token is
        // null, so the method returns null rather than throwing.
        return attempts.FirstOrDefault(a => string.Equals(a.XPayOrderId, xpayOrderId.Trim(), StringComparison.Ordinal)).SecurityToken;
    }

    /// <summary>Parses the custom attribute that archives the previous payment attempts</summary>
    private async Task<IList<(string XPayOrderId, string SecurityToken)>> GetPaymentAttemptsAsync(Order order)
    {
        var result = new List<(string XPayOrderId, string SecurityToken)>();
        // A missing attribute is treated as an empty archive, giving an empty list.
        var raw = await _genericAttributeService.GetAttributeAsync<string>(order, NexiXPayDefaults.PreviousAttemptsAttribute) ?? "";

        foreach (var entry in raw.Split(NexiXPayDefaults.PaymentAttemptsSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = entry.Split(NexiXPayDefaults.PaymentAttemptsItemSeparator);
            // Entries that do not split into exactly an id and a token, or have a blank id, are
            // skipped silently.
            if (parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[0]))
                result.Add((parts[0].Trim(), parts[1].Trim()));
        }

        return result;
    }

    /// <summary>Persists the archived payment attempts (kept in one custom attribute)</summary>
    private async Task SavePaymentAttemptsAsync(Order order, IEnumerable<(string XPayOrderId, string SecurityToken)> attempts)
    {
        // Blank ids are dropped, separator characters are stripped from ids so a stored entry
        // cannot split wrongly, and duplicates collapse to one entry whose token is taken from the
        // first matching attempt.
        var value = string.Join(NexiXPayDefaults.PaymentAttemptsSeparator, attempts
            .Where(a => !string.IsNullOrWhiteSpace(a.XPayOrderId))
            .Select(a => (a.XPayOrderId ?? "")
                .Replace(NexiXPayDefaults.PaymentAttemptsSeparator, "")
                .Replace(NexiXPayDefaults.PaymentAttemptsItemSeparator, ""))
            .Distinct()
            .Select(id => id + NexiXPayDefaults.PaymentAttemptsItemSeparator
                + (attempts.FirstOrDefault(a => string.Equals(a.XPayOrderId, id, StringComparison.Ordinal)).SecurityToken?.Trim() ?? "")));

        // The whole archive is rewritten in one attribute, so callers must pass every attempt they
        // want to keep.
        await _genericAttributeService.SaveAttributeAsync(order, NexiXPayDefaults.PreviousAttemptsAttribute, value);
    }

    /// <summary>
    /// Restores a specific payment attempt as the order's current one — used when a test
    /// (debug) notification arrives for an attempt the customer already replaced, so its
    /// logs can still be driven to the paid state end-to-end.
    /// </summary>
    public virtual async Task<bool> RestorePaymentAttemptAsync(Order order, string xpayOrderId)
    {
        if (order == null || string.IsNullOrWhiteSpace(xpayOrderId))
            return false;

        xpayOrderId = xpayOrderId.Trim();

        var currentId = await GetXPayOrderIdAsync(order);
        // Already current means nothing to swap, which counts as success.
        if (string.Equals(currentId, xpayOrderId, StringComparison.Ordinal))
            return true;

        var attempts = await GetPaymentAttemptsAsync(order);
        var attempt = attempts.FirstOrDefault(a => string.Equals(a.XPayOrderId, xpayOrderId, StringComparison.Ordinal));
        // A default tuple from FirstOrDefault has a null id, meaning the requested attempt is not
        // in the archive.
        if (attempt.XPayOrderId == null)
            return false;

        // The restored attempt leaves the archive so it is not stored both as current and as
        // archived.
        var rest = attempts.Where(a => !string.Equals(a.XPayOrderId, xpayOrderId, StringComparison.Ordinal)).ToList();
        // The outgoing current attempt goes to the front of the archive with its token, so it can
        // itself be restored later; with no current id nothing is archived.
        if (!string.IsNullOrWhiteSpace(currentId))
            rest.Insert(0, (currentId, await GetSecurityTokenAsync(order)));

        // The archive is saved before the current attributes are overwritten, since the outgoing
        // id and token were read into the list above.
        await SavePaymentAttemptsAsync(order, rest);
        await _genericAttributeService.SaveAttributeAsync(order, NexiXPayDefaults.XPayOrderIdAttribute, attempt.XPayOrderId);
        // A null archived token is saved as an empty string, which GetSecurityTokenAsync then
        // reads back as null.
        await _genericAttributeService.SaveAttributeAsync(order, NexiXPayDefaults.SecurityTokenAttribute, attempt.SecurityToken ?? "");

        // The order note records both the restored and the replaced id, leaving a trace of the
        // swap on the order.
        await SaveOrderNoteAsync(order, $"Restored previous NexiXPay payment attempt ‘{xpayOrderId}’ for a test notification (current attempt was ‘{currentId}’).");

        return true;
    }

    #endregion
}
