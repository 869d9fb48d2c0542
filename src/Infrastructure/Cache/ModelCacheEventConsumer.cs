using Nop.Core.Caching;

namespace MelveVo.Plugin.Payments.NexiXPayPayment.Infrastructure.Cache;

/// <summary>
/// Model cache event consumer
/// </summary>
public class ModelCacheEventConsumer
{
    public const String THEMES_PATH = "MelveVo.Themes_Path-{0}-{1}";
    /// <summary>
    /// Gets the key cache for themes path
    /// </summary>
    public static CacheKey THEMES_PATH_CacheKey => new CacheKey(a.bkj("", 58343));
}
