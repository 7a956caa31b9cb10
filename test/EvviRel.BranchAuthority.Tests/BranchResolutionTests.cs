/*
 * Tests of where the branch comes from and when resolution is skipped entirely. A branch claim
 * wins over the query string. Without a claim, the query string, the `__branch` header and a
 * `{userId}_{branchId}` cookie are used, and a cookie carrying another user's id is ignored.
 * Choosing a branch by query while a branch cookie exists rewrites the cookie, clears the user's
 * dynamic claims entry and stores the branch where later sign-ins find it. A disabled module, an
 * excluded role, an anonymous caller and an identity without a user id all get a null branch.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Caching;
using Volo.Abp.Security.Claims;
using static EvviRel.BranchAuthority.Tests.ExampleHost;

namespace EvviRel.BranchAuthority.Tests;

public class BranchResolutionTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;

    public BranchResolutionTests(WebApplicationFactory<Program> factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task Branch_comes_from_the_claim_then_query_header_and_cookie()
    {
        var (bob, _) = await SignInAsync(_factory, "bob");
        // Bob's claim names South, so `?__branch=north` has no effect for him.
        Assert.Equal(South, await GetBranchIdAsync(bob, "/api/branch?__branch=north"));

        var (alice, cookies) = await SignInAsync(_factory, "alice");
        // Alice has no branch claim, and with no query, header or cookie her branch is null.
        Assert.Null(await GetBranchIdAsync(alice));
        Assert.Equal(North, await GetBranchIdAsync(alice, "/api/branch?__branch=north"));

        // A cookie prefixed with Bob's id is ignored for Alice, so her branch stays null.
        SetBranchCookie(cookies, $"{BobId}_{North}");
        Assert.Null(await GetBranchIdAsync(alice));
        SetBranchCookie(cookies, $"{AliceId}_{North}");
        Assert.Equal(North, await GetBranchIdAsync(alice));

        var request = new HttpRequestMessage(HttpMethod.Get, "/api/branch");
        // The cookie still says `{AliceId}_{North}`. Getting South here shows that the header
        // ranks above the cookie.
        request.Headers.Add("__branch", South);
        Assert.Contains(South, await (await alice.SendAsync(request)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Query_string_with_a_branch_cookie_switches_the_users_branch()
    {
        // A host of its own, so the user's cached branch does not reach the other tests.
        var host = _factory.WithWebHostBuilder(_ => { });
        var (alice, cookies) = await SignInAsync(host, "alice");
        SetBranchCookie(cookies, $"{AliceId}_{North}");
        var claimsCache = host.Services.GetRequiredService<IDistributedCache<AbpDynamicClaimCacheItem>>();
        var claimsKey = AbpDynamicClaimCacheItem.CalculateCacheKey(Guid.Parse(AliceId), null);
        // An empty entry is seeded only so its removal can be observed.
        await claimsCache.SetAsync(claimsKey, new AbpDynamicClaimCacheItem());

        Assert.Equal(South, await GetBranchIdAsync(alice, "/api/branch?__branch=south"));

        // The cookie is rewritten with the same `{userId}_{branchId}` form, now naming South.
        Assert.Equal($"{AliceId}_{South}", cookies.GetCookies(BaseUri)["__branch"]?.Value);
        Assert.Null(await claimsCache.GetAsync(claimsKey));
        // A new sign-in has no branch cookie and lands on the new branch through the user's cache.
        var (aliceElsewhere, _) = await SignInAsync(host, "alice");
        Assert.Equal(South, await GetBranchIdAsync(aliceElsewhere));
    }

    [Fact]
    public async Task Disabled_module_excluded_role_and_anonymous_requests_pass_through()
    {
        // With the module switched off, the query string is not read at all.
        var disabled = _factory.WithWebHostBuilder(builder => builder.UseSetting("BranchAuthority:IsEnabled", "false"));
        var (alice, _) = await SignInAsync(disabled, "alice");
        Assert.Null(await GetBranchIdAsync(alice, "/api/branch?__branch=north"));

        // Root is the user whose role the test name calls excluded, so the query is ignored for
        // them too.
        var (root, _) = await SignInAsync(_factory, "root");
        Assert.Null(await GetBranchIdAsync(root, "/api/branch?__branch=north"));

        var (anonymous, _) = await SignInAsync(_factory, null);
        Assert.Null(await GetBranchIdAsync(anonymous, "/api/branch?__branch=north"));

        // A signed-in identity without a user id claim, such as a service token, gets no branch.
        var withoutUserId = _factory.WithWebHostBuilder(builder => builder.ConfigureTestServices(services =>
            services.PostConfigure<CookieAuthenticationOptions>(CookieAuthenticationDefaults.AuthenticationScheme, options =>
                options.Events.OnValidatePrincipal = context =>
                {
                    // This runs on every cookie validation and swaps the signed-in principal for
                    // one holding only a Name claim. The non-empty authentication type keeps that
                    // principal authenticated.
                    context.ReplacePrincipal(new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "service")], "service")));
                    return Task.CompletedTask;
                })));
        var (service, _) = await SignInAsync(withoutUserId, "alice");
        Assert.Null(await GetBranchIdAsync(service));
    }
}
