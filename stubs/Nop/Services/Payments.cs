// Stands in for nopCommerce (the host): the payment-method contract a payment plug-in implements, the
// requests and results the host exchanges with it, plug-in descriptors and the payment plug-in manager,
// events and their consumers, and the permission names.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Plugins;

namespace Nop.Services.Plugins
{
    /// <summary>What the host knows of a plug-in: its system name, its type and whether it is installed.</summary>
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public Type PluginType { get; set; }
        public bool Installed { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual string GetConfigurationPageUrl() => null;

        /// <summary>Marks the plug-in installed; an override does its own work, then calls this.</summary>
        public virtual Task InstallAsync()
        {
            if (PluginDescriptor != null)
                PluginDescriptor.Installed = true;
            return Task.CompletedTask;
        }

        /// <summary>Marks the plug-in uninstalled; an override does its own work, then calls this.</summary>
        public virtual Task UninstallAsync()
        {
            if (PluginDescriptor != null)
                PluginDescriptor.Installed = false;
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Payments
{
    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public string PaymentMethodSystemName { get; set; }
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentRequest
    {
        public Order Order { get; set; }
    }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public class VoidPaymentRequest
    {
        public Order Order { get; set; }
    }

    /// <summary>Errors and the payment status a payment call leaves the order in.</summary>
    public abstract class PaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;

        public void AddError(string error) => Errors.Add(error);
    }

    public class ProcessPaymentResult : PaymentResult
    {
    }

    public class CapturePaymentResult : PaymentResult
    {
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
    }

    public class RefundPaymentResult : PaymentResult
    {
    }

    public class VoidPaymentResult : PaymentResult
    {
    }

    /// <summary>What the host calls on a payment method.</summary>
    public interface IPaymentMethod : IPlugin
    {
        bool SupportCapture { get; }
        bool SupportPartiallyRefund { get; }
        bool SupportRefund { get; }
        bool SupportVoid { get; }
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        /// <summary>The view component that shows the payment information at checkout.</summary>
        Type GetPublicViewComponent();
    }

    public interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);
        /// <summary>A payment method is active once installed.</summary>
        bool IsPluginActive(IPaymentMethod paymentMethod);
    }

    public class PaymentPluginManager : IPaymentPluginManager
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IEnumerable<PluginDescriptor> _descriptors;

        public PaymentPluginManager(IServiceProvider serviceProvider, IEnumerable<PluginDescriptor> descriptors)
        {
            _serviceProvider = serviceProvider;
            _descriptors = descriptors;
        }

        public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName)
        {
            var descriptor = _descriptors.FirstOrDefault(d => typeof(IPaymentMethod).IsAssignableFrom(d.PluginType)
                && string.Equals(d.SystemName, systemName, StringComparison.OrdinalIgnoreCase));
            if (descriptor == null)
                return Task.FromResult<IPaymentMethod>(null);

            return Task.FromResult((IPaymentMethod)_serviceProvider.GetRequiredService(descriptor.PluginType));
        }

        public bool IsPluginActive(IPaymentMethod paymentMethod) => paymentMethod?.PluginDescriptor?.Installed == true;
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// <summary>Hands an event to every registered consumer of its type.</summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;

        public EventPublisher(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Services.Security
{
    /// <summary>Names of the permissions the admin pages check.</summary>
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_PAYMENT_METHODS = "Configuration.ManagePaymentMethods";
        }
    }
}
