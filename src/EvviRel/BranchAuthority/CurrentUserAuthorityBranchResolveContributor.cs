/*
 * Writes the value of the user's branchid claim to the context, or null when the claim is missing.
 * The value is not checked here, so any Guid string or name goes on to the store lookup.
 */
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
        context.AuthorityBranchIdOrName = context.ServiceProvider.GetRequiredService<ICurrentUser>().FindClaim(BranchIdClaimType)?.Value;
        return Task.CompletedTask;
    }
}
