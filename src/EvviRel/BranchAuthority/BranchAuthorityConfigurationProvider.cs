/*
 * Works out the current request's branch. ResolveAsync runs the configured resolvers in order
 * until one gives a non-blank id or name. GetAsync then looks that value up as a Guid when it
 * parses as one, and as a name otherwise, and throws when the store has no match. For a signed-in
 * user it then checks membership and records a foreign branch or a failed check on the result
 * rather than refusing the branch. The result goes into the scoped accessor only when the caller
 * asks, so later code in the request can read those flags.
 */
using EvviRel.BranchAuthority.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Users;

namespace EvviRel.BranchAuthority;

public class BranchAuthorityConfigurationProvider : IBranchAuthorityConfigurationProvider, ITransientDependency
{
    private readonly IServiceProvider _serviceProvider;
    private readonly EvviRelBranchAuthorityResolveOptions _resolveOptions;
    private readonly IBranchAuthorityResolveResultAccessor _resolveResultAccessor;
    private readonly IBranchAuthorityStore _branchAuthorityStore;
    private readonly ICurrentUser _currentUser;
    private readonly ILogger<BranchAuthorityConfigurationProvider> _logger;

    public BranchAuthorityConfigurationProvider(
        IServiceProvider serviceProvider,
        IOptions<EvviRelBranchAuthorityResolveOptions> resolveOptions,
        IBranchAuthorityResolveResultAccessor resolveResultAccessor,
        IBranchAuthorityStore branchAuthorityStore,
        ICurrentUser currentUser,
        ILogger<BranchAuthorityConfigurationProvider> logger)
    {
        _serviceProvider = serviceProvider;
        // The options value is read once per instance; the provider is transient, so each
        // resolution from the container reads it again.
        _resolveOptions = resolveOptions.Value;
        _resolveResultAccessor = resolveResultAccessor;
        _branchAuthorityStore = branchAuthorityStore;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<BranchAuthorityConfiguration?> GetAsync(bool saveResolveResult = false)
    {
        var resolveResult = await ResolveAsync();
        if (saveResolveResult)
        {
            // The result is saved before the lookup and membership check, but as the same object,
            // so the flags set below still reach readers of the accessor. If the store lookup
            // throws, the saved result still holds the resolved id or name.
            _resolveResultAccessor.Result = resolveResult;
        }

        var idOrName = resolveResult.AuthorityBranchIdOrName;
        if (idOrName == null)
        {
            return null;
        }

        // A value such as "Main" fails Guid.TryParse and is looked up by name. A branch whose name
        // is itself a Guid string can therefore only be found by its id.
        var branch = (Guid.TryParse(idOrName, out var id)
                         ? await _branchAuthorityStore.FindAsync(id)
                         : await _branchAuthorityStore.FindAsync(idOrName))
                     ?? throw new AbpException($"There is no branch with the id or name: {idOrName}");

        // A branch the user does not belong to, or whose membership could not be checked, is still
        // returned: the middleware lets reads through under it and stops writes.
        if (_currentUser.Id.HasValue)
        {
            try
            {
                // Anonymous requests skip this check, so neither flag is set for them.
                if (!await _branchAuthorityStore.IsUserInBranchAsync(_currentUser.Id.Value, branch.Id))
                {
                    resolveResult.ForeignBranchAuthorityId = branch.Id;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the branch is still returned;
                // MembershipLookupFailed tells later readers that membership is unknown rather
                // than denied.
                _logger.LogException(ex);
                resolveResult.MembershipLookupFailed = true;
            }
        }

        return branch;
    }

    /// <summary>
    /// Runs the resolvers in order and stops at the first that supplies an id or name.
    /// </summary>
    protected virtual async Task<BranchAuthorityResolveResult> ResolveAsync()
    {
        // A fresh result is built on each call, so two GetAsync calls in one request run the
        // resolvers twice.
        var result = new BranchAuthorityResolveResult();
        var context = new BranchAuthorityResolveContext(_serviceProvider);
        // One context is shared by all resolvers and each resolver may overwrite its value. Only a
        // non-blank value stops the loop, and an empty resolver list leaves the id or name null.
        foreach (var resolver in _resolveOptions.BranchAuthorityResolvers)
        {
            await resolver.ResolveAsync(context);
            // Whitespace counts as nothing, so a header value of " " lets the next resolver try.
            // AppliedResolvers therefore gets at most one name.
            if (!context.AuthorityBranchIdOrName.IsNullOrWhiteSpace())
            {
                result.AuthorityBranchIdOrName = context.AuthorityBranchIdOrName;
                result.AppliedResolvers.Add(resolver.Name);
                break;
            }
        }

        return result;
    }
}
