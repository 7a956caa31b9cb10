/*
 * Keeps the branch in an AsyncLocal, so one singleton serves all requests. A value set by Change
 * flows into awaited and child async work but never back to callers. IsAvailable is false whenever
 * the id is null, even when a name is set.
 */
using EvviRel.BranchAuthority.Abstractions;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace EvviRel.BranchAuthority;

public class CurrentAuthorityBranch : ICurrentAuthorityBranch, ISingletonDependency
{
    private readonly AsyncLocal<BranchInfo?> _currentBranch = new();

    public Guid? Id => _currentBranch.Value?.Id;

    public string? Name => _currentBranch.Value?.Name;

    public bool IsAvailable => Id.HasValue;

    public IDisposable Change(Guid? id, string? name = null)
    {
        var parentBranch = _currentBranch.Value;
        _currentBranch.Value = new BranchInfo(id, name);
        // Disposing restores the branch captured when Change ran, so nested changes unwind in
        // order.
        return new DisposeAction(() => _currentBranch.Value = parentBranch);
    }

    private record BranchInfo(Guid? Id, string? Name);
}
