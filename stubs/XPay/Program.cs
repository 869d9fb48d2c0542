// Stand-in for the Nexi XPay gateway: an in-memory server for the REST calls the plug-in makes
// (hosted payment creation, order status, captures, refunds, payment methods) and a plain
// hosted payment page with Pay, Decline and Cancel. It is not the real gateway.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using JsonOptions = Microsoft.AspNetCore.Http.Json.JsonOptions;

namespace XPay;

public class XPayProgram
{
    public const string ApiPrefix = "/api/phoenix-0.0/psp/api/v1";
    public const string NotificationClient = "XPayNotification";

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
        builder.Services.AddHttpClient(NotificationClient, c => c.Timeout = TimeSpan.FromSeconds(10));
        var app = builder.Build();
        // Orders, sessions, operations and stored idempotent replies live only in this in-memory
        // object, so they are lost when the process stops, unlike the real gateway, which keeps
        // its orders.
        var state = new GatewayState();
        var keys = app.Configuration.GetSection("XPay:ApiKeys").Get<List<ApiKeySetting>>() ?? [];
        var methods = app.Configuration.GetSection("XPay:PaymentMethods").Get<List<PaymentMethodSetting>>() ?? [];

        var api = app.MapGroup(ApiPrefix).AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            var key = keys.FirstOrDefault(k => k.Key == http.Request.Headers["X-Api-Key"].ToString());
            if (key == null)
                return Error(401, "UNAUTHORIZED", "Invalid or missing API key (X-Api-Key).");
            var correlationId = http.Request.Headers["Correlation-Id"].ToString();
            if (string.IsNullOrWhiteSpace(correlationId))
                return Error(400, "INVALID_REQUEST", "Correlation-Id header is missing.");
            http.Response.Headers["Correlation-Id"] = correlationId;
            http.Items[nameof(ApiKeySetting)] = key;
            if (!HttpMethods.IsPost(http.Request.Method) || http.Request.Path.Value!.EndsWith("/orders/hpp"))
                return await next(context);

            var idempotencyKey = http.Request.Headers["Idempotency-Key"].ToString();
            if (string.IsNullOrWhiteSpace(idempotencyKey))
                return Error(400, "INVALID_REQUEST", "Idempotency-Key header is missing.");
            lock (state)
                if (state.IdempotentReplies.TryGetValue(key.Key + "|" + idempotencyKey, out var earlier))
                    return Results.Json(earlier.Body, statusCode: earlier.Status);
            var result = await next(context);
            if (result is IStatusCodeHttpResult { StatusCode: var status } and IValueHttpResult { Value: { } body })
                lock (state)
                    state.IdempotentReplies[key.Key + "|" + idempotencyKey] = (status ?? 200, body);
            return result;
        });

        api.MapPost("/orders/hpp", (HttpContext http, JsonObject body) =>
        {
            var key = (ApiKeySetting)http.Items[nameof(ApiKeySetting)]!;
            var order = body["order"] as JsonObject;
            var session = body["paymentSession"] as JsonObject;
            var orderId = Text(order?["orderId"]);
            var currency = Text(order?["currency"])?.ToUpperInvariant();
            var amount = Text(session?["amount"]) ?? Text(order?["amount"]);
            var actionType = (Text(session?["actionType"]) ?? "PAY").ToUpperInvariant();
            var resultUrl = Text(session?["resultUrl"]);
            var cancelUrl = Text(session?["cancelUrl"]);
            if (orderId == null || currency == null || !IsMinorAmount(amount) ||
                actionType is not ("PAY" or "PREAUTH" or "VERIFY") || resultUrl == null || cancelUrl == null)
                return Error(400, "INVALID_REQUEST",
                    "order.orderId, order.currency, amount (minor units), paymentSession.actionType, resultUrl and cancelUrl are required.");

            var captureType = Text(session?["captureType"])?.ToUpperInvariant() ?? key.CaptureType.ToUpperInvariant();
            var hosted = new HostedOrder
            {
                ApiKey = key.Key,
                OrderId = orderId,
                Order = order,
                Currency = currency,
                Amount = long.Parse(amount!),
                ActionType = actionType,
                CaptureNow = actionType == "PAY" && captureType == "IMPLICIT",
                PaymentService = Text(session?["paymentService"])?.ToUpperInvariant(),
                ResultUrl = resultUrl,
                CancelUrl = cancelUrl,
                NotificationUrl = Text(session?["notificationUrl"]),
                SecurityToken = RandomId(),
                SessionId = RandomId()
            };
            lock (state)
            {
                if (!state.Orders.TryAdd(orderId, hosted))
                    return Error(400, "GW0024", $"Order with orderId '{orderId}' already exists.");
                state.Sessions[hosted.SessionId] = hosted;
            }

            return Results.Json(new
            {
                hostedPage = $"{http.Request.Scheme}://{http.Request.Host}/hpp/{hosted.SessionId}",
                securityToken = hosted.SecurityToken
            });
        });

        api.MapGet("/orders/{orderId}", (HttpContext http, string orderId) =>
        {
            lock (state)
            {
                if (!state.Orders.TryGetValue(orderId, out var order) || order.ApiKey != KeyOf(http))
                    return Error(404, "GW0007", $"Order '{orderId}' not found.");
                return Results.Json(new
                {
                    orderStatus = new
                    {
                        order = order.Order,
                        authorizedAmount = (order.Authorized - order.Voided).ToString(),
                        capturedAmount = order.Captured.ToString()
                    },
                    operations = order.Operations
                });
            }
        });

        api.MapPost("/operations/{operationId}/captures", (HttpContext http, string operationId, PostOperationRequest body) =>
            PostOperation(state, http, operationId, body, "CAPTURE"));
        api.MapPost("/operations/{operationId}/refunds", (HttpContext http, string operationId, PostOperationRequest body) =>
            PostOperation(state, http, operationId, body, "REFUND"));

        api.MapGet("/payment_methods", (HttpContext http) => Results.Json(new
        {
            paymentMethods = methods.Select(m => new
            {
                paymentMethod = m.PaymentMethod,
                circuit = m.Circuit,
                imageLink = $"{http.Request.Scheme}://{http.Request.Host}/images/{m.Circuit}.svg"
            })
        }));

        app.MapGet("/images/{circuit}.svg", (string circuit) => Results.Text(
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"80\" height=\"24\"><text x=\"4\" y=\"17\">{WebUtility.HtmlEncode(circuit)}</text></svg>",
            "image/svg+xml"));

        app.MapGet("/hpp/{sessionId}", (string sessionId) =>
        {
            HostedOrder order;
            lock (state)
                if (!state.Sessions.TryGetValue(sessionId, out order))
                    return Results.NotFound();
            var description = WebUtility.HtmlEncode(Text(order.Order?["description"]) ?? "");
            var circuits = methods.Where(m => order.PaymentService is null or "CARDS" ? m.PaymentMethod == "CARDS"
                    : m.Circuit == order.PaymentService)
                .Select(m => $"<option>{WebUtility.HtmlEncode(m.Circuit)}</option>");
            var html = new StringBuilder()
                .Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>XPay stand-in payment page</title></head><body>")
                .Append("<h1>XPay stand-in payment page</h1>")
                .Append($"<p>Order {WebUtility.HtmlEncode(order.OrderId)}: {description}</p>")
                .Append($"<p>Amount: <strong>{FormatAmount(order.Amount, order.Currency)} {WebUtility.HtmlEncode(order.Currency)}</strong> ({order.ActionType})</p>")
                .Append(order.Operations.Count > 0
                    ? "<p>This payment has already been processed.</p>"
                    : $"<form method=\"post\"><select name=\"circuit\">{string.Concat(circuits)}</select> " +
                      "<button name=\"action\" value=\"pay\">Pay</button> " +
                      "<button name=\"action\" value=\"decline\">Decline</button> " +
                      "<button name=\"action\" value=\"cancel\">Cancel</button></form>")
                .Append("</body></html>");
            return Results.Content(html.ToString(), "text/html; charset=utf-8");
        });

        // No card data is entered on this page: the pressed button alone decides between
        // authorization, decline and cancel, and the masked card digits and authorization code are
        // random numbers, whereas the real gateway's hosted page collects and authorizes an actual
        // payment instrument.
        app.MapPost("/hpp/{sessionId}", async (string sessionId, HttpRequest request, IHttpClientFactory clients,
            IOptions<JsonOptions> json, ILogger<XPayProgram> logger) =>
        {
            var form = await request.ReadFormAsync();
            HostedOrder order;
            Operation operation;
            lock (state)
            {
                if (!state.Sessions.TryGetValue(sessionId, out order))
                    return Results.NotFound();
                if (form["action"] == "cancel")
                    return Results.Redirect(order.CancelUrl);
                if (order.Operations.Count > 0)
                    return Results.Conflict("This payment has already been processed.");

                var paid = form["action"] == "pay";
                var method = methods.FirstOrDefault(m => m.Circuit == form["circuit"]) ?? methods.FirstOrDefault();
                operation = state.AddOperation(order, order.ActionType == "VERIFY" ? "CARD_VERIFICATION" : "AUTHORIZATION",
                    !paid ? "DECLINED" : order.CaptureNow || order.ActionType == "VERIFY" ? "EXECUTED" : "AUTHORIZED",
                    order.Amount);
                operation.PaymentMethod = method?.PaymentMethod;
                operation.PaymentCircuit = method?.Circuit;
                operation.PaymentInstrumentInfo = method?.PaymentMethod == "CARDS"
                    ? "***" + RandomNumberGenerator.GetInt32(10000).ToString("D4")
                    : null;
                if (paid)
                    operation.AdditionalData = new()
                        { ["authorizationCode"] = RandomNumberGenerator.GetInt32(1000000).ToString("D6") };
            }

            if (!string.IsNullOrWhiteSpace(order.NotificationUrl))
            {
                try
                {
                    var notification = new
                    {
                        eventId = Guid.NewGuid().ToString(),
                        eventTime = DateTime.UtcNow,
                        securityToken = order.SecurityToken,
                        operation
                    };
                    using var response = await clients.CreateClient(NotificationClient).PostAsync(order.NotificationUrl,
                        new StringContent(JsonSerializer.Serialize(notification, json.Value.SerializerOptions),
                            Encoding.UTF8, "application/json"));
                    logger.LogInformation("Notification for order {OrderId} to {Url}: HTTP {Status}", order.OrderId,
                        order.NotificationUrl, (int)response.StatusCode);
                }
                catch (Exception ex)
                {
                    logger.LogWarning("Notification for order {OrderId} to {Url} failed: {Message}", order.OrderId,
                        order.NotificationUrl, ex.Message);
                }
            }

            return Results.Redirect(order.ResultUrl);
        });

        return app;
    }

    private static IResult PostOperation(GatewayState state, HttpContext http, string operationId, PostOperationRequest body, string type)
    {
        lock (state)
        {
            if (state.FindOperation(KeyOf(http), operationId, out var order) is not { } target)
                return Error(404, "GW0042", $"Operation '{operationId}' not found.");

            var authorizationOpen = target.OperationType == "AUTHORIZATION" && target.OperationResult == "AUTHORIZED";
            long amount;
            if (!IsMinorAmount(body?.Amount) || (amount = long.Parse(body!.Amount)) <= 0)
                return Error(400, "INVALID_REQUEST", "amount must be a positive amount in minor units.");
            if (!string.Equals(body.Currency, order.Currency, StringComparison.OrdinalIgnoreCase))
                return Error(400, "INVALID_REQUEST", $"currency must be {order.Currency}.");

            var isPayment = target.OperationType is "AUTHORIZATION" or "CAPTURE" &&
                            target.OperationResult is "AUTHORIZED" or "EXECUTED";
            // A refund before any capture reverses (part of) the authorisation instead.
            if (type == "REFUND" && order.Captured == 0 && authorizationOpen)
                type = "VOID";
            var available = type switch
            {
                "CAPTURE" => authorizationOpen ? order.Authorized - order.Voided - order.Captured : 0,
                "REFUND" => isPayment ? order.Captured - order.Refunded : 0,
                _ => order.Authorized - order.Voided
            };
            if (amount > available)
                return Error(400, "GW0009",
                    $"Amount {amount} exceeds the amount available for {type.ToLowerInvariant()} ({Math.Max(available, 0)}).");

            var operation = state.AddOperation(order, type, "EXECUTED", amount);
            operation.PaymentMethod = target.PaymentMethod;
            operation.PaymentCircuit = target.PaymentCircuit;
            return Results.Json(new { operationId = operation.OperationId, operationTime = operation.OperationTime });
        }
    }

    /// <summary>The gateway's memory; callers lock it while they read or change it.</summary>
    private sealed class GatewayState
    {
        public readonly Dictionary<string, HostedOrder> Orders = new();
        public readonly Dictionary<string, HostedOrder> Sessions = new();
        public readonly Dictionary<string, HostedOrder> OperationOrders = new();
        public readonly Dictionary<string, (int Status, object Body)> IdempotentReplies = new();

        public Operation AddOperation(HostedOrder order, string type, string result, long amount)
        {
            var operation = new Operation
            {
                OrderId = order.OrderId,
                OperationId = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)),
                OperationType = type,
                OperationResult = result,
                OperationTime = DateTime.UtcNow,
                OperationAmount = amount.ToString(),
                OperationCurrency = order.Currency
            };
            order.Operations.Add(operation);
            OperationOrders[operation.OperationId] = order;
            return operation;
        }

        public Operation FindOperation(string apiKey, string operationId, out HostedOrder order) =>
            OperationOrders.TryGetValue(operationId, out order) && order.ApiKey == apiKey
                ? order.Operations.First(o => o.OperationId == operationId)
                : null;
    }

    private static string KeyOf(HttpContext http) => ((ApiKeySetting)http.Items[nameof(ApiKeySetting)]!).Key;

    private static IResult Error(int status, string code, string description) =>
        Results.Json(new { errors = new[] { new { code, description } } }, statusCode: status);

    private static string Text(JsonNode node) =>
        node is JsonValue value && !string.IsNullOrWhiteSpace(value.ToString()) ? value.ToString().Trim() : null;

    private static bool IsMinorAmount(string amount) =>
        !string.IsNullOrEmpty(amount) && amount.Length <= 18 && amount.All(char.IsAsciiDigit);

    private static string RandomId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static string FormatAmount(long minor, string currency)
    {
        var exponent = currency switch
        {
            "JPY" or "KRW" or "ISK" or "CLP" or "VND" or "HUF" => 0,
            "BHD" or "KWD" or "OMR" or "JOD" or "TND" or "LYD" or "IQD" => 3,
            _ => 2
        };
        return (minor / (decimal)Math.Pow(10, exponent)).ToString("F" + exponent,
            System.Globalization.CultureInfo.InvariantCulture);
    }

    private sealed class HostedOrder
    {
        public string ApiKey, OrderId, Currency, ActionType, PaymentService, SecurityToken, SessionId;
        public string ResultUrl, CancelUrl, NotificationUrl;
        public JsonObject Order;
        public long Amount;
        public bool CaptureNow;
        public List<Operation> Operations { get; } = [];

        private long Sum(string type, params string[] results) => Operations
            .Where(o => o.OperationType == type && results.Contains(o.OperationResult))
            .Sum(o => long.Parse(o.OperationAmount));

        public long Authorized => Sum("AUTHORIZATION", "AUTHORIZED", "EXECUTED");
        public long Voided => Sum("VOID", "EXECUTED");
        public long Captured => Sum("AUTHORIZATION", "EXECUTED") + Sum("CAPTURE", "EXECUTED");
        public long Refunded => Sum("REFUND", "EXECUTED");
    }

    public sealed class Operation
    {
        public string OrderId { get; set; }
        public string OperationId { get; set; }
        public string OperationType { get; set; }
        public string OperationResult { get; set; }
        public DateTime OperationTime { get; set; }
        public string PaymentMethod { get; set; }
        public string PaymentCircuit { get; set; }
        public string PaymentInstrumentInfo { get; set; }
        public string OperationAmount { get; set; }
        public string OperationCurrency { get; set; }
        public Dictionary<string, string> AdditionalData { get; set; }
    }

    public sealed record PostOperationRequest(string Amount, string Currency);

    public sealed class ApiKeySetting
    {
        public string Key { get; set; } = "";
        public string CaptureType { get; set; } = "";
    }

    public sealed class PaymentMethodSetting
    {
        public string PaymentMethod { get; set; } = "";
        public string Circuit { get; set; } = "";
    }
}
