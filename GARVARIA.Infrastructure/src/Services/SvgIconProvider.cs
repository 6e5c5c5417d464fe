/*
 * Supplies Avalonia `Image` controls for named SVG icons, loaded from a theme-specific icon folder
 * and cached by normalized name. A cache miss returns an empty placeholder at once, and a
 * background load fills it in later. Concurrent requests for the same key share one in-flight task
 * through `LoadingTasks`, whether they come from `CreateIcon` or `PrewarmCache`. Created images
 * are held by weak reference in `TrackedImages`, so a theme change can clear the caches and reload
 * each live image from the other folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using GARVARIA.Domain;

namespace GARVARIA.Infrastructure.Services;

public static class SvgIconProvider
{
    private const string IconsSubPathLight = "Assets/Icons";
    private const string IconsSubPathDark = "Assets/IconsDark";

    /// <summary>
    /// Keyed by the output of `Normalize`, so "Close" and "close.svg" share one entry;
    /// `OnThemeChanged` empties it because the cached images belong to the old theme's folder.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SvgImage> Cache = new();
    /// <summary>
    /// Holds loads that are still running; each consumer removes its key in a finally block once
    /// the task completes, so a later miss starts a fresh load.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<SvgImage?>> LoadingTasks = new();
    /// <summary>
    /// Keys are the icon name plus a GUID, so several images showing the same icon each get their
    /// own entry. Weak references let dropped controls be collected; `RefreshAllIcons` prunes the
    /// dead entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, WeakReference<Image>> TrackedImages = new();

    static SvgIconProvider()
    {
        ThemeService.Instance.ThemeChanged += OnThemeChanged;
    }

    /// <summary>
    /// Both caches are cleared before the refresh, so a later lookup cannot return an image from
    /// the previous theme's folder.
    /// </summary>
    private static void OnThemeChanged()
    {
        Cache.Clear();
        LoadingTasks.Clear();
        RefreshAllIcons();
    }

    private static void RefreshAllIcons()
    {
        var keysToRemove = new List<string>();

        foreach (var kvp in TrackedImages)
        {
            if (kvp.Value.TryGetTarget(out var image))
            {
                // The icon name comes from `Tag`, which the creating methods set to the
                // unnormalized name; `RefreshIconAsync` normalizes it again.
                var iconName = image.Tag as string;
                if (iconName != null)
                {
                    // Fire-and-forget: each image reloads on its own, and failures are swallowed
                    // inside `RefreshIconAsync`.
                    _ = RefreshIconAsync(iconName, image);
                }
            }
            else
            {
                keysToRemove.Add(kvp.Key);
            }
        }

        // Dead entries are removed after the enumeration rather than while walking
        // `TrackedImages`.
        foreach (var key in keysToRemove)
        {
            TrackedImages.TryRemove(key, out _);
        }
    }

    private static async Task RefreshIconAsync(string iconName, Image image)
    {
        try
        {
            var key = Normalize(iconName);
            var filePath = FindSvgFilePath(key);

            if (filePath == null)
                return;

            // The `SvgSource` and `SvgImage` are built on the UI thread, as in the other load
            // paths, and the image's `Source` is then assigned there.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                try
                {
                    var svgSource = SvgSource.Load(filePath);
                    if (svgSource != null)
                    {
                        var newImgSource = new SvgImage { Source = svgSource };
                        Cache[key] = newImgSource;
                        image.Source = newImgSource;
                    }
                }
                catch (Exception)
                {
                    // Ignore individual icon loading failures
                }
            });
        }
        catch (Exception)
        {
            // Ignore refresh failures
        }
    }

    public static Control CreateIcon(string iconName, double width, double height)
    {
        if (string.IsNullOrWhiteSpace(iconName))
            return CreatePlaceholder(width, height, null);

        var key = Normalize(iconName);

        if (Cache.TryGetValue(key, out var imgSource))
        {
            return CreateImage(imgSource, width, height, iconName);
        }

        // A placeholder gets `Tag` here but is tracked only after its load succeeds, so an icon
        // that never loads is not retried on a theme change.
        var placeholder = CreatePlaceholder(width, height, iconName);

        // Not awaited, so the caller gets the placeholder at once; `EnsureLoadedAsync` sets its
        // source later if the file loads.
        EnsureLoadedAsync(key, placeholder, width, height, iconName);

        return placeholder;
    }

    public static Task PrewarmCache(IEnumerable<string> iconNames)
    {
        if (iconNames is null)
            return Task.CompletedTask;

        var tasks = new List<Task>();

        foreach (var iconName in iconNames)
        {
            if (string.IsNullOrWhiteSpace(iconName))
                continue;

            var key = Normalize(iconName);
            // Only icons not yet cached are loaded; the rest add no task to the returned
            // `WhenAll`.
            if (Cache.ContainsKey(key))
                continue;

            // `GetOrAdd` with the same key as `EnsureLoadedAsync` lets a prewarm and an on-demand
            // request share one load.
            var task = LoadingTasks.GetOrAdd(key, _ => Task.Run(async () =>
            {
                var filePath = FindSvgFilePath(key);
                if (filePath == null)
                    return null;

                return await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    try
                    {
                        var svgSource = SvgSource.Load(filePath);
                        return svgSource == null ? null : new SvgImage { Source = svgSource };
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                });
            }));

            tasks.Add(Task.Run(async () =>
            {
                try
                {
                    var svg = await task;
                    if (svg != null)
                        Cache.TryAdd(key, svg);
                }
                catch (Exception)
                {
                    // Ignore individual icon prewarm failures
                }
                finally
                {
                    LoadingTasks.TryRemove(key, out _);
                }
            }));
        }

        return Task.WhenAll(tasks);
    }

    /// <summary>
    /// Creates an icon control with square dimensions (size x size).
    /// Convenience method for icons that should have equal width and height.
    /// </summary>
    /// <param name="iconName">Icon name with or without .svg extension</param>
    /// <param name="size">Square dimension for both width and height</param>
    /// <returns>Image control with the loaded icon or empty image if not found</returns>
    public static Control CreateIcon(string iconName, double size)
    {
        return CreateIcon(iconName, size, size);
    }

    /// <summary>
    /// The caller does not await this method, so no exception can reach that caller; load failures
    /// end as a null result and leave the placeholder empty.
    /// </summary>
    private static async Task EnsureLoadedAsync(string key, Control placeholder, double width, double height, string iconName)
    {
        var task = LoadingTasks.GetOrAdd(key, _ => Task.Run(async () =>
        {
            var filePath = FindSvgFilePath(key);
            if (filePath == null)
                return null;

            return await Dispatcher.UIThread.InvokeAsync(() =>
            {
                try
                {
                    var svgSource = SvgSource.Load(filePath);
                    return svgSource == null ? null : new SvgImage { Source = svgSource };
                }
                catch
                {
                    return null;
                }
            });
        }));

        SvgImage? svg = null;
        try
        {
            svg = await task;
        }
        catch (Exception)
        {
            return;
        }
        finally
        {
            // Runs on success, null result or fault, so a failed key is not stuck on a faulted
            // task.
            LoadingTasks.TryRemove(key, out _);
        }

        if (svg == null)
            return;

        Cache[key] = svg;

        // The control is mutated on the UI thread because this continuation may resume on a pool
        // thread.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (placeholder is Image placeholderImg)
            {
                placeholderImg.Source = svg;
                placeholderImg.Width = width;
                placeholderImg.Height = height;
                
                // Track the image for refresh on theme change
                if (!string.IsNullOrEmpty(iconName))
                {
                    placeholderImg.Tag = iconName;
                    var trackingKey = $"{iconName}_{Guid.NewGuid():N}";
                    TrackedImages[trackingKey] = new WeakReference<Image>(placeholderImg);
                }
            }
        });
    }

    private static string? FindSvgFilePath(string key)
    {
        try
        {
            // Select icon directory based on current theme
            var iconsSubPath = ThemeService.Instance.IsDarkMode ? IconsSubPathDark : IconsSubPathLight;
            // The `/` in the sub-path is swapped for the platform separator before combining, e.g.
            // `Assets\IconsDark` on Windows.
            var iconsDirectory = Path.Combine(AppContext.BaseDirectory, iconsSubPath.Replace('/', Path.DirectorySeparatorChar));
            var filePath = Path.Combine(iconsDirectory, key);

            if (File.Exists(filePath))
                return filePath;

            if (Directory.Exists(iconsDirectory))
            {
                // Case-insensitive fallback for file systems where the exact name from `Normalize`
                // (always lower case) does not match the file on disk.
                var matchedFile = Directory.GetFiles(iconsDirectory, "*.svg")
                    .FirstOrDefault(f => Path.GetFileName(f).Equals(key, StringComparison.OrdinalIgnoreCase));

                if (matchedFile != null)
                    return matchedFile;
            }

            // Fallback: try avares URI from shared resources assembly
            return $"avares://{AvaresHelper.UiAssembly}/{iconsSubPath}/{key}";
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static Control CreateImage(SvgImage imgSource, double w, double h, string iconName)
    {
        var img = new Image
        {
            Source = imgSource,
            Width = w,
            Height = h,
            Stretch = Avalonia.Media.Stretch.Uniform,
            Tag = iconName // Store icon name for refresh
        };
        
        // Track this image for refresh on theme change
        if (!string.IsNullOrEmpty(iconName))
        {
            var trackingKey = $"{iconName}_{Guid.NewGuid():N}";
            TrackedImages[trackingKey] = new WeakReference<Image>(img);
        }
        
        return img;
    }

    /// <summary>
    /// `Source` is left unset; `EnsureLoadedAsync` fills it once the SVG loads.
    /// </summary>
    private static Control CreatePlaceholder(double w, double h, string? iconName)
    {
        var img = new Image
        {
            Width = w,
            Height = h,
            Stretch = Avalonia.Media.Stretch.Uniform,
            Tag = iconName // Store icon name even for placeholders
        };
        return img;
    }

    private static string Normalize(string iconName)
    {
        // Lower-casing happens before the extension check, so "Save.SVG" becomes "save.svg" rather
        // than "save.svg.svg", and " Close " becomes "close.svg".
        var normalized = iconName.Trim().ToLowerInvariant();
        if (!normalized.EndsWith(".svg"))
            normalized += ".svg";
        return normalized;
    }
}
