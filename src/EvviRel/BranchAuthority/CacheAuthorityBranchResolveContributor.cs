using System.Security.Principal;
using EvviRel.BranchAuthority.Abstractions;
using EvviRel.BranchAuthority.AspNetCore;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Caching;

namespace EvviRel.BranchAuthority;

/// <summary>
/// Last-resort resolver that reads the branch a signed-in user last selected from the distributed
/// cache, and returns it as a string id or null.
/// </summary>
public class CacheAuthorityBranchResolveContributor : HttpAuthorityBranchResolveContributorBase
{
    public const string ContributorName = "Cache";

    public override string Name => ContributorName;

    protected override async Task<string?> GetAuthorityBranchIdOrNameFromHttpContextOrNullAsync(
        IBranchAuthorityResolveContext context,
        HttpContext httpContext)
    {
        var identity = httpContext.User?.Identity;
        var cache = context.ServiceProvider.GetRequiredService<IDistributedCache<EvviRelUserCurrentAuthorityBranchCacheItem>>();

        // Anonymous requests never reach the cache, because the cache key is built from the user
        // id and would have nothing to use.
        if (identity == null || !identity.IsAuthenticated)
        {
            return null;
        }

        // The key combines the user id and the optional tenant id, so the same user gets a
        // separate cached branch in each tenant. An identity without a user id claim, such as a
        // service token, has no cached branch.
        var userId = identity.FindUserId();
        if (userId == null)
        {
            return null;
        }

        var cacheItem = await cache.GetAsync(
            EvviRelUserCurrentAuthorityBranchCacheItem.CalculateCacheKey(userId.Value, identity.FindTenantId())
        );

        return cacheItem?.AuthorityBranchId?.ToString();

    }
}
