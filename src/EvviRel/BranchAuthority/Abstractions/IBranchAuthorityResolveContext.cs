/*
 * Resolver input and output: the services to use and the id or name found.
 */
namespace EvviRel.BranchAuthority.Abstractions;

public interface IBranchAuthorityResolveContext
{
    IServiceProvider ServiceProvider { get; }

    string? AuthorityBranchIdOrName { get; set; }
}
