/*
 * Hosts the example with cookie sign-in and the ABP module graph, initialized against the app's
 * own service provider. Authentication runs before the branch-authority middleware, so the
 * request's principal and claims exist when resolvers read them. The login endpoint issues a
 * cookie carrying the user's id, name, roles and optional branch claim. /api/branch echoes the
 * current branch and culture as the pipeline leaves them, and the application-configuration
 * endpoint returns what the registered contributors build.
 */
using System.Globalization;
using System.Security.Claims;
using EvviRel.BranchAuthority;
using EvviRel.BranchAuthority.Abstractions;
using EvviRel.BranchAuthority.AspNetCore;
using EvviRel.BranchAuthority.Example;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Volo.Abp;
using Volo.Abp.AspNetCore.Mvc.ApplicationConfigurations;
using Volo.Abp.Modularity;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
builder.Services.AddApplication<ExampleModule>();

var app = builder.Build();
// This runs after Build and before the pipeline handles requests, so the ABP modules initialize
// against the same provider the endpoints resolve from.
app.Services.GetRequiredService<IAbpApplicationWithExternalServiceProvider>().Initialize(app.Services);
app.UseRequestLocalization();
app.UseAuthentication();
app.UseBranchAuthority();

// Signs the named user in with a cookie; the identity's authentication type is the cookie scheme.
app.MapPost("/api/login", async (HttpContext httpContext, string userName, InMemoryBranchAuthorityStore store) =>
{
    // The store is injected as its own class because FindUser is not part of the store interface.
    var user = store.FindUser(userName);
    if (user == null)
    {
        return Results.NotFound();
    }

    var identity = new ClaimsIdentity(CookieAuthenticationDefaults.AuthenticationScheme);
    // The user id is stored as a Guid string; FindUserId parses this claim, and it becomes
    // ICurrentUser.Id and the key for membership checks.
    identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()));
    identity.AddClaim(new Claim(ClaimTypes.Name, user.UserName));
    identity.AddClaims(user.Roles.Select(role => new Claim(ClaimTypes.Role, role)));
    // A user without BranchId gets no branchid claim, so the current-user resolver supplies
    // nothing and later resolvers get their turn.
    if (user.BranchId != null)
    {
        identity.AddClaim(new Claim(CurrentUserAuthorityBranchResolveContributor.BranchIdClaimType, user.BranchId));
    }

    await httpContext.SignInAsync(new ClaimsPrincipal(identity));
    return Results.Ok();
});

// Both GET and POST are mapped, so a read and a write can be tried under the same resolved branch.
app.MapMethods("/api/branch", ["GET", "POST"], (ICurrentAuthorityBranch branch) =>
    new { branch.Id, branch.Name, Culture = CultureInfo.CurrentCulture.Name });

app.MapGet("/api/abp/application-configuration", (AbpApplicationConfigurationAppService service) => service.GetAsync());

app.Run();

namespace EvviRel.BranchAuthority.Example
{
    [DependsOn(typeof(EvviRelAspNetCoreBranchAuthorityModule))]
    public class ExampleModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            // This binds the "BranchAuthority" section onto IsEnabled and ExcludedRoles; absent
            // keys keep their defaults (enabled, no excluded roles).
            Configure<EvviRelBranchAuthorityOptions>(context.Services.GetConfiguration().GetSection("BranchAuthority"));
            // This registers the named "Default" HttpClient, which runs every pre-configured proxy
            // client action when the client is created.
            context.Services.AddHttpClientProxies(typeof(ExampleModule).Assembly, "Default");
        }
    }
}

public partial class Program;
