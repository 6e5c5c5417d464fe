namespace GARVARIA.Domain;

/// <summary>
/// Builds avares:// addresses of the program's own resources (icons, fonts, images), which live in
/// the UI assembly. It sits below the UI so that Infrastructure can name those resources too.
/// </summary>
public static class AvaresHelper
{
    public const string UiAssembly = "GARVARIA.UI";

    public static string Avares(string path) => $"avares://{UiAssembly}/{path.TrimStart('/')}";
}
