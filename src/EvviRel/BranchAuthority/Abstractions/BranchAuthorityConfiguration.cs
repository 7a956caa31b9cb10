/*
 * A branch as stores return it: a Guid id and an optional name.
 */
namespace EvviRel.BranchAuthority.Abstractions;

public class BranchAuthorityConfiguration
{
    public Guid Id { get; set; }

    public string? Name { get; set; }
}
