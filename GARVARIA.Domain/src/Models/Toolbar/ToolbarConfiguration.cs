/*
 * Describes a configurable toolbar as a tree. A configuration holds rows, each row holds groups,
 * each group holds items, and an item can hold child items of its own. Each level carries an Id
 * string and an Order integer.
 */
namespace GARVARIA.Domain.Models.Toolbar;

/// <summary>
/// The whole configurable toolbar: rows of groups of items.
/// </summary>
public class ToolbarConfiguration
{
    public string Version { get; set; } = "1.0";
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<ToolbarRowModel> Rows { get; set; } = new();
}

public class ToolbarRowModel
{
    public string Id { get; set; } = string.Empty;
    public int Order { get; set; }
    public List<ToolbarGroupModel> Groups { get; set; } = new();
}

public class ToolbarGroupModel
{
    public string Id { get; set; } = string.Empty;
    public int Order { get; set; }
    /// <summary>
    /// Defaults to 4 when a saved group leaves it out.
    /// </summary>
    public int Spacing { get; set; } = 4;
    public List<ToolbarItemModel> Items { get; set; } = new();
}

/// <summary>
/// One toolbar button, dropdown or toggle; CommandName says what it does when clicked.
/// </summary>
public class ToolbarItemModel
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Icon is nullable, but the colour strings default to empty, so readers must check the two
    /// kinds of property differently.
    /// </summary>
    public string? Icon { get; set; }
    public string TextColor { get; set; } = string.Empty;
    public string IconColor { get; set; } = string.Empty;
    public bool TextVisible { get; set; } = true;
    public bool IconVisible { get; set; } = true;
    public ToolbarItemType Type { get; set; }
    public string CommandName { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    public bool IsVisible { get; set; } = true;
    /// <summary>
    /// Selectable and IsSelected are separate flags; nothing here prevents IsSelected from being
    /// true on an item that is not Selectable.
    /// </summary>
    public bool Selectable { get; set; }
    public bool IsSelected { get; set; }
    public int Order { get; set; }
    /// <summary>
    /// Null means the item has no child list at all, which differs from an empty list, so code
    /// walking the tree must check for null.
    /// </summary>
    public List<ToolbarItemModel>? Children { get; set; }
}
