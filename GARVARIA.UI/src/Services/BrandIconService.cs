using System;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using GARVARIA.Domain.Branding;

namespace GARVARIA.UI.Services;

/// <summary>
/// Puts the brand's logo (Brand.LogoUrl) into the application resource "LogoImage", which the main
/// menu's logo binds to, and tells the menu to rebuild. Without a logo address the resource keeps
/// whatever the styles give it.
/// </summary>
public static class BrandIconService
{
    public static event Action? Updated;

    public static async Task LoadAsync()
    {
        var url = Brand.LogoUrl;
        if (string.IsNullOrWhiteSpace(url) || Avalonia.Application.Current == null)
            return;

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var bytes = await http.GetByteArrayAsync(url);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                using var stream = new System.IO.MemoryStream(bytes);
                Avalonia.Application.Current.Resources["LogoImage"] = new Bitmap(stream);
                Updated?.Invoke();
            });
        }
        catch (Exception)
        {
            // An unreachable logo leaves the placeholder in place.
        }
    }
}
