/*
 * Loads the branches and the users, with each user's branch memberships, once from the "Example"
 * configuration section and answers the store's lookups from those lists. Branches are matched by
 * id or by exact name. Membership and branch roles are found by matching the user's id first and
 * then a branch id within that user's Branches list. As a singleton, it does not see configuration
 * changes made after startup.
 */
using EvviRel.BranchAuthority.Abstractions;
using Volo.Abp.DependencyInjection;

namespace EvviRel.BranchAuthority.Example;

/// <summary>
/// The example's branches, users and memberships, read from the "Example" configuration section.
/// </summary>
public class InMemoryBranchAuthorityStore : IBranchAuthorityStore, ISingletonDependency
{
    private readonly ExampleData _data;

    public InMemoryBranchAuthorityStore(IConfiguration configuration)
    {
        // Get returns null when the section is missing; the fallback to new() leaves empty lists,
        // so every lookup then finds nothing instead of failing.
        _data = configuration.GetSection("Example").Get<ExampleData>() ?? new();
    }

    /// <summary>
    /// The comparison is exact and case-sensitive; when names repeat, the first user in the list
    /// wins.
    /// </summary>
    public ExampleUser? FindUser(string userName) => _data.Users.FirstOrDefault(u => u.UserName == userName);

    public Task<BranchAuthorityConfiguration?> FindAsync(Guid id) =>
        Task.FromResult(_data.Branches.FirstOrDefault(b => b.Id == id));

    public Task<BranchAuthorityConfiguration?> FindAsync(string name) =>
        Task.FromResult(_data.Branches.FirstOrDefault(b => b.Name == name));

    public virtual Task<bool> IsUserInBranchAsync(Guid userId, Guid branchId) =>
        Task.FromResult(FindMembership(userId, branchId) != null);

    /// <summary>
    /// This is null both when the user is not in the branch and when the membership lists no roles.
    /// </summary>
    public Task<string[]?> GetUserBranchRolesAsync(Guid userId, Guid branchId) =>
        Task.FromResult(FindMembership(userId, branchId)?.Roles);

    private ExampleMembership? FindMembership(Guid userId, Guid branchId) =>
        _data.Users.FirstOrDefault(u => u.Id == userId)?.Branches.FirstOrDefault(m => m.BranchId == branchId);
}

public class ExampleData
{
    public List<BranchAuthorityConfiguration> Branches { get; set; } = [];

    public List<ExampleUser> Users { get; set; } = [];
}

public class ExampleUser
{
    public Guid Id { get; set; }

    public string UserName { get; set; } = "";

    public string[] Roles { get; set; } = [];

    /// <summary>
    /// This is only issued as the branchid claim at login; it is separate from the Branches
    /// memberships used for membership checks.
    /// </summary>
    public string? BranchId { get; set; }

    public List<ExampleMembership> Branches { get; set; } = [];
}

public class ExampleMembership
{
    public Guid BranchId { get; set; }

    public string[]? Roles { get; set; }
}
