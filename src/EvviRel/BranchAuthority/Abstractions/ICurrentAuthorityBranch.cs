namespace EvviRel.BranchAuthority.Abstractions;

/// <summary>
/// The authority branch of the current async flow, the way ICurrentTenant holds the tenant.
/// </summary>
public interface ICurrentAuthorityBranch
{
    Guid? Id { get; }

    string? Name { get; }

    bool IsAvailable { get; }

    /// <summary>
    /// Changes the current branch until the returned object is disposed, which restores the
    /// previous one.
    /// </summary>
    IDisposable Change(Guid? id, string? name = null);
}
