/*
 * The mutable context ResolveAsync creates once per resolution and passes to each resolver in
 * turn. The provider checks the id or name a resolver leaves here right after that resolver
 * returns.
 */
using EvviRel.BranchAuthority.Abstractions;

namespace EvviRel.BranchAuthority;

public class BranchAuthorityResolveContext : IBranchAuthorityResolveContext
{
    public IServiceProvider ServiceProvider { get; }

    public string? AuthorityBranchIdOrName { get; set; }

    public BranchAuthorityResolveContext(IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
    }
}
