// Stands in for nopCommerce (the host): its default HTTP client sends requests addressed to a Nexi XPay
// gateway host to the gateway stand-in on this machine instead, keeping their path and query. Without
// the setting, such requests are not sent at all.
using Microsoft.Extensions.Configuration;

namespace Nop.StandIn
{
    public class XPayStandInHandler : DelegatingHandler
    {
        public const string BaseUrlKey = "XPayStandIn:BaseUrl";

        /// <summary>The gateway hosts the plug-in names (its test, global test and live endpoints).</summary>
        private static readonly string[] GatewayHosts = { "int-ecommerce.nexi.it", "xpaysandbox.nexigroup.com", "xpaygw.nexi.it" };

        private readonly Uri _baseUrl;

        public XPayStandInHandler(IConfiguration configuration)
        {
            var baseUrl = configuration[BaseUrlKey];
            if (string.IsNullOrWhiteSpace(baseUrl))
                return;
            _baseUrl = new Uri(baseUrl, UriKind.Absolute);
            if (!_baseUrl.IsLoopback)
                throw new InvalidOperationException($"{BaseUrlKey} must be an address on this machine (loopback), not '{baseUrl}'.");
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var uri = request.RequestUri;
            if (uri != null && GatewayHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
            {
                if (_baseUrl == null)
                    throw new HttpRequestException($"No gateway stand-in is set ({BaseUrlKey}): the request to {uri.Host} is not sent.");
                request.RequestUri = new Uri(_baseUrl, _baseUrl.AbsolutePath.TrimEnd('/') + uri.PathAndQuery);
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
