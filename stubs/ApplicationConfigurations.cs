// Stand-in for the application configuration of ABP's Volo.Abp.AspNetCore.Mvc package (not served
// here): only the members this project calls.
namespace Volo.Abp.AspNetCore.Mvc.ApplicationConfigurations;

public class AbpApplicationConfigurationOptions
{
    public List<IApplicationConfigurationContributor> Contributors { get; } = new();
}

public interface IApplicationConfigurationContributor
{
    Task ContributeAsync(ApplicationConfigurationContributorContext context);
}

public class ApplicationConfigurationContributorContext
{
    public IServiceProvider ServiceProvider { get; }

    public ApplicationConfigurationDto ApplicationConfiguration { get; }

    public ApplicationConfigurationContributorContext(IServiceProvider serviceProvider, ApplicationConfigurationDto applicationConfiguration)
    {
        ServiceProvider = serviceProvider;
        ApplicationConfiguration = applicationConfiguration;
    }
}

public class ApplicationConfigurationDto
{
    public CurrentUserDto CurrentUser { get; set; } = new();
}

public class CurrentUserDto
{
    public bool IsAuthenticated { get; set; }

    public Guid? Id { get; set; }

    public string[] Roles { get; set; } = [];
}
