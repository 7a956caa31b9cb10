// Stand-in for ABP's Volo.Abp.Caching package (not served here): a typed cache that hands on to
// ASP.NET Core's in-memory IDistributedCache, the item as JSON under a key that names its type.
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.Caching;

public class AbpCachingModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddDistributedMemoryCache();
        context.Services.AddSingleton(typeof(IDistributedCache<>), typeof(DistributedCache<>));
    }
}

public interface IDistributedCache<TCacheItem>
    where TCacheItem : class
{
    Task<TCacheItem?> GetAsync(string key);

    Task SetAsync(string key, TCacheItem value);

    Task RemoveAsync(string key);
}

public class DistributedCache<TCacheItem> : IDistributedCache<TCacheItem>
    where TCacheItem : class
{
    private readonly IDistributedCache _cache;

    public DistributedCache(IDistributedCache cache)
    {
        _cache = cache;
    }

    public async Task<TCacheItem?> GetAsync(string key)
    {
        var bytes = await _cache.GetAsync(NormalizeKey(key));
        return bytes == null ? null : JsonSerializer.Deserialize<TCacheItem>(bytes);
    }

    public Task SetAsync(string key, TCacheItem value)
    {
        // Empty entry options set no expiration here, while ABP applies its global default entry
        // options, a sliding expiration, when none are given.
        return _cache.SetAsync(NormalizeKey(key), JsonSerializer.SerializeToUtf8Bytes(value), new DistributedCacheEntryOptions());
    }

    public Task RemoveAsync(string key)
    {
        return _cache.RemoveAsync(NormalizeKey(key));
    }

    private static string NormalizeKey(string key)
    {
        return $"{typeof(TCacheItem).FullName}:{key}";
    }
}
