using System.Security.Principal;
using EvviRel.BranchAuthority.Abstractions;
using Microsoft.AspNetCore.Http;

namespace EvviRel.BranchAuthority.AspNetCore;

public class CookieAuthorityBranchResolveContributor : HttpAuthorityBranchResolveContributorBase
{
    public const string ContributorName = "Cookie";

    public override string Name => ContributorName;

    /// <summary>
    /// The cookie holds "{userId}_{branchId}" as EvviRelAuthorityBranchCookieHelper writes it. The
    /// branch is taken when the user part is empty or is the signed-in user's id.
    /// </summary>
    protected override Task<string?> GetAuthorityBranchIdOrNameFromHttpContextOrNullAsync(
        IBranchAuthorityResolveContext context,
        HttpContext httpContext)
    {
        var parts = httpContext.Request.Cookies[context.GetEvviRelAspNetCoreAuthorityBranchOptions().BranchAuthorityKey]?.Split('_', 2);
        if (parts?.Length == 2 && (parts[0] == string.Empty || parts[0] == httpContext.User.FindUserId()?.ToString()))
        {
            return Task.FromResult<string?>(parts[1]);
        }

        return Task.FromResult<string?>(null);
    }
}
