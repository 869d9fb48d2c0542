// Stands in for nopCommerce (the host): the entities and settings classes the plug-in reads and writes,
// with only the properties it uses (plus the few the stand-in's own services need, marked below).

namespace Nop.Core
{
    /// <summary>Base of every stored entity.</summary>
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marks a class whose properties are stored as settings, one setting per property.</summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Domain.Catalog
{
    public class Product : Nop.Core.BaseEntity
    {
        // stand-in's own: cart totals, the shipping check and the host pages need them
        public string Name { get; set; }
        public decimal Price { get; set; }
        public bool IsShipEnabled { get; set; }
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : Nop.Core.BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string ZipPostalCode { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
    }

    public class GenericAttribute : Nop.Core.BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }

    public class CommonSettings : Nop.Core.Configuration.ISettings
    {
        public bool PopupForTermsOfServiceLinks { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : Nop.Core.BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Email { get; set; }
        public int? LanguageId { get; set; }
        public int? CurrencyId { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        // stand-in's own: the admin filters grant the admin area to these customers
        public bool IsAdmin { get; set; }
    }

    /// <summary>Generic attribute keys the host keeps on a customer.</summary>
    public static class NopCustomerDefaults
    {
        public static string CheckoutAttributes => "CheckoutAttributes";
        public static string SelectedPickupPointAttribute => "SelectedPickupPoint";
        public static string SelectedShippingOptionAttribute => "SelectedShippingOption";
        public static string SelectedPaymentMethodAttribute => "SelectedPaymentMethod";
        public static string DiscountCouponCodeAttribute => "DiscountCouponCode";
        public static string GiftCardCouponCodesAttribute => "GiftCardCouponCodes";
        public static string UseRewardPointsDuringCheckoutAttribute => "UseRewardPointsDuringCheckout";
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency : Nop.Core.BaseEntity
    {
        public string CurrencyCode { get; set; }
        public decimal Rate { get; set; }
        public bool Published { get; set; }
    }

    public class CurrencySettings : Nop.Core.Configuration.ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }

    public class Country : Nop.Core.BaseEntity
    {
        public string ThreeLetterIsoCode { get; set; }
    }

    public class StateProvince : Nop.Core.BaseEntity
    {
        public string Abbreviation { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : Nop.Core.BaseEntity
    {
        public string LanguageCulture { get; set; }
        public bool Published { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    using Nop.Core.Domain.Payments;

    public class Order : Nop.Core.BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public string CustomOrderNumber { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public int CustomerLanguageId { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; }
        public string CustomerIp { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string CustomValuesXml { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    /// <summary>Stand-in's own: what the order holds, for the host pages and reordering.</summary>
    public class OrderItem : Nop.Core.BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
    }

    public class OrderNote : Nop.Core.BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public enum ShoppingCartType
    {
        /// <summary>
        /// ShoppingCart gets the implicit value 0 in this stub, whereas nopCommerce numbers it 1,
        /// so any stored or compared number differs from the host's.
        /// </summary>
        ShoppingCart
    }

    public class ShoppingCartItem : Nop.Core.BaseEntity
    {
        // CustomerId and StoreId: the stand-in's own, they say whose cart the item is in
        public int CustomerId { get; set; }
        public int StoreId { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; }
        public int ProductId { get; set; }
        public string AttributesXml { get; set; }
        public decimal CustomerEnteredPrice { get; set; }
        public DateTime? RentalStartDateUtc { get; set; }
        public DateTime? RentalEndDateUtc { get; set; }
        public int Quantity { get; set; }
    }

    public class OrderSettings : Nop.Core.Configuration.ISettings
    {
        public bool OnePageCheckoutEnabled { get; set; }
        public bool AnonymousCheckoutAllowed { get; set; }
        public bool TermsOfServiceOnOrderConfirmPage { get; set; }
        public decimal MinOrderSubtotalAmount { get; set; }
        public decimal MinOrderTotalAmount { get; set; }
    }

    public class ShoppingCartSettings : Nop.Core.Configuration.ISettings
    {
        public bool RoundPricesDuringCalculation { get; set; }
    }
}

namespace Nop.Core.Domain.Payments
{
    /// <summary>
    /// The members get the implicit values 0 to 5 in this stub, whereas nopCommerce numbers them
    /// 10, 20, 30, 35, 40 and 50, so stored statuses and select-list values differ from the host's.
    /// </summary>
    public enum PaymentStatus
    {
        Pending,
        Authorized,
        Paid,
        PartiallyRefunded,
        Refunded,
        Voided
    }
}

namespace Nop.Core.Domain.Shipping
{
    public class ShippingSettings : Nop.Core.Configuration.ISettings
    {
        public bool AllowPickupInStore { get; set; }
    }

    public class PickupPoint
    {
        public string Id { get; set; }
        public string ProviderSystemName { get; set; }
    }

    public class ShippingOption
    {
        public string Name { get; set; }
        public string ShippingRateComputationMethodSystemName { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : Nop.Core.BaseEntity
    {
    }
}
