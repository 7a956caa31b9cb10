using Volo.Abp.Modularity;

namespace EvviRel.BranchAuthority;

public class EvviRelBranchAuthorityModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // The signed-in user's own branch comes before every resolver the ASP.NET Core module adds.
        Configure<EvviRelBranchAuthorityResolveOptions>(options =>
        {
            options.BranchAuthorityResolvers.Add(new CurrentUserAuthorityBranchResolveContributor());
        });
    }
}
