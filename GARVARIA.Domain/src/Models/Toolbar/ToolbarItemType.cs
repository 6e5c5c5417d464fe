/*
 * Lists the kinds of item a toolbar can hold, including separators and groups.
 */
namespace GARVARIA.Domain.Models.Toolbar;

public enum ToolbarItemType
{
    Button,
    Dropdown,
    Toggle,
    Separator,
    Group,
    TimeframeButton
}
