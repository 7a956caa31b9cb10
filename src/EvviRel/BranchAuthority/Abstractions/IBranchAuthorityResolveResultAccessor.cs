/*
 * Holds one request's resolve result once the provider is asked to save it.
 */
namespace EvviRel.BranchAuthority.Abstractions;

public interface IBranchAuthorityResolveResultAccessor
{
    BranchAuthorityResolveResult? Result { get; set; }
}
