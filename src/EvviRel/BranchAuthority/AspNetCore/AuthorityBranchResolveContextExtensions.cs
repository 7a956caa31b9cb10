/*
 * Reads the ASP.NET Core branch-authority options from the resolve context's service provider, and
 * throws if they are not registered.
 */
using EvviRel.BranchAuthority.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace EvviRel.BranchAuthority.AspNetCore;

public static class AuthorityBranchResolveContextExtensions
{
	public static EvviRelAspNetCoreAuthorityBranchOptions GetEvviRelAspNetCoreAuthorityBranchOptions(
		this IBranchAuthorityResolveContext context)
	{
		return context.ServiceProvider
			.GetRequiredService<IOptions<EvviRelAspNetCoreAuthorityBranchOptions>>().Value;
	}
}
