namespace BriveTra.Core.Models.Account.Profile;

/// <summary>
/// Represents the type of entity within the entity tree structure.
/// </summary>
public enum EntityTreeNodeType : int
{
    /// <summary>
    /// Represents a grouping entity within an entity tree node, used to organize or categorize related entities.
    /// </summary>
    Group = 1,
    /// <summary>
    /// Represents an office entity within an entity tree node, typically used to group related employees or resources
    /// by their assigned office location.
    /// </summary>
    Office = 2,
    /// <summary>
    /// Represents a client entity within an entity tree node, typically used to denote individual clients in
    /// hierarchical data structures.
    /// </summary>
    Client = 3,
}
