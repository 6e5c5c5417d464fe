/*
 * Lists the states of an MDI window; Normal is the default value 0.
 */
namespace GARVARIA.UI.Controls;

public enum MdiWindowState
{
    Normal,
    Minimized,
    Maximized
}
