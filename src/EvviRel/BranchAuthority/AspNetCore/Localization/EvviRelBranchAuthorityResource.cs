namespace EvviRel.BranchAuthority.AspNetCore.Localization;

/// <summary>
/// Marks the module's localization resource.
/// </summary>
public class EvviRelBranchAuthorityResource
{
}
