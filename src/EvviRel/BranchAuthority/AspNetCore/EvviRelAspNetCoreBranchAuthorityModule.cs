/*
 * Wires branch authority into an ABP ASP.NET Core host. Outgoing proxy clients and the named
 * dynamic-claims client send the current branch id in a header named by the configured key. An
 * application-configuration contributor supplies branch roles. Embedded localization and
 * exception-code mapping are registered. Four HTTP-based branch resolvers are added to the resolve
 * options.
 */
using EvviRel.BranchAuthority.Abstractions;
using EvviRel.BranchAuthority.AspNetCore.Localization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.AspNetCore;
using Volo.Abp.AspNetCore.Mvc.ApplicationConfigurations;
using Volo.Abp.Caching;
using Volo.Abp.Http.Client;
using Volo.Abp.Localization;
using Volo.Abp.Localization.ExceptionHandling;
using Volo.Abp.Modularity;
using Volo.Abp.VirtualFileSystem;

namespace EvviRel.BranchAuthority.AspNetCore;

[DependsOn(
    typeof(EvviRelBranchAuthorityModule),
    typeof(AbpCachingModule),
    typeof(AbpHttpClientModule),
    typeof(AbpAspNetCoreModule))]
public class EvviRelAspNetCoreBranchAuthorityModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.PreConfigure<AbpHttpClientBuilderOptions>(options =>
        {
            // This action runs for every proxy client built. It adds the branch header without
            // checking whether a branch is available.
            options.ProxyClientActions.Add((remoteServiceName, clientBuilder, client) =>
            {
                var logger = clientBuilder.GetRequiredService<ILogger<AbpHttpClientBuilderOptions>>();
                var currentBranch = clientBuilder.GetRequiredService<ICurrentAuthorityBranch>();
                logger.LogWarning($"***********got called {currentBranch.Id}*******************");


                client.DefaultRequestHeaders.Add(
                    clientBuilder.GetRequiredService<IOptions<EvviRelAspNetCoreAuthorityBranchOptions>>().Value.BranchAuthorityKey,
                    currentBranch.Id.ToString()
                );
            });
        });

        context.Services.AddHttpClient("RemoteDynamicClaimsPrincipalContributorCache", (clientBuilder, client) =>
        {
            var currentBranch = clientBuilder.GetService<ICurrentAuthorityBranch>();
            // GetService may return null here. The header is added only when a current-branch
            // service exists and a branch is available.
            if (currentBranch != null && currentBranch.IsAvailable)
            {
                client.DefaultRequestHeaders.Add(
                    clientBuilder.GetRequiredService<IOptions<EvviRelAspNetCoreAuthorityBranchOptions>>().Value.BranchAuthorityKey,
                    currentBranch.Id.ToString()
                );
            }
        });

        Configure<AbpApplicationConfigurationOptions>(options =>
        {
            // AddIfNotContains keeps the contributor from being registered twice if configuration
            // runs more than once.
            options.Contributors.AddIfNotContains(new BranchAuthorityApplicationConfigurationContributor());
        });
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpVirtualFileSystemOptions>(options =>
        {
            options.FileSets.AddEmbedded<EvviRelAspNetCoreBranchAuthorityModule>();
        });

        // The JSON files come from the embedded file set registered above. English is the
        // resource's default culture.
        Configure<AbpLocalizationOptions>(options =>
        {
            options.Resources
                .Add<EvviRelBranchAuthorityResource>("en")
                .AddVirtualJson("/EvviRel/BranchAuthority/AspNetCore/Localization");
        });

        Configure<AbpExceptionLocalizationOptions>(options =>
        {
            // Maps exception codes in the "EvviRel.BranchAuthority" namespace to this resource,
            // so messages such as 010004 are localized.
            options.MapCodeNamespace(
                "EvviRel.BranchAuthority",
                typeof(EvviRelBranchAuthorityResource));
        });

        // The resolvers are appended after any already in the list, in this order: query string,
        // header, cookie, cache.
        Configure<EvviRelBranchAuthorityResolveOptions>(options =>
        {
            options.BranchAuthorityResolvers.Add(new QueryStringAuthorityBranchResolveContributor());
            options.BranchAuthorityResolvers.Add(new HeaderAuthorityBranchResolveContributor());
            options.BranchAuthorityResolvers.Add(new CookieAuthorityBranchResolveContributor());
            options.BranchAuthorityResolvers.Add(new CacheAuthorityBranchResolveContributor());
        });
    }
}
