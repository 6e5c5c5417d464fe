namespace BriveTra.Core.Models.Account.Profile;

/// <summary>
/// The client's place in the groups/offices tree (v2 client hierarchy).
/// </summary>
public class ClientHierarchyTreeResponse
{
    public ClientHierarchyNode? Root { get; set; }
}

/// <summary>
/// One node of the hierarchy tree: a group, an office or a client.
/// </summary>
public class ClientHierarchyNode
{
    public ulong Id { get; set; }
    public string? Name { get; set; }
    public EntityTreeNodeType Type { get; set; }
    public List<ClientHierarchyNode>? Children { get; set; }
}

/// <summary>
/// A client group (v2).
/// </summary>
public class GroupDto
{
    public ulong Id { get; set; }
    public string? UserName { get; set; }
}

/// <summary>
/// An office (v2).
/// </summary>
public class OfficeDto
{
    public ulong Id { get; set; }
    public string? Name { get; set; }
}

/// <summary>
/// A symbol unit (v2).
/// </summary>
public class UnitDto
{
    public ulong Id { get; set; }
    public string? Description { get; set; }
}
