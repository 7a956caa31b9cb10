namespace EvviRel.BranchAuthority.Abstractions;

public class BranchAuthorityResolveResult
{
    public string? AuthorityBranchIdOrName { get; set; }

    /// <summary>
    /// The name of the resolver that supplied the branch.
    /// </summary>
    public List<string> AppliedResolvers { get; } = new();

    /// <summary>
    /// The id of the resolved branch when the signed-in user does not belong to it.
    /// </summary>
    public Guid? ForeignBranchAuthorityId { get; set; }

    public bool MembershipLookupFailed { get; set; }
}
