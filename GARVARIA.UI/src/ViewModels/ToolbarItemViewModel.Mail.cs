/*
 * Supplies the compose-email window for the partial hook, opened with the given subject.
 */
namespace GARVARIA.UI.ViewModels
{
    public partial class ToolbarItemViewModel
    {
        partial void CreateComposeEmailWindow(ref Avalonia.Controls.Window? window, string subject) =>
            window = new GARVARIA.UI.Views.ComposeEmailWindow(subject);
    }
}
