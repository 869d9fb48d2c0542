// Stands in for nopCommerce (the host): namespaces the plug-in imports without calling anything in them.
namespace Nop.Core.Domain.Tax { internal static class NamespaceMarker { } }
namespace Nop.Core.Domain.Messages { internal static class NamespaceMarker { } }
namespace Nop.Core.Domain.Discounts { internal static class NamespaceMarker { } }
namespace Nop.Core.Http.Extensions { internal static class NamespaceMarker { } }
namespace Nop.Services.Helpers { internal static class NamespaceMarker { } }
namespace Nop.Services.Shipping { internal static class NamespaceMarker { } }
namespace Nop.Web.Framework.Infrastructure { internal static class NamespaceMarker { } }
