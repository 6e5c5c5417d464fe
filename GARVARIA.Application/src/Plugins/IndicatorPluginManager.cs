using System.Reflection;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Branding;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Plugins;

/// <summary>
/// Loads indicator plug-ins: assemblies in the plug-in folder (by default Plugins/Indicators under
/// the application-data folder) whose calculators pair with a definition the same way the built-in
/// ones do. Hot reload loads assemblies added to the folder later.
/// </summary>
public sealed class IndicatorPluginManager : IDisposable
{
    private readonly string _pluginDirectory;
    private FileSystemWatcher? _watcher;

    public IndicatorPluginManager(string? pluginDirectory)
    {
        _pluginDirectory = pluginDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), Brand.AppDataFolder, "Plugins", "Indicators");
    }

    public void LoadAllPlugins(IndicatorService indicatorService)
    {
        if (!Directory.Exists(_pluginDirectory)) return;
        foreach (var file in Directory.GetFiles(_pluginDirectory, "*.dll"))
            LoadPlugin(file, indicatorService);
    }

    public void EnableHotReload(IndicatorService indicatorService)
    {
        if (!Directory.Exists(_pluginDirectory)) return;
        _watcher = new FileSystemWatcher(_pluginDirectory, "*.dll") { EnableRaisingEvents = true };
        _watcher.Created += (_, e) => LoadPlugin(e.FullPath, indicatorService);
    }

    /// <summary>
    /// A file that is no loadable assembly, or a pair that fails to build, is skipped.
    /// </summary>
    private static void LoadPlugin(string path, IndicatorService indicatorService)
    {
        try
        {
            var assembly = Assembly.LoadFrom(path);
            var types = assembly.GetTypes();
            foreach (var calculatorType in types.Where(t => !t.IsAbstract && !t.IsInterface && typeof(IIndicatorCalculator).IsAssignableFrom(t)))
            {
                var definitionType = types.FirstOrDefault(t => t.Name == calculatorType.Name.Replace("Calculator", "Definition"));
                var create = definitionType?.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (create?.Invoke(null, null) is IndicatorDefinition definition &&
                    Activator.CreateInstance(calculatorType) is IIndicatorCalculator calculator)
                {
                    indicatorService.RegisterIndicator(definition, calculator);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _watcher = null;
    }
}
