/*
 * One source of a branch id or name, run in configured resolver order.
 */
namespace EvviRel.BranchAuthority.Abstractions;

public interface IBranchAuthorityResolveContributor
{
    string Name { get; }

    Task ResolveAsync(IBranchAuthorityResolveContext context);
}
