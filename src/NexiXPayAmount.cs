using System.Globalization;

namespace MelveVo.Plugin.Payments.NexiXPayPayment;

/// <summary>
/// Converts amounts to and from the minor units XPay uses (a string of digits in the smallest unit
/// of the currency, e.g. 50 EUR is "5000" and 50 JPY is "50").
/// </summary>
public static class NexiXPayAmount
{
    private static readonly HashSet<string> NoDecimalCurrencies = new(StringComparer.OrdinalIgnoreCase)
    {
        "BIF", "CLP", "DJF", "GNF", "ISK", "JPY", "KMF", "KRW", "PYG", "RWF", "UGX", "VND", "VUV", "XAF", "XOF", "XPF"
    };

    private static readonly HashSet<string> ThreeDecimalCurrencies = new(StringComparer.OrdinalIgnoreCase)
    {
        "BHD", "IQD", "JOD", "KWD", "LYD", "OMR", "TND"
    };

    /// <summary>Gets the number of decimals of the currency (ISO 4217 exponent).</summary>
    private static int GetExponent(string currencyCode)
    {
        var code = currencyCode?.Trim() ?? string.Empty;
        if (NoDecimalCurrencies.Contains(code))
            return 0;

        return ThreeDecimalCurrencies.Contains(code) ? 3 : 2;
    }

    /// <summary>Rounds the amount to the decimals of the currency.</summary>
    public static decimal RoundAmount(decimal amount, string currencyCode) =>
        Math.Round(amount, GetExponent(currencyCode), MidpointRounding.AwayFromZero);

    /// <summary>Converts an amount to minor units, as an invariant integer string.</summary>
    public static string ToMinorUnits(decimal amount, string currencyCode)
    {
        var minor = Math.Round(amount * Pow10(GetExponent(currencyCode)), 0, MidpointRounding.AwayFromZero);
        return minor.ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>Converts minor units to an amount; 0 when the value is missing or invalid.</summary>
    public static decimal FromMinorUnits(string amountMinor, string currencyCode)
    {
        if (!decimal.TryParse(amountMinor?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minor))
            return 0m;

        return minor / Pow10(GetExponent(currencyCode));
    }

    /// <summary>Formats minor units for logs and notes, e.g. "12.34 EUR"; tolerates null or invalid input.</summary>
    public static string Format(string amountMinor, string currencyCode)
    {
        var currency = currencyCode?.Trim().ToUpperInvariant() ?? string.Empty;
        if (!decimal.TryParse(amountMinor?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            return $"{amountMinor ?? "-"} {currency}".Trim();

        var amount = FromMinorUnits(amountMinor, currencyCode);
        var exponent = GetExponent(currencyCode);
        return $"{amount.ToString("F" + exponent, CultureInfo.InvariantCulture)} {currency}".Trim();
    }

    private static decimal Pow10(int exponent)
    {
        var result = 1m;
        for (var i = 0; i < exponent; i++)
            result *= 10m;

        return result;
    }
}
