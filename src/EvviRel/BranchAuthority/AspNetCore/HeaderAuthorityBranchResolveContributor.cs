/*
 * Supplies the branch from the request header named by the options' BranchAuthorityKey. A missing
 * header converts to a null string, so the resolver chain moves on. A header sent with values "a"
 * and "b" becomes the single string "a,b".
 */
using EvviRel.BranchAuthority.Abstractions;
using Microsoft.AspNetCore.Http;

namespace EvviRel.BranchAuthority.AspNetCore;

public class HeaderAuthorityBranchResolveContributor : HttpAuthorityBranchResolveContributorBase
{
    public const string ContributorName = "Header";

    public override string Name => ContributorName;

    protected override Task<string?> GetAuthorityBranchIdOrNameFromHttpContextOrNullAsync(
        IBranchAuthorityResolveContext context,
        HttpContext httpContext)
    {
        return Task.FromResult<string?>(httpContext.Request.Headers[context.GetEvviRelAspNetCoreAuthorityBranchOptions().BranchAuthorityKey]);
    }
}
