// Stand-in for ABP's Volo.Abp.Http.Client package (not served here): only the members this project calls.
using Volo.Abp.Modularity;

namespace Volo.Abp.Http.Client;

public class AbpHttpClientModule : AbpModule
{
}

public class AbpHttpClientBuilderOptions
{
    public List<Action<string, IServiceProvider, HttpClient>> ProxyClientActions { get; } = new();
}
