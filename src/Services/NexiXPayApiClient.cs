/*
 * Sends authenticated JSON requests to the XPay REST API to create hosted payments, look up orders
 * and operations, capture, refund or cancel operations, and list payment methods. Each public
 * method builds a relative path, escaping any id through EncodeId, and an optional body, then
 * hands both to SendAsync. SendAsync checks the key, resolves the base URL, adds the headers,
 * applies a timeout and deserializes the reply. It turns HTTP error statuses, transport failures
 * and unreadable replies into NexiXPayException. Debug traces, with the API key masked, go to the
 * ZENDATRALogger only when the debug flag read at construction is set.
 */
using System.Net.Http.Headers;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain.Api;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Http;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Services;

public class NexiXPayApiClient : INexiXPayApiClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger _logger;
    /// <summary>
    /// Copied from the settings once in the constructor, so this instance keeps the value it was
    /// built with.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;
  
    /// <summary>
    /// Used both to serialize request bodies and to read success responses. Null properties are
    /// left out of the JSON rather than sent as null.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        DateFormatHandling = DateFormatHandling.IsoDateFormat,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc
    };

    public NexiXPayApiClient(
        IHttpClientFactory httpClientFactory,
        ILogger logger,
        NexiXPayPaymentSettings nexiXPayPaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _showDebugInfo = nexiXPayPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Returns a completed task when tracing is off, so callers can always await it.
    /// </summary>
    private Task TraceAsync(string message)
    {
        return _showDebugInfo && _zendatraLogger != null
            ? _zendatraLogger.LogMessageAsync(message)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Shows the first and last four characters only when the secret is longer than nine. For
    /// example, the 12-character "abcdefghijkl" becomes "abcd***ijkl", while any value of nine
    /// characters or fewer becomes "***".
    /// </summary>
    private static string MaskSecret(string secret)
    {
        if (string.IsNullOrEmpty(secret)) return "(empty)";
        return secret.Length <= 9 ? "***" : $"{secret[..4]}***{secret[^4..]}";
    }

    /// <summary>
    /// Fails with a 401-coded exception before any URL is built or any request is traced or sent.
    /// </summary>
    private static void RequireConfiguration(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new NexiXPayException(401, null, "XPay API key is not configured.", null);
    }

    /// <summary>
    /// Trims the id and then percent-escapes it, so it stays a single path segment. For example,
    /// "ab/c " becomes "ab%2Fc". A blank id throws a 400-coded exception before any request is
    /// made.
    /// </summary>
    private static string EncodeId(string id, string name)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new NexiXPayException(400, null, $"XPay {name} is missing.", null);
        return Uri.EscapeDataString(id.Trim());
    }

    public virtual async Task<NexiXPayHppResponse> CreateHostedPaymentAsync(NexiXPayCreateHppRequest request,
        string apiKey, string baseUrl)
    {
        // Unlike the other calls, a hosted payment needs a body. Without this guard the POST would
        // go out empty.
        if (request == null) throw new ArgumentNullException(nameof(request));
        return await SendAsync<NexiXPayHppResponse>(HttpMethod.Post, NexiXPayDefaults.OrderHppPath, request, apiKey,
            baseUrl);
    }

    public virtual async Task<NexiXPayOrderStatusResponse> GetOrderAsync(string xpayOrderId, string apiKey, string baseUrl)
    {
        return await SendAsync<NexiXPayOrderStatusResponse>(HttpMethod.Get,
            $"{NexiXPayDefaults.OrderStatusPath}/{EncodeId(xpayOrderId, "order id")}", null, apiKey, baseUrl);
    }

    public virtual async Task<NexiXPayOperation> GetOperationAsync(string operationId, string apiKey, string baseUrl)
    {
        return await SendAsync<NexiXPayOperation>(HttpMethod.Get,
            $"{NexiXPayDefaults.OperationInfoPath}/{EncodeId(operationId, "operation id")}", null, apiKey, baseUrl);
    }

    public virtual async Task<NexiXPayPostOperationResponse> CaptureAsync(string operationId, string amountMinor,
        string currency, string description, string apiKey, string baseUrl)
    {
        // A null currency becomes an empty string, so it is still sent instead of being dropped by
        // the null-ignoring settings. The amount is passed through unchanged as a minor-unit
        // string.
        var body = new NexiXPayPostOperationRequest
        {
            Amount = amountMinor,
            Currency = (currency ?? "").ToUpperInvariant(),
            Description = Truncate(description, NexiXPayDefaults.DescriptionMaxLength)
        };
        // Passing true makes SendAsync create a new Idempotency-Key inside each call, so two
        // separate calls never share a key.
        return await SendAsync<NexiXPayPostOperationResponse>(HttpMethod.Post,
            $"{NexiXPayDefaults.OperationPath}/{EncodeId(operationId, "operation id")}{NexiXPayDefaults.CapturePath}",
            body, apiKey, baseUrl, true);
    }

    public virtual async Task<NexiXPayPostOperationResponse> RefundAsync(string operationId, string amountMinor,
        string currency, string description, string apiKey, string baseUrl)
    {
        var body = new NexiXPayPostOperationRequest
        {
            Amount = amountMinor,
            Currency = (currency ?? "").ToUpperInvariant(),
            Description = Truncate(description, NexiXPayDefaults.DescriptionMaxLength)
        };
        return await SendAsync<NexiXPayPostOperationResponse>(HttpMethod.Post,
            $"{NexiXPayDefaults.OperationPath}/{EncodeId(operationId, "operation id")}{NexiXPayDefaults.RefundPath}",
            body, apiKey, baseUrl, true);
    }

    public virtual async Task<NexiXPayPostOperationResponse> CancelAsync(string operationId, string description, string apiKey,
        string baseUrl)
    {
        var body = new NexiXPayCancelRequest
        {
            Description = Truncate(description, NexiXPayDefaults.DescriptionMaxLength)
        };
        return await SendAsync<NexiXPayPostOperationResponse>(HttpMethod.Post,
            $"{NexiXPayDefaults.OperationPath}/{EncodeId(operationId, "operation id")}{NexiXPayDefaults.CancelPath}",
            body, apiKey, baseUrl, true);
    }

    public virtual async Task<IList<NexiXPayPaymentMethod>> GetPaymentMethodsAsync(string apiKey, string baseUrl)
    {
        var response = await SendAsync<NexiXPayPaymentMethodsResponse>(HttpMethod.Get,
            NexiXPayDefaults.PaymentMethodsPath, null, apiKey, baseUrl);
        // An empty response body makes SendAsync return null, which becomes an empty list here, so
        // callers never receive null.
        return response?.PaymentMethods ?? new List<NexiXPayPaymentMethod>();
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string relativeUrl, object body, string apiKey,
        string baseUrl, bool idempotent = false)
    {
        RequireConfiguration(apiKey);

        // A blank base URL falls back to the sandbox endpoint.
        if (string.IsNullOrWhiteSpace(baseUrl))
            baseUrl = NexiXPayDefaults.SandboxApiBaseUrl;
        // Trimming the trailing '/' keeps a base that ends in a slash from producing a double
        // slash before the API prefix.
        var url = $"{baseUrl.TrimEnd('/')}{NexiXPayDefaults.ApiPrefix}{relativeUrl}";

        var json = body != null ? JsonConvert.SerializeObject(body, JsonSettings) : null;
        // A fresh id for every call. It appears in the request, response and failure traces, so
        // those lines can be matched.
        var requestId = Guid.NewGuid().ToString();
        var idempotencyKey = idempotent ? Guid.NewGuid().ToString() : null;

        await TraceAsync($"{method} {url} key={MaskSecret(apiKey)} Request-Id={requestId}" +
                         (idempotencyKey != null ? $" Idempotency-Key={idempotencyKey}" : "") +
                         $"{Environment.NewLine}{json}");

        // Declared outside the try so they can be assigned inside it and read after the catch
        // blocks.
        int statusCode;
        string responseContent;
        try
        {
            var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);

            using var request = new HttpRequestMessage(method, url);
            // The key is trimmed before it is sent. TryAddWithoutValidation adds the custom
            // headers without .NET header-format checks.
            request.Headers.TryAddWithoutValidation(NexiXPayDefaults.ApiKeyHeader, apiKey.Trim());
            request.Headers.TryAddWithoutValidation(NexiXPayDefaults.RequestIdHeader, requestId);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(MimeTypes.ApplicationJson));
            request.Headers.TryAddWithoutValidation(NexiXPayDefaults.UserAgentHeader, NexiXPayDefaults.UserAgent);

            if (idempotencyKey != null)
                request.Headers.TryAddWithoutValidation(NexiXPayDefaults.IdempotencyKeyHeader, idempotencyKey);

            if (json != null)
                request.Content = new StringContent(json, System.Text.Encoding.UTF8, MimeTypes.ApplicationJson);

            // When the timeout expires, the token cancels the send. The resulting exception is
            // caught below and wrapped like any other transport failure.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(NexiXPayDefaults.RequestTimeoutSeconds));
            using var response = await client.SendAsync(request, cts.Token);
            statusCode = (int)response.StatusCode;
            responseContent = response.Content != null ? await response.Content.ReadAsStringAsync() : string.Empty;
        }
        catch (NexiXPayException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The failure is logged with the request id before it is rethrown as a
            // NexiXPayException that keeps the original as its inner exception.
            if (_showDebugInfo && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(
                    $"{method} {url} Request-Id={requestId} failed: {ex.Message}");
            throw new NexiXPayException($"XPay API request failed: {ex.Message}", ex);
        }

        if (_showDebugInfo && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(
                $"{method} {url} -> HTTP {statusCode} Request-Id={requestId}" +
                $"{Environment.NewLine}{responseContent}");

        // Any status of 400 or above becomes an exception built from the body. Lower statuses go
        // on to deserialization.
        if (statusCode >= 400)
            throw ParseError(statusCode, responseContent);

        // Returns default, which is null for reference types, when the caller asked for object or
        // the body is blank. Callers must therefore handle a null result.
        if (typeof(T) == typeof(object) || string.IsNullOrWhiteSpace(responseContent))
            return default;

        try
        {
            return JsonConvert.DeserializeObject<T>(responseContent, JsonSettings);
        }
        catch (Exception ex)
        {
            throw new NexiXPayException($"XPay API response could not be parsed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Prefers the first entry of the error body's errors list, and a malformed body is ignored
    /// rather than thrown. Without an entry, 401 and 404 get fixed messages. Any other status uses
    /// the body trimmed to 500 characters, or a null message when the body is blank. The raw body
    /// is always kept on the exception.
    /// </summary>
    private static NexiXPayException ParseError(int statusCode, string responseContent)
    {
        NexiXPayErrorItem item = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(responseContent))
            {
                // Deserialized with the default settings, not JsonSettings.
                var error = JsonConvert.DeserializeObject<NexiXPayError>(responseContent);
                item = error?.Errors?.FirstOrDefault();
            }
        }
        catch
        {
            item = null;
        }

        if (item != null)
            return new NexiXPayException(statusCode, item.Code, item.Description, responseContent);

        if (statusCode == 401)
            return new NexiXPayException(statusCode, null, "Invalid XPay API key.", responseContent);
        if (statusCode == 404)
            return new NexiXPayException(statusCode, null, "XPay resource not found.", responseContent);

        return new NexiXPayException(statusCode, null,
            string.IsNullOrWhiteSpace(responseContent) ? null : Truncate(responseContent, 500), responseContent);
    }

    /// <summary>
    /// Null or empty input is returned unchanged. Otherwise the value is trimmed before the length
    /// check, so surrounding spaces do not count. For example, max 5 turns "  abcdefg " into
    /// "abcde".
    /// </summary>
    private static string Truncate(string value, int max)
    {
        if (string.IsNullOrEmpty(value)) return value;
        value = value.Trim();
        return value.Length > max ? value[..max] : value;
    }
}
