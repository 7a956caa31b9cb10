/*
 * Integration tests that run the example app in memory, sign a user in with a cookie-aware client,
 * and check how the resolved branch shapes three things. Those three are the roles in the
 * application configuration, the `__branch` header on named outgoing HttpClients, and the request
 * culture taken from the default-language setting. One host is shared through the class fixture. A
 * test that needs a different setting gets its own host from `WithWebHostBuilder`, so the shared
 * host's configuration stays unchanged.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using EvviRel.BranchAuthority.Abstractions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using static EvviRel.BranchAuthority.Tests.ExampleHost;

namespace EvviRel.BranchAuthority.Tests;

public class ApplicationIntegrationTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;

    public ApplicationIntegrationTests(WebApplicationFactory<Program> factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task Application_configuration_shows_the_users_roles_in_the_branch_or_the_global_ones()
    {
        var (alice, _) = await SignInAsync(_factory, "alice");

        // `Assert.Equal` on arrays compares element by element, so the role order counts. Alice
        // has branch roles in north, while south yields only `["user"]`, the roles the test name
        // calls global.
        Assert.Equal(["manager", "clerk"], await GetRolesAsync(alice, "north"));
        Assert.Equal(["user"], await GetRolesAsync(alice, "south"));
    }

    [Fact]
    public void Proxy_clients_carry_the_branch_header_and_the_dynamic_claims_client_only_with_a_branch()
    {
        var clientFactory = _factory.Services.GetRequiredService<IHttpClientFactory>();
        var currentBranch = _factory.Services.GetRequiredService<ICurrentAuthorityBranch>();

        // No branch is current here, so the dynamic claims client is created without the
        // `__branch` header.
        Assert.False(clientFactory.CreateClient("RemoteDynamicClaimsPrincipalContributorCache").DefaultRequestHeaders.Contains("__branch"));
        // `Change` returns a disposable scope that sets the current branch. Both clients are
        // created inside the block, so their headers reflect north.
        using (currentBranch.Change(Guid.Parse(North), "north"))
        {
            Assert.Equal(North, clientFactory.CreateClient("Default").DefaultRequestHeaders.GetValues("__branch").Single());
            Assert.Equal(North, clientFactory.CreateClient("RemoteDynamicClaimsPrincipalContributorCache").DefaultRequestHeaders.GetValues("__branch").Single());
        }
    }

    [Fact]
    public async Task Default_language_setting_sets_the_culture_and_its_cookie_when_valid()
    {
        // `"de;en-GB"` is expected to give culture `de` and UI culture `en-GB`. A value that is
        // not a culture must leave the culture as it was and write no culture cookie.
        var (german, germanCookies) = await SignInWithDefaultLanguageAsync("de;en-GB");
        var (invalid, invalidCookies) = await SignInWithDefaultLanguageAsync("not a culture");

        Assert.Equal("de", await GetCultureAsync(german));
        // The cookie value is URL-escaped, so it is unescaped before being compared with the
        // `c=...|uic=...` form.
        Assert.Equal("c=de|uic=en-GB", Uri.UnescapeDataString(germanCookies.GetCookies(BaseUri)[".AspNetCore.Culture"]!.Value));
        // The expected value is the test process's current culture rather than a fixed name, so
        // the assertion holds on any machine locale.
        Assert.Equal(CultureInfo.CurrentCulture.Name, await GetCultureAsync(invalid));
        Assert.Null(invalidCookies.GetCookies(BaseUri)[".AspNetCore.Culture"]);
    }

    private Task<(HttpClient Client, System.Net.CookieContainer Cookies)> SignInWithDefaultLanguageAsync(string setting)
    {
        // Each call builds a separate host that carries its own default-language setting.
        return SignInAsync(_factory.WithWebHostBuilder(builder => builder.UseSetting("Settings:Abp.Localization.DefaultLanguage", setting)), "alice");
    }

    private static async Task<string?> GetCultureAsync(HttpClient client)
    {
        return (await client.GetFromJsonAsync<JsonElement>("/api/branch?__branch=north")).GetProperty("culture").GetString();
    }

    private static async Task<string[]> GetRolesAsync(HttpClient client, string branch)
    {
        var configuration = await client.GetFromJsonAsync<JsonElement>($"/api/abp/application-configuration?__branch={branch}");
        // The `!` assumes `currentUser.roles` is present and not JSON null. A missing property
        // throws from `GetProperty` instead.
        return configuration.GetProperty("currentUser").GetProperty("roles").Deserialize<string[]>()!;
    }
}
