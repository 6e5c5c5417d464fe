using System.Text.Json;
using GARVARIA.Domain.Branding;

namespace GARVARIA.Application.Services;

/// <summary>
/// JSON files under the user's application-data folder named by the brand, shared by the
/// persistence services. Per-client files go under Clients/&lt;client id&gt;.
/// </summary>
internal static class AppDataStore
{
    internal static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    internal static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), Brand.AppDataFolder);

    /// <summary>
    /// The client last set on a per-client service; a new service starts with it, so services made
    /// with new() read the signed-in client's files. Chart indicators and drawings go by it too.
    /// </summary>
    internal static string? CurrentClientId { get; set; }

    internal static string ClientFolder(string? clientId) =>
        Path.Combine(Root, "Clients", string.IsNullOrWhiteSpace(clientId) ? "default" : SafeName(clientId));

    /// <summary>
    /// Characters not allowed in file names become "_".
    /// </summary>
    internal static string SafeName(string name) => string.Join("_", name.Split(Path.GetInvalidFileNameChars()));

    internal static T? Read<T>(string path)
    {
        if (!File.Exists(path)) return default;
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions);
    }

    internal static async Task<T?> ReadAsync<T>(string path)
    {
        if (!File.Exists(path)) return default;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions);
    }

    /// <summary>
    /// Writes through a temporary file so a failed write leaves the previous file whole.
    /// </summary>
    internal static async Task WriteAsync<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        await using (var stream = File.Create(temp))
        {
            await JsonSerializer.SerializeAsync(stream, value, JsonOptions);
        }
        File.Move(temp, path, overwrite: true);
    }

    internal static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, JsonOptions));
        File.Move(temp, path, overwrite: true);
    }
}
