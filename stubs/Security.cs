// Stand-in for ABP's Volo.Abp.Security, Volo.Abp.MultiTenancy.Abstractions and Volo.Abp.Settings
// packages (not served here): the current user and tenant read the request's principal, and
// settings are read from configuration under "Settings:{name}".
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        bool IsAuthenticated { get; }

        Guid? Id { get; }

        string[] Roles { get; }

        Claim? FindClaim(string claimType);
    }

    public class CurrentUser : ICurrentUser, ITransientDependency
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CurrentUser(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// This reads HttpContext.User, so outside a request the user is anonymous; ABP reads
        /// ICurrentPrincipalAccessor, whose principal code can change.
        /// </summary>
        private ClaimsPrincipal? Principal => _httpContextAccessor.HttpContext?.User;

        public bool IsAuthenticated => Id.HasValue;

        public Guid? Id => Principal?.FindUserId();

        public string[] Roles => Principal?.FindAll(ClaimTypes.Role).Select(c => c.Value).Distinct().ToArray() ?? [];

        public Claim? FindClaim(string claimType) => Principal?.FindFirst(claimType);
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface ICurrentTenant
    {
        Guid? Id { get; }
    }

    public class CurrentTenant : ICurrentTenant, ITransientDependency
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CurrentTenant(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// This reads the tenantid claim on each call; ABP keeps the tenant in an async-local value
        /// set by its middleware and Change.
        /// </summary>
        public Guid? Id => _httpContextAccessor.HttpContext?.User.FindTenantId();
    }
}

namespace Volo.Abp.Security.Claims
{
    public class AbpDynamicClaimCacheItem
    {
        public static string CalculateCacheKey(Guid userId, Guid? tenantId)
        {
            return $"{tenantId}-{userId}";
        }
    }
}

namespace Volo.Abp.Settings
{
    public interface ISettingProvider
    {
        Task<string?> GetOrNullAsync(string name);
    }

    public class ConfigurationSettingProvider : ISettingProvider, ITransientDependency
    {
        private readonly IConfiguration _configuration;

        public ConfigurationSettingProvider(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task<string?> GetOrNullAsync(string name)
        {
            // Any name is read straight from configuration; ABP requires a setting definition and
            // throws for unknown names.
            return Task.FromResult(_configuration[$"Settings:{name}"]);
        }
    }
}

namespace System.Security.Principal
{
    public static class AbpClaimsIdentityExtensions
    {
        public const string TenantIdClaimType = "tenantid";

        public static Guid? FindUserId(this ClaimsPrincipal principal) => principal.Identity?.FindUserId();

        public static Guid? FindTenantId(this ClaimsPrincipal principal) => principal.Identity?.FindTenantId();

        public static Guid? FindUserId(this IIdentity identity) => FindGuid(identity, ClaimTypes.NameIdentifier);

        public static Guid? FindTenantId(this IIdentity identity) => FindGuid(identity, TenantIdClaimType);

        private static Guid? FindGuid(IIdentity identity, string claimType)
        {
            return Guid.TryParse((identity as ClaimsIdentity)?.FindFirst(claimType)?.Value, out var id) ? id : null;
        }
    }
}
