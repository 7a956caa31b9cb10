/*
 * Static helpers shared by the test classes. They provide fixed branch and user ids matching the
 * example's configuration, a client factory that keeps its own cookie jar and can sign a user in,
 * a setter for the branch cookie, and a reader for the branch id that `/api/branch` returns. The
 * clients and cookie containers are handed back together, so tests can inspect or plant cookies
 * for the same session.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Mvc.Testing.Handlers;

namespace EvviRel.BranchAuthority.Tests;

/// <summary>
/// Signs users of the example's appsettings.json in and reads the branch that /api/branch answers.
/// </summary>
public static class ExampleHost
{
    public const string North = "11111111-1111-1111-1111-111111111111";
    public const string South = "22222222-2222-2222-2222-222222222222";
    public const string West = "33333333-3333-3333-3333-333333333333";
    public const string AliceId = "aaaaaaaa-0000-0000-0000-000000000001";
    public const string BobId = "bbbbbbbb-0000-0000-0000-000000000002";

    /// <summary>
    /// Cookies are added and read against this URI, so it has to match the client's base address.
    /// </summary>
    public static readonly Uri BaseUri = new("http://localhost");

    public static async Task<(HttpClient Client, CookieContainer Cookies)> SignInAsync(
        WebApplicationFactory<Program> factory,
        string? userName)
    {
        // A new container per call makes each sign-in a separate browser session. The handler
        // stores the auth cookie from `/api/login` and sends it on later requests.
        var cookies = new CookieContainer();
        var client = factory.CreateDefaultClient(BaseUri, new CookieContainerHandler(cookies));
        // A null user name returns an anonymous client. A failed login throws from
        // `EnsureSuccessStatusCode`.
        if (userName != null)
        {
            (await client.PostAsync($"/api/login?userName={userName}", null)).EnsureSuccessStatusCode();
        }

        return (client, cookies);
    }

    public static void SetBranchCookie(CookieContainer cookies, string value)
    {
        // No path or domain is set, so `Add` takes the domain from `BaseUri`.
        cookies.Add(BaseUri, new Cookie("__branch", value));
    }

    public static async Task<string?> GetBranchIdAsync(HttpClient client, string url = "/api/branch")
    {
        var branch = await client.GetFromJsonAsync<JsonElement>(url);
        // A JSON null `id` comes back as a null string, which the tests read as no branch.
        return branch.GetProperty("id").GetString();
    }
}
