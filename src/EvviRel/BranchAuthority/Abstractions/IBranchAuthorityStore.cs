namespace EvviRel.BranchAuthority.Abstractions;

/// <summary>
/// The application's branches and memberships; the application registers its implementation.
/// </summary>
public interface IBranchAuthorityStore
{
    Task<BranchAuthorityConfiguration?> FindAsync(Guid id);

    Task<BranchAuthorityConfiguration?> FindAsync(string name);

    Task<bool> IsUserInBranchAsync(Guid userId, Guid branchId);

    /// <summary>
    /// The user's roles in the branch, or null when the user has no branch roles there.
    /// </summary>
    Task<string[]?> GetUserBranchRolesAsync(Guid userId, Guid branchId);
}
