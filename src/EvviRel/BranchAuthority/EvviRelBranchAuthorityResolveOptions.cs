using EvviRel.BranchAuthority.Abstractions;

namespace EvviRel.BranchAuthority;

public class EvviRelBranchAuthorityResolveOptions
{
    /// <summary>
    /// Tried in order; the first that supplies an id or name wins.
    /// </summary>
    public List<IBranchAuthorityResolveContributor> BranchAuthorityResolvers { get; } = new();
}
