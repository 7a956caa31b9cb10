/*
 * Resolves the authority branch for each request and runs the rest of the pipeline inside it.
 * InvokeAsync passes the request straight on when the feature is disabled or an authenticated user
 * holds an excluded role. Otherwise it asks the configuration provider for the branch, then reads
 * the resolve result accessor to decide whether the request is a fallback. Fallback write requests
 * are answered with 403 or 503 instead of reaching next. When an authenticated user's resolved
 * branch differs from the current one, next runs inside a changed branch scope. Inside that scope
 * the branch cookie and two caches keyed by user and tenant are updated, and a request culture may
 * be applied from the default language setting.
 */
using EvviRel.BranchAuthority.Abstractions;
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.RequestLocalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp;
using Volo.Abp.Caching;
using Microsoft.Extensions.Options;
using Volo.Abp.AspNetCore.Middleware;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Localization;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;
using Volo.Abp.Settings;
using Volo.Abp.Users;

namespace EvviRel.BranchAuthority.AspNetCore
{
    /// <summary>
    /// This middleware should be placed right after authentication middleware
    /// It's needed to store the current authority branch in the cache and also calls the next middleware in the pipeline
    /// </summary>
    public class BranchAuthorityMiddleware : AbpMiddlewareBase, ITransientDependency
    {
        /// <summary>
        /// Response header set on fallback responses; its value is the branch id that was made
        /// current.
        /// </summary>
        public const string BranchFallbackHeaderName = "X-Branch-Fallback";

        /// <summary>
        /// Starts as the null logger, so logged exceptions are discarded until another logger is
        /// assigned.
        /// </summary>
        public ILogger<BranchAuthorityMiddleware> Logger { get; set; }

        private readonly IBranchAuthorityConfigurationProvider _authorityBranchConfigurationProvider;
        private readonly ICurrentAuthorityBranch _currentAuthorityBranch;
        private readonly EvviRelAspNetCoreAuthorityBranchOptions _options;
        private readonly IBranchAuthorityResolveResultAccessor _authorityBranchResolveResultAccessor;
        private readonly ICurrentUser _currentUser;
        private readonly ICurrentTenant _currentTenant;
        private readonly EvviRelBranchAuthorityOptions _branchAuthorityOptions;

        public BranchAuthorityMiddleware(
            IBranchAuthorityConfigurationProvider authorityBranchConfigurationProvider,
            ICurrentAuthorityBranch currentAuthorityBranch,
            IOptions<EvviRelAspNetCoreAuthorityBranchOptions> options,
            IBranchAuthorityResolveResultAccessor branchAuthorityResolveResultAccessor,
            ICurrentUser currentUser,
            ICurrentTenant currentTenant,
            IOptions<EvviRelBranchAuthorityOptions> branchAuthorityOptions
        )
        {
            Logger = NullLogger<BranchAuthorityMiddleware>.Instance;

            _authorityBranchConfigurationProvider = authorityBranchConfigurationProvider;
            _currentAuthorityBranch = currentAuthorityBranch;
            _authorityBranchResolveResultAccessor = branchAuthorityResolveResultAccessor;
            _currentUser = currentUser;
            _currentTenant = currentTenant;
            _branchAuthorityOptions = branchAuthorityOptions.Value;
            _options = options.Value;
        }

        public override async Task InvokeAsync(HttpContext context, RequestDelegate next)
        {

            // With the feature off, nothing is resolved, no branch is changed and no error is
            // written.
            if (!_branchAuthorityOptions.IsEnabled)
            {
                await next(context);
                return;
            }

            // Only authenticated users are checked, and a single shared role is enough to skip
            // resolution entirely. An empty ExcludedRoles never matches.
            if (_currentUser.Id is not null
                && _branchAuthorityOptions.ExcludedRoles.Any(x => _currentUser.Roles.Contains(x))
                )
            {
                await next(context);
                return;
            }

            // Stays null if the provider throws and no response is written below; the request then
            // goes on with no branch configuration.
            BranchAuthorityConfiguration authorityBranchConfiguration = null;

            try
            {
                // The checks that follow, in both the catch block and after it, read the resolve
                // result accessor after this call, so this call has to come first.
                authorityBranchConfiguration = await _authorityBranchConfigurationProvider.GetAsync(true);

            }
            catch (Exception ex)
            {
                // The checks run in a fixed order: a foreign-branch write gets 403, a failed
                // membership lookup gets 503, and anything else goes to ErrorPageBuilder. A
                // foreign-branch read falls through to the later checks.
                Logger.LogException(ex);
                // For write requests to foreign branches, reject (exception already thrown by provider)
                if (ex is BusinessException { Code: "EvviRel.BranchAuthority:010003" }
                    || (_authorityBranchResolveResultAccessor.Result?.ForeignBranchAuthorityId is not null
                    && IsWriteRequest(context))
                    )
                {
                    await RejectForeignBranchWriteAsync(context);
                    return;
                }
                if (_authorityBranchResolveResultAccessor.Result?.MembershipLookupFailed is true
                    || EvviRelAspNetCoreAuthorityBranchOptions.IsBranchAuthorityException(ex))
                {
                    await WriteMembershipLookupFailedAsync(context);
                    return;
                }
                // If the builder returns false, the exception is swallowed and processing
                // continues with a null configuration.
                if (await _options.ErrorPageBuilder(context, ex))
                {
                    return;
                }
            }

            var authorityBranchResolveResult = _authorityBranchResolveResultAccessor.Result;
            // A fallback means a branch id or name was resolved, but it is either a foreign branch
            // or it came after a failed membership lookup. For example, AuthorityBranchIdOrName
            // "x" with ForeignBranchAuthorityId set gives true, and with neither flag set gives
            // false.
            var isFallback = authorityBranchResolveResult?.AuthorityBranchIdOrName != null
                && (authorityBranchResolveResult.ForeignBranchAuthorityId is not null
                    || authorityBranchResolveResult.MembershipLookupFailed);

            // Fallback reads are let through. Fallback writes are refused, and the foreign case is
            // checked before the lookup failure.
            if (isFallback && IsWriteRequest(context))
            {
                if (authorityBranchResolveResult.ForeignBranchAuthorityId is not null)
                {
                    await RejectForeignBranchWriteAsync(context);
                }
                else
                {
                    await WriteMembershipLookupFailedAsync(context);
                }
                return;
            }

            // Anonymous requests, and requests whose resolved id already equals the current id,
            // skip this block. Two null ids count as equal. Those requests get no header, cookie,
            // cache or culture work.
            if (authorityBranchConfiguration?.Id != _currentAuthorityBranch.Id
                && _currentUser.Id is not null)
            {
                // The changed branch stays in effect for everything down to and including next,
                // because the using scope ends only after next completes.
                using (
                    _currentAuthorityBranch.Change(authorityBranchConfiguration?.Id, authorityBranchConfiguration?.Name)
                   )
                {
                    if (isFallback)
                    {
                        context.Response.Headers[BranchFallbackHeaderName] = _currentAuthorityBranch.Id?.ToString();
                    }

                    // The cookie is rewritten only when the query-string resolver was applied, the
                    // lookup succeeded, and a cookie already exists whose text does not contain
                    // the current id. If no cookie is present, none is created here.
                    if (_authorityBranchResolveResultAccessor.Result != null
                        && !_authorityBranchResolveResultAccessor.Result.MembershipLookupFailed
                        && _authorityBranchResolveResultAccessor.Result.AppliedResolvers.Contains(QueryStringAuthorityBranchResolveContributor.ContributorName)
                        && context.Request.Cookies[_options.BranchAuthorityKey] != null
                        && !context.Request.Cookies[_options.BranchAuthorityKey].Contains($"{_currentAuthorityBranch.Id}")
                        )
                    {
                        EvviRelAuthorityBranchCookieHelper.SetAuthorityBranch(
                            context,
                            _currentUser.Id.Value,
                            _currentAuthorityBranch.Id,
                            _options.BranchAuthorityKey);

                        // Removing the dynamic claim entry and storing the new branch under the
                        // same user and tenant key means later requests see the switched branch.
                        var distributedCache = context.RequestServices.GetRequiredService<IDistributedCache<AbpDynamicClaimCacheItem>>();

                        await distributedCache.RemoveAsync(AbpDynamicClaimCacheItem.CalculateCacheKey(_currentUser.Id.Value, _currentTenant.Id));

                        var userAuthorityDistributedCache = context.RequestServices.GetRequiredService<IDistributedCache<EvviRelUserCurrentAuthorityBranchCacheItem>>();

                        await userAuthorityDistributedCache.SetAsync(
                            EvviRelUserCurrentAuthorityBranchCacheItem.CalculateCacheKey(_currentUser.Id.Value, _currentTenant.Id),
                            new EvviRelUserCurrentAuthorityBranchCacheItem(_currentUser.Id.Value, _currentTenant.Id, _currentAuthorityBranch.Id));
                    }

                    // When the last applied resolver was the cache one and it produced a foreign
                    // branch, both cache entries for this user and tenant are removed, so the
                    // stale cached choice is not reused.
                    if (_authorityBranchResolveResultAccessor.Result is not null
                        && _authorityBranchResolveResultAccessor.Result.ForeignBranchAuthorityId is not null
                        && _authorityBranchResolveResultAccessor.Result.AppliedResolvers.LastOrDefault() == CacheAuthorityBranchResolveContributor.ContributorName)
                    {
                        var distributedCache = context.RequestServices.GetRequiredService<IDistributedCache<AbpDynamicClaimCacheItem>>();

                        await distributedCache.RemoveAsync(AbpDynamicClaimCacheItem.CalculateCacheKey(_currentUser.Id.Value, _currentTenant.Id));

                        var userAuthorityDistributedCache = context.RequestServices.GetRequiredService<IDistributedCache<EvviRelUserCurrentAuthorityBranchCacheItem>>();

                        await userAuthorityDistributedCache.RemoveAsync(EvviRelUserCurrentAuthorityBranchCacheItem.CalculateCacheKey(_currentUser.Id.Value, _currentTenant.Id));
                    }

                    // Culture is applied only on this path, so requests that skip the branch
                    // change keep whatever culture the earlier middleware set.
                    var requestCulture = await TryGetRequestCultureAsync(context);
                    if (requestCulture != null)
                    {
                        CultureInfo.CurrentCulture = requestCulture.Culture;
                        CultureInfo.CurrentUICulture = requestCulture.UICulture;
                        AbpRequestCultureCookieHelper.SetCultureCookie(context, requestCulture);
                        // Marks in the request items that the culture cookie was written during
                        // this request.
                        context.Items["__AbpSetCultureCookie"] = true;
                    }
                    await next(context);
                }
            }
            else
            {
                await next(context);
            }
        }

        /// <summary>
        /// Every method except GET, HEAD, OPTIONS and TRACE counts as a write; for example, POST,
        /// PUT, PATCH and DELETE all return true.
        /// </summary>
        private static bool IsWriteRequest(HttpContext context)
        {
            return !HttpMethods.IsGet(context.Request.Method)
                   && !HttpMethods.IsHead(context.Request.Method)
                   && !HttpMethods.IsOptions(context.Request.Method)
                   && !HttpMethods.IsTrace(context.Request.Method);
        }

        /// <summary>
        /// Answers with 503 and the membership-lookup-failed exception. Both the catch block and
        /// the fallback check use it.
        /// </summary>
        private static Task WriteMembershipLookupFailedAsync(HttpContext context)
        {
            return EvviRelAspNetCoreAuthorityBranchOptions.WriteErrorResponseAsync(
                context,
                EvviRelAspNetCoreAuthorityBranchOptions.CreateMembershipLookupFailedException(),
                HttpStatusCode.ServiceUnavailable);
        }

        /// <summary>
        /// Answers with 403 using the same error code that the catch block matches, so
        /// provider-thrown and locally detected foreign writes get the same response.
        /// </summary>
        private static Task RejectForeignBranchWriteAsync(HttpContext context)
        {
            return EvviRelAspNetCoreAuthorityBranchOptions.WriteErrorResponseAsync(
                context,
                new BusinessException(
                    code: "EvviRel.BranchAuthority:010003",
                    message: "The requested branch is not assigned to the current user.",
                    logLevel: LogLevel.Warning),
                HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// Returns a culture only when the request-localization feature exists but no provider
        /// chose the culture. In that case the culture comes from the DefaultLanguage setting;
        /// otherwise it returns null.
        /// </summary>
        private async Task<RequestCulture> TryGetRequestCultureAsync(HttpContext httpContext)
        {
            var feature = httpContext.Features.Get<IRequestCultureFeature>();

            if (feature is null)
            {
                return null;
            }

            // A non-null provider means the request itself determined the culture, and that choice
            // is left in place.
            if (feature.Provider != null)
            {
                return null;
            }

            var settingProvider = httpContext.RequestServices.GetRequiredService<ISettingProvider>();
            var cultureName = await settingProvider.GetOrNullAsync(LocalizationSettingNames.DefaultLanguage);
            // An unset or blank setting leaves the culture unchanged.
            if (cultureName.IsNullOrWhiteSpace())
            {
                return null;
            }

            string culture, uiCulture;

            // The setting may hold "culture;uiCulture"; for example "de;en-GB" gives formatting
            // culture de and UI culture en-GB, while "de" sets both to de. Only the first two parts
            // are used.
            if (cultureName.Contains(';'))
            {
                var parts = cultureName.Split(';');
                culture = parts[0];
                uiCulture = parts[1];
            }
            else
            {
                culture = cultureName;
                uiCulture = cultureName;
            }

            // If either part fails validation, both are discarded and null is returned, so a
            // half-valid setting never changes the culture.
            if (CultureHelper.IsValidCultureCode(culture) && CultureHelper.IsValidCultureCode(uiCulture))
            {
                return new RequestCulture(culture, uiCulture);
            }

            return null;
        }
    }
}
