/*
 * Adds the branch-authority middleware to the ASP.NET Core request pipeline at the point where it
 * is called.
 */
using EvviRel.BranchAuthority.AspNetCore;

namespace Microsoft.AspNetCore.Builder;

public static class EvviRelAspNetCoreBranchAuthorityApplicationBuilderExtensions
{
    public static IApplicationBuilder UseBranchAuthority(
        this IApplicationBuilder app)
    {
        return app.UseMiddleware<BranchAuthorityMiddleware>();
    }
}
