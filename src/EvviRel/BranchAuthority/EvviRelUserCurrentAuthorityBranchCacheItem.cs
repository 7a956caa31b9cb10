namespace EvviRel.BranchAuthority;

/// <summary>
/// The branch a user last selected, per user and tenant.
/// </summary>
public class EvviRelUserCurrentAuthorityBranchCacheItem
{
    public Guid UserId { get; set; }

    public Guid? TenantId { get; set; }

    public Guid? AuthorityBranchId { get; set; }

    public EvviRelUserCurrentAuthorityBranchCacheItem(Guid userId, Guid? tenantId, Guid? authorityBranchId)
    {
        UserId = userId;
        TenantId = tenantId;
        AuthorityBranchId = authorityBranchId;
    }

    public static string CalculateCacheKey(Guid userId, Guid? tenantId)
    {
        return $"{tenantId}-{userId}";
    }
}
