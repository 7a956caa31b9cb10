/*
 * Replaces the roles reported in the application configuration with the user's roles in the
 * current authority branch, but only when a user is signed in and a branch has been resolved.
 */
using System.Linq;
using System.Threading.Tasks;
using EvviRel.BranchAuthority.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.AspNetCore.Mvc.ApplicationConfigurations;

namespace EvviRel.BranchAuthority.AspNetCore;

public class BranchAuthorityApplicationConfigurationContributor : IApplicationConfigurationContributor
{
    public async Task ContributeAsync(ApplicationConfigurationContributorContext context)
    {
        var currentUser = context.ServiceProvider.GetService<Volo.Abp.Users.ICurrentUser>();

        var currentAuthorityBranch = context.ServiceProvider.GetRequiredService<ICurrentAuthorityBranch>();
        if (currentUser.IsAuthenticated && currentAuthorityBranch.IsAvailable)
        {
            var authorityBranchStore = context.ServiceProvider.GetRequiredService<IBranchAuthorityStore>();
            // Duplicate branch roles are removed. If the store returns null, the user's original
            // roles are kept, so a user with no branch membership still gets a role list.
            context.ApplicationConfiguration.CurrentUser.Roles = (await authorityBranchStore.GetUserBranchRolesAsync(
                currentUser.Id!.Value,
                currentAuthorityBranch.Id!.Value
            ))?.Distinct()
                .ToArray() ?? currentUser.Roles;
        }
    }
}
