using EvviRel.BranchAuthority.Abstractions;
using Volo.Abp.DependencyInjection;

namespace EvviRel.BranchAuthority;

/// <summary>
/// Scoped, so the middleware, the configuration provider and the error page of one request share
/// one result.
/// </summary>
public class BranchAuthorityResolveResultAccessor : IBranchAuthorityResolveResultAccessor, IScopedDependency
{
    public BranchAuthorityResolveResult? Result { get; set; }
}
