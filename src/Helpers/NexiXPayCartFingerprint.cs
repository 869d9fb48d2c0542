using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;

/// <summary>
/// Stable digest of checkout-relevant state.
///
/// Inputs are cart items (ids, quantities, attributes, entered prices and rental dates),
/// checkout attributes, shipping and pickup selection, billing and shipping addresses,
/// coupon codes, reward points usage, order total and currency. Any change to one of
/// them changes the fingerprint.
/// </summary>
public static class NexiXPayCartFingerprint
{
    public sealed class Item
    {
        public Item(int productId,
            string attributesXml,
            int quantity,
            decimal customerEnteredPrice,
            DateTime? rentalStart,
            DateTime? rentalEnd)
        {
            ProductId = productId;
            AttributesXml = attributesXml;
            Quantity = quantity;
            CustomerEnteredPrice = customerEnteredPrice;
            RentalStart = rentalStart;
            RentalEnd = rentalEnd;
        }

        public int ProductId { get; }
        public string AttributesXml { get; }
        public int Quantity { get; }
        public decimal CustomerEnteredPrice { get; }
        public DateTime? RentalStart { get; }
        public DateTime? RentalEnd { get; }
    }

    /// <summary>
    /// Compute a 16-hex digit (uppercase) fingerprint. Inputs the caller is allowed to
    /// pass as <c>null</c> are treated as empty strings.
    /// </summary>
    public static string Compute(
        IEnumerable<Item> items,
        string checkoutAttributesXml,
        string shippingKey,
        string pickupKey,
        int? billingAddressId,
        int? shippingAddressId,
        string couponCodes,
        bool useRewardPoints,
        decimal orderTotal,
        string currencyCode)
    {
        // Invariant culture so equal inputs hash equally across servers/threads.
        var inv = CultureInfo.InvariantCulture;

        // Order-independent representation of the cart: order items deterministically
        // by (productId, attributesXml, quantity, customerEnteredPrice, rental dates).
        var lines = (items ?? Enumerable.Empty<Item>())
            .Where(i => i != null)
            .OrderBy(i => i.ProductId)
            .ThenBy(i => i.AttributesXml ?? "", StringComparer.Ordinal)
            .ThenBy(i => i.Quantity)
            .ThenBy(i => i.CustomerEnteredPrice)
            .ThenBy(i => i.RentalStart ?? DateTime.MinValue)
            .ThenBy(i => i.RentalEnd ?? DateTime.MinValue)
            .Select(i =>
            {
                return string.Concat(
                    i.ProductId.ToString(inv), "|",
                    i.AttributesXml ?? "", "|",
                    i.Quantity.ToString(inv), "|",
                    i.CustomerEnteredPrice.ToString("F4", inv), "|",
                    i.RentalStart?.ToString("o", inv) ?? "", "|",
                    i.RentalEnd?.ToString("o", inv) ?? "");
            });

        var sb = new StringBuilder();
        sb.Append(string.Join('\n', lines));
        sb.Append('\n').Append(checkoutAttributesXml ?? "");
        sb.Append('\n').Append(shippingKey ?? "");
        sb.Append('\n').Append(pickupKey ?? "");
        sb.Append('\n').Append(billingAddressId?.ToString(inv) ?? "");
        sb.Append('\n').Append(shippingAddressId?.ToString(inv) ?? "");
        sb.Append('\n').Append(couponCodes ?? "");
        sb.Append('\n').Append(useRewardPoints ? "1" : "0");
        sb.Append('\n').Append(orderTotal.ToString("F4", inv));
        sb.Append('\n').Append((currencyCode ?? "").Trim().ToUpperInvariant());

        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        var digest = SHA256.HashData(bytes);
        // The first 8 bytes of the hash are used.
        return Convert.ToHexString(digest, 0, 8).ToUpperInvariant();
    }
}
