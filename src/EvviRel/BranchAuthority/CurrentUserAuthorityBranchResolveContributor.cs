using EvviRel.BranchAuthority.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Users;

namespace EvviRel.BranchAuthority;

/// <summary>
/// Takes the branch from the signed-in user's "branchid" claim.
/// </summary>
public class CurrentUserAuthorityBranchResolveContributor : IBranchAuthorityResolveContributor
{
    public const string ContributorName = "CurrentUser";

    public const string BranchIdClaimType = "branchid";

    public string Name => ContributorName;

    public Task ResolveAsync(IBranchAuthorityResolveContext context)
    {
        var currentUser = context.ServiceProvider.GetRequiredService<ICurrentUser>();
        if (currentUser.IsAuthenticated)
        {
            context.AuthorityBranchIdOrName = currentUser.FindClaim(BranchIdClaimType)?.Value;
        }

        return Task.CompletedTask;
    }
}
