// Stand-in for ABP's Volo.Abp.Http.Client package (not served here): AddHttpClientProxies registers
// the remote service's named HttpClient and runs every pre-configured proxy client action on it.
using System.Reflection;
using Volo.Abp.Http.Client;
using Volo.Abp.Modularity;

namespace Volo.Abp.Http.Client
{
    public class AbpHttpClientModule : AbpModule
    {
    }

    public class AbpHttpClientBuilderOptions
    {
        public List<Action<string, IServiceProvider, HttpClient>> ProxyClientActions { get; } = new();
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceCollectionHttpClientProxyExtensions
    {
        public static IServiceCollection AddHttpClientProxies(
            this IServiceCollection services,
            Assembly assembly,
            string remoteServiceName)
        {
            var options = services.ExecutePreConfiguredActions<AbpHttpClientBuilderOptions>();
            services.AddHttpClient(remoteServiceName, (serviceProvider, client) =>
            {
                foreach (var clientAction in options.ProxyClientActions)
                {
                    clientAction(remoteServiceName, serviceProvider, client);
                }
            });
            return services;
        }
    }
}
