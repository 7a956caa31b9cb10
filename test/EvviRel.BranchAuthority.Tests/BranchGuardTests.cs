/*
 * Tests of what happens after a branch is resolved but cannot be used: it is foreign to the user,
 * unknown, or its membership lookup fails. Reads are still answered and flagged with an
 * `X-Branch-Fallback` header naming the branch. Writes and unknown branches get JSON errors whose
 * codes start with `EvviRel.BranchAuthority:`. Tests that seed caches, replace services or change
 * settings build their own host with `WithWebHostBuilder`, so cached entries and swapped stores do
 * not reach the shared fixture. `AssertErrorAsync` checks status, media type, error code and a
 * non-empty message together.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using EvviRel.BranchAuthority.Abstractions;
using EvviRel.BranchAuthority.Example;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Caching;
using Volo.Abp.Security.Claims;
using static EvviRel.BranchAuthority.Tests.ExampleHost;

namespace EvviRel.BranchAuthority.Tests;

public class BranchGuardTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly WebApplicationFactory<Program> _factory;

    public BranchGuardTests(WebApplicationFactory<Program> factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task Foreign_branch_serves_reads_under_it_and_forbids_writes()
    {
        var (alice, _) = await SignInAsync(_factory, "alice");

        var read = await alice.GetAsync("/api/branch?__branch=west");
        Assert.Equal(West, read.Headers.GetValues("X-Branch-Fallback").Single());
        Assert.Contains(West, await read.Content.ReadAsStringAsync());

        // The POST has no body. Writing under a foreign branch is expected to give 403 with code
        // `010003`.
        await AssertErrorAsync(await alice.PostAsync("/api/branch?__branch=west", null), HttpStatusCode.Forbidden, "010003");
    }

    [Fact]
    public async Task Foreign_branch_from_the_users_cache_is_removed_from_both_caches()
    {
        // An empty builder still yields a separate host, with caches that no other test sees.
        var host = _factory.WithWebHostBuilder(_ => { });
        var branchCache = host.Services.GetRequiredService<IDistributedCache<EvviRelUserCurrentAuthorityBranchCacheItem>>();
        var claimsCache = host.Services.GetRequiredService<IDistributedCache<AbpDynamicClaimCacheItem>>();
        var aliceId = Guid.Parse(AliceId);
        // The null argument is the tenant, and the same null is used for both cache keys.
        var branchKey = EvviRelUserCurrentAuthorityBranchCacheItem.CalculateCacheKey(aliceId, null);
        // This seeds Alice's cached branch as West before she signs in. With no query, header or
        // cookie, that cached entry is the only source of her branch.
        await branchCache.SetAsync(branchKey, new EvviRelUserCurrentAuthorityBranchCacheItem(aliceId, null, Guid.Parse(West)));
        // An empty claims entry is seeded only so the test can see it removed.
        await claimsCache.SetAsync(AbpDynamicClaimCacheItem.CalculateCacheKey(aliceId, null), new AbpDynamicClaimCacheItem());
        var (alice, _) = await SignInAsync(host, "alice");

        var read = await alice.GetAsync("/api/branch");

        Assert.Equal(West, read.Headers.GetValues("X-Branch-Fallback").Single());
        Assert.Null(await branchCache.GetAsync(branchKey));
        Assert.Null(await claimsCache.GetAsync(AbpDynamicClaimCacheItem.CalculateCacheKey(aliceId, null)));
    }

    [Fact]
    public async Task Failed_membership_lookup_serves_reads_and_answers_writes_with_503()
    {
        // This replaces the branch store with one whose membership check throws, which differs
        // from a user who is simply not a member.
        var host = _factory.WithWebHostBuilder(builder => builder.ConfigureTestServices(services =>
            services.AddSingleton<IBranchAuthorityStore, MembershipFailingStore>()));
        var (alice, _) = await SignInAsync(host, "alice");

        var read = await alice.GetAsync("/api/branch?__branch=north");
        Assert.Equal(North, read.Headers.GetValues("X-Branch-Fallback").Single());

        // A failed lookup answers writes with 503 and code `010004`, while the read above still
        // falls back with a 200.
        await AssertErrorAsync(await alice.PostAsync("/api/branch?__branch=north", null), HttpStatusCode.ServiceUnavailable, "010004");
    }

    [Fact]
    public async Task Unknown_branch_drops_the_cookie_and_cached_branch_or_signs_a_claim_user_out()
    {
        // This points the BranchId of the user at index 1 in `Example:Users` at a value that names
        // no branch. The Bob part of this test depends on it.
        var host = _factory.WithWebHostBuilder(builder => builder.UseSetting("Example:Users:1:BranchId", "nowhere"));
        var branchCache = host.Services.GetRequiredService<IDistributedCache<EvviRelUserCurrentAuthorityBranchCacheItem>>();
        var aliceId = Guid.Parse(AliceId);
        var branchKey = EvviRelUserCurrentAuthorityBranchCacheItem.CalculateCacheKey(aliceId, null);
        // Alice's cache is seeded with North, yet the unknown cookie below is expected to clear
        // this entry too, not fall back to it.
        await branchCache.SetAsync(branchKey, new EvviRelUserCurrentAuthorityBranchCacheItem(aliceId, null, Guid.Parse(North)));
        var (alice, cookies) = await SignInAsync(host, "alice");
        // The cookie takes the form `{userId}_{branchId}`. A fresh GUID guarantees a branch id
        // that no branch has.
        SetBranchCookie(cookies, $"{AliceId}_{Guid.NewGuid()}");

        await AssertErrorAsync(await alice.GetAsync("/api/branch"), HttpStatusCode.NotFound, "010004");
        Assert.Null(cookies.GetCookies(BaseUri)["__branch"]);
        Assert.Null(await branchCache.GetAsync(branchKey));

        var (bob, _) = await SignInAsync(host, "bob");
        // Bob's branch comes from his claim, so an unknown branch there cannot be dropped like a
        // cookie. A browser request gets a 302 back to the same URL with a resolve-error header,
        // and the next request then succeeds.
        var redirect = await bob.GetAsync("/api/branch");
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        Assert.Equal("http://localhost/api/branch", redirect.Headers.Location?.ToString());
        Assert.True(redirect.Headers.Contains("Abp-AuthorityBranch-Resolve-Error"));
        Assert.Equal(HttpStatusCode.OK, (await bob.GetAsync("/api/branch")).StatusCode);

        (bob, _) = await SignInAsync(host, "bob");
        var ajax = new HttpRequestMessage(HttpMethod.Get, "/api/branch");
        // `X-Requested-With: XMLHttpRequest` marks the request as AJAX. It gets the JSON 404
        // instead of the redirect.
        ajax.Headers.Add("X-Requested-With", "XMLHttpRequest");
        await AssertErrorAsync(await bob.SendAsync(ajax), HttpStatusCode.NotFound, "010004");
    }

    private static async Task AssertErrorAsync(HttpResponseMessage response, HttpStatusCode statusCode, string code)
    {
        Assert.Equal(statusCode, response.StatusCode);
        Assert.Equal("application/json", response.Content.Headers.ContentType?.MediaType);
        var error = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error");
        Assert.Equal($"EvviRel.BranchAuthority:{code}", error.GetProperty("code").GetString());
        Assert.False(string.IsNullOrEmpty(error.GetProperty("message").GetString()));
    }

    /// <summary>
    /// The store reuses the in-memory store's configuration-based data and overrides only the
    /// membership check.
    /// </summary>
    private class MembershipFailingStore : InMemoryBranchAuthorityStore
    {
        public MembershipFailingStore(IConfiguration configuration)
            : base(configuration)
        {
        }

        /// <summary>
        /// Throwing, rather than returning false, is what makes the guard treat the lookup as
        /// failed instead of the user as a non-member.
        /// </summary>
        public override Task<bool> IsUserInBranchAsync(Guid userId, Guid branchId) =>
            throw new InvalidOperationException("The membership store is down.");
    }
}
