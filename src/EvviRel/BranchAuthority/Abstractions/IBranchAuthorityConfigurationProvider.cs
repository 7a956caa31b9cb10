namespace EvviRel.BranchAuthority.Abstractions;

public interface IBranchAuthorityConfigurationProvider
{
    /// <summary>
    /// Resolves the request's branch and finds it in the store; null when no resolver supplied one.
    /// </summary>
    Task<BranchAuthorityConfiguration?> GetAsync(bool saveResolveResult = false);
}
