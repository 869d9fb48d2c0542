// The example store and the gateway stand-in, started in memory and wired to each other: the store's
// gateway calls go to the gateway's test server, the gateway's notifications to the store's.
using System.Net;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Payments.NexiXPayPayment;
using MelveVo.Plugin.Payments.NexiXPayPayment.Domain;
using MelveVo.Plugin.Payments.NexiXPayPayment.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Mvc.Testing.Handlers;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Http;
using Nop.Services.Configuration;
using Nop.StandIn;

namespace NexiXPay.Tests;

/// <summary>
/// Every test class marked [Collection(Name)] shares one Host instance, created once and disposed
/// after the last of them. xUnit runs those classes one after another, so each test has to reset
/// the shared state itself, which SettingsAsync does.
/// </summary>
[CollectionDefinition(Name)]
public class HostCollection : ICollectionFixture<Host>
{
    public const string Name = "host";
}

/// <summary>
/// Holds two in-memory apps that call each other through Relay handlers. DropNotifications and
/// GatewayReply are read on every relayed request, so a value set by one test stays in force for
/// later calls until SettingsAsync clears it.
/// </summary>
public sealed class Host : IDisposable
{
    /// <summary>
    /// Two API keys the gateway accepts. The tests expect a payment made with KeyLater to end
    /// Authorized even under TransactMode.Immediate (Job15), and one made with KeyNow to end Paid
    /// (Job14). GatewayOrderAsync and OperationsAsync must be given the same key the order was
    /// created with.
    /// </summary>
    public const string KeyNow = "standin-key-capture-now", KeyLater = "standin-key-capture-later";

    public WebApplicationFactory<XPay.XPayProgram> Gateway { get; }
    public WebApplicationFactory<Program> Shop { get; }

    /// <summary>When set, the gateway's notifications never reach the store.</summary>
    public bool DropNotifications { get; set; }

    /// <summary>When set, answers the store's gateway calls instead of the gateway.</summary>
    public Func<HttpRequestMessage, HttpResponseMessage> GatewayReply { get; set; }

    public Host()
    {
        // The gateway's notification client gets a Relay whose inner handler is the store's test
        // server, so notifications reach the store without a network. While DropNotifications is
        // set, the relay answers 503 itself. Shop is read inside the handler factory, which runs
        // only when the client is first built, after the constructor has assigned Shop.
        Gateway = new WebApplicationFactory<XPay.XPayProgram>().WithWebHostBuilder(b => b.UseSetting("Logging:LogLevel:Default", "Error")
            .ConfigureTestServices(s => s.AddHttpClient(XPay.XPayProgram.NotificationClient).ConfigurePrimaryHttpMessageHandler(() =>
                new Relay(_ => DropNotifications ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) : null, Shop.Server.CreateHandler()))));
        // The store's default HttpClient is relayed to the gateway's test server. A null
        // GatewayReply, or a reply that returns null, lets the request go through unchanged.
        Shop = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            b.UseSetting("XPayStandIn:BaseUrl", "http://localhost");
            b.UseSetting("Logging:LogLevel:Default", "Error");
            b.ConfigureTestServices(s => s.AddHttpClient(NopHttpDefaults.DefaultHttpClient).ConfigurePrimaryHttpMessageHandler(() =>
                new Relay(r => GatewayReply?.Invoke(r), Gateway.Server.CreateHandler())));
        });
        // Reading Server starts each host now rather than on first use. Each factory's handler
        // refers to the other's server, so both must be running before any request crosses between
        // them.
        _ = Gateway.Server;
        _ = Shop.Server;
    }

    /// <summary>
    /// A non-null result from reply answers the request directly. Null forwards it to the inner
    /// handler, which is the other app's test server.
    /// </summary>
    private sealed class Relay(Func<HttpRequestMessage, HttpResponseMessage> reply, HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            reply(request) is { } response ? Task.FromResult(response) : base.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Resolved from the store's root provider, so it is not tied to any request scope.
    /// </summary>
    public NopStandInData Data => Shop.Services.GetRequiredService<NopStandInData>();

    /// <summary>
    /// The await must stay inside the using. Returning the task directly would dispose the scope,
    /// and the scoped services taken from it, before the action finishes.
    /// </summary>
    public async Task<T> UseAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Shop.Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    public Task<T> ManagerAsync<T>(Func<INexiXPayPaymentManager, Task<T>> action) =>
        UseAsync(sp => action(sp.GetRequiredService<INexiXPayPaymentManager>()));

    /// <summary>Puts the plug-in's settings back to the installed ones with a gateway key, then applies the change.</summary>
    public Task SettingsAsync(Action<NexiXPayPaymentSettings> change = null) => UseAsync(async sp =>
    {
        DropNotifications = false;
        GatewayReply = null;
        var settings = new NexiXPayPaymentSettings
        {
            UseSandbox = true, ApiKey = KeyNow, CreateOrderMode = CreateOrderMode.AfterResult, TransactMode = TransactMode.Immediate,
            PaymentService = "", SendCustomerInfo = true, Description = "Order payment", RedirectionTip = "", SerialNumber = ""
        };
        change?.Invoke(settings);
        await sp.GetRequiredService<ISettingService>().SaveSettingAsync(settings);
        // UseAsync needs a result type, so a dummy 0 is returned.
        return 0;
    });

    /// <summary>
    /// Store id 0 loads the shared settings. Job03 compares these with a store's own overrides.
    /// </summary>
    public Task<NexiXPayPaymentSettings> LoadSettingsAsync(int storeId = 0) =>
        UseAsync(sp => sp.GetRequiredService<ISettingService>().LoadSettingAsync<NexiXPayPaymentSettings>(storeId));

    /// <summary>A browser of a new customer (with the seeded billing address), or of the admin.</summary>
    public Browser Browser(bool admin = false)
    {
        var data = Data;
        var customer = admin
            ? data.Query<Customer>(c => c.IsAdmin).First()
            : data.Insert(new Customer
            {
                CustomerGuid = Guid.NewGuid(), Email = $"shopper{data.Query<Customer>().Count}@example.com",
                BillingAddressId = data.Query<Customer>().First().BillingAddressId
            });
        var jar = new CookieContainer();
        // The store recognises the shopper by the customer cookie holding the customer's GUID, so
        // every request from this client acts as that customer.
        jar.Add(new Uri("http://localhost"), new Cookie(".Nop.Customer", customer.CustomerGuid.ToString()));
        // The cookie jar keeps cookies the store sets later. The client is built with no redirect
        // handler, so callers receive the 3xx response and read its Location themselves.
        return new Browser(this, customer, Shop.CreateDefaultClient(new Uri("http://localhost"), new CookieContainerHandler(jar)));
    }

    /// <summary>
    /// Auto-redirect is turned off so HostedPageAsync sees the gateway's 302 and its Location.
    /// </summary>
    public HttpClient GatewayClient() => Gateway.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>The gateway's order: GET orders/{id}.</summary>
    public async Task<JsonNode> GatewayOrderAsync(string xpayOrderId, string key = KeyNow)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"{XPay.XPayProgram.ApiPrefix}/orders/{xpayOrderId}");
        request.Headers.Add("X-Api-Key", key);
        request.Headers.Add("Correlation-Id", Guid.NewGuid().ToString());
        // The status code is not checked, so an error body is parsed the same way as an order.
        var response = await GatewayClient().SendAsync(request);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>The gateway's operations as "TYPE RESULT amount".</summary>
    public async Task<string[]> OperationsAsync(string xpayOrderId, string key = KeyNow) =>
        (await GatewayOrderAsync(xpayOrderId, key))["operations"]!.AsArray()
        .Select(o => $"{o!["operationType"]} {o["operationResult"]} {o["operationAmount"]}").ToArray();

    public Task<string> XPayOrderIdAsync(Order order) => ManagerAsync(m => m.GetXPayOrderIdAsync(order));

    public Order Order(int id) => Data.GetById<Order>(id);

    /// <summary>
    /// Joining all notes with newlines lets one Contains check find any single note.
    /// </summary>
    public string Notes(int orderId) => string.Join("\n", Data.Query<OrderNote>(n => n.OrderId == orderId).Select(n => n.Note));

    /// <summary>Posts the hosted page's form (pay, decline or cancel); returns where the gateway sends the browser.</summary>
    public async Task<string> HostedPageAsync(string page, string action)
    {
        // The type is fully qualified because, inside Host, Browser names the method above, not
        // the class.
        var response = await GatewayClient().PostAsync(page, NexiXPay.Tests.Browser.Form(("action", action), ("circuit", "VISA")));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Only the path and query are kept, so the shopper's store client can request it against
        // its own base address.
        return response.Headers.Location!.PathAndQuery;
    }

    public void Dispose()
    {
        Shop.Dispose();
        Gateway.Dispose();
    }
}

/// <summary>
/// A customer's session on the store. Every request carries that customer's cookie, and 3xx
/// responses come back unfollowed.
/// </summary>
public sealed class Browser(Host host, Customer customer, HttpClient web)
{
    public Customer Customer { get; } = customer;
    public HttpClient Web { get; } = web;

    public static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));

    /// <summary>
    /// The status code is not checked; error pages come back as text.
    /// </summary>
    public async Task<string> TextAsync(string url) => await (await Web.GetAsync(url)).Content.ReadAsStringAsync();

    /// <summary>Where a GET or POST sends the browser (the Location), asserting a redirect.</summary>
    public async Task<string> RedirectAsync(HttpResponseMessage response)
    {
        // The failure message includes the status and body, so an unexpected page shows why the
        // redirect was missing.
        Assert.True((int)response.StatusCode is >= 300 and < 400, $"{response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return response.Headers.Location!.ToString();
    }

    public Task<HttpResponseMessage> PostAsync(string url, params (string, string)[] fields) => Web.PostAsync(url, Form(fields));

    /// <summary>
    /// With the defaults, product 1 × 1 totals 12.50 EUR, sent to the gateway as 1250 (Job07).
    /// </summary>
    public Task AddToCartAsync(int productId = 1, int quantity = 1) => PostAsync($"/cart/add/{productId}", ("quantity", quantity.ToString()));

    public IList<Order> Orders() => host.Data.Query<Order>(o => o.CustomerId == Customer.Id);

    /// <summary>Order-first: confirms the order of the cart and follows the plug-in to the hosted page; returns the order and the page.</summary>
    public async Task<(Order Order, string Page)> PlaceOrderAsync()
    {
        var handler = await RedirectAsync(await PostAsync("/checkout/confirm", ("confirm", "")));
        var page = await RedirectAsync(await Web.GetAsync(handler));
        return (Orders().Single(), page);
    }

    /// <summary>Payment-first: starts the payment from the cart; returns the hosted page.</summary>
    public async Task<string> StartPaymentAsync() => await RedirectAsync(await PostAsync("/startnexixpay"));
}
