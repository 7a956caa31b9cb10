using EvviRel.BranchAuthority.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace EvviRel.BranchAuthority.AspNetCore;

/// <summary>
/// A resolver that reads the branch from the current HttpContext; outside a request it supplies none.
/// </summary>
public abstract class HttpAuthorityBranchResolveContributorBase : IBranchAuthorityResolveContributor
{
    public abstract string Name { get; }

    public async Task ResolveAsync(IBranchAuthorityResolveContext context)
    {
        var httpContext = context.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext;
        if (httpContext != null)
        {
            context.AuthorityBranchIdOrName = await GetAuthorityBranchIdOrNameFromHttpContextOrNullAsync(context, httpContext);
        }
    }

    protected abstract Task<string?> GetAuthorityBranchIdOrNameFromHttpContextOrNullAsync(
        IBranchAuthorityResolveContext context,
        HttpContext httpContext);
}
