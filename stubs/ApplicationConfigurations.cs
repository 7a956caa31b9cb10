// Stand-in for the application configuration of ABP's Volo.Abp.AspNetCore.Mvc package (not served
// here): builds the current user's part of it and runs every registered contributor.
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Users;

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

public class AbpApplicationConfigurationAppService : ITransientDependency
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ICurrentUser _currentUser;
    private readonly AbpApplicationConfigurationOptions _options;

    public AbpApplicationConfigurationAppService(
        IServiceProvider serviceProvider,
        ICurrentUser currentUser,
        IOptions<AbpApplicationConfigurationOptions> options)
    {
        _serviceProvider = serviceProvider;
        _currentUser = currentUser;
        _options = options.Value;
    }

    public async Task<ApplicationConfigurationDto> GetAsync()
    {
        // Only the current user's authentication, id and roles are filled before the contributors
        // run; ABP's service takes request options and also fills localization, settings,
        // features, tenant and other sections.
        var configuration = new ApplicationConfigurationDto
        {
            CurrentUser = new CurrentUserDto
            {
                IsAuthenticated = _currentUser.IsAuthenticated,
                Id = _currentUser.Id,
                Roles = _currentUser.Roles
            }
        };

        var context = new ApplicationConfigurationContributorContext(_serviceProvider, configuration);
        foreach (var contributor in _options.Contributors)
        {
            await contributor.ContributeAsync(context);
        }

        return configuration;
    }
}
