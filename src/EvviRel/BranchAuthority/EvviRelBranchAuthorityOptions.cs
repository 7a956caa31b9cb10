namespace EvviRel.BranchAuthority;

public class EvviRelBranchAuthorityOptions
{
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Users in any of these roles are not given a branch.
    /// </summary>
    public List<string> ExcludedRoles { get; set; } = new();
}
