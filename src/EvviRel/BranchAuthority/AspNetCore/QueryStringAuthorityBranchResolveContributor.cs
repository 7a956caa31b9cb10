/*
 * Supplies the branch from the query parameter named by the options' BranchAuthorityKey. A missing
 * parameter converts to null, so the next resolver gets its turn. A repeated parameter, as in
 * ?key=a&key=b, becomes the single string "a,b".
 */
using EvviRel.BranchAuthority.Abstractions;
using Microsoft.AspNetCore.Http;

namespace EvviRel.BranchAuthority.AspNetCore;

public class QueryStringAuthorityBranchResolveContributor : HttpAuthorityBranchResolveContributorBase
{
    public const string ContributorName = "QueryString";

    public override string Name => ContributorName;

    protected override Task<string?> GetAuthorityBranchIdOrNameFromHttpContextOrNullAsync(
        IBranchAuthorityResolveContext context,
        HttpContext httpContext)
    {
        return Task.FromResult<string?>(httpContext.Request.Query[context.GetEvviRelAspNetCoreAuthorityBranchOptions().BranchAuthorityKey]);
    }
}
