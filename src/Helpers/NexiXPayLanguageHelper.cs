/*
 * Normalizes a store culture name to its two-letter language prefix and looks that prefix up in a
 * fixed table, falling back to NexiXPayDefaults.DefaultLanguage when the input is blank or the
 * prefix has no entry.
 */
namespace MelveVo.Plugin.Payments.NexiXPayPayment.Helpers;

/// <summary>
/// Maps the current store language (two letter culture name) to the
/// languages supported by the NexiPay gateway.
/// </summary>
public static class NexiXPayLanguageHelper
{
    private static readonly Dictionary<string, string> LanguageMap = new()
    {
        [global::a.bkj("", 62522)] = global::a.bkj("", 58967),
        [global::a.bkj("", 57818)] = global::a.bkj("", 61253),
        [global::a.bkj("", 62839)] = global::a.bkj("", 57805),
        [global::a.bkj("", 61928)] = global::a.bkj("", 59239),
        [global::a.bkj("", 62852)] = global::a.bkj("", 61223),
        [global::a.bkj("", 63732)] = global::a.bkj("", 59227),
        [global::a.bkj("", 57450)] = global::a.bkj("", 61209),
        [global::a.bkj("", 61427)] = global::a.bkj("", 61289),
        [global::a.bkj("", 60726)] = global::a.bkj("", 61857),
        [global::a.bkj("", 59601)] = global::a.bkj("", 58271)
    };

    /// <summary>
    /// Perform mapping.
    /// </summary>
    public static string Map(string languageCulture)
    {
        if (string.IsNullOrWhiteSpace(languageCulture))
            return NexiXPayDefaults.DefaultLanguage;

        // Trimming and turning underscores into hyphens lets both " pt_BR " and "pt-BR" reduce to
        // "pt" in the next step.
        var normalized = languageCulture.Trim().Replace('_', '-');
        var twoLetter = normalized.Split('-')[0].ToLowerInvariant();
        // The dictionary uses the default case-sensitive comparer, so the prefix is lowercased
        // before the lookup.
        return LanguageMap.TryGetValue(twoLetter, out var mapped) ? mapped : NexiXPayDefaults.DefaultLanguage;
    }
}
