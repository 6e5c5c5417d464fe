using System.Reflection;
using GARVARIA.Application.Plugins;
using GARVARIA.Application.Services;
using GARVARIA.Domain.Models.Indicators;

namespace GARVARIA.Application.Indicators;

/// <summary>
/// Automatically discovers and registers all indicators in the application.
/// Call this once at application startup.
/// </summary>
public static class IndicatorBootstrapper
{
    /// <summary>
    /// Set only when external plugins start loading; stays null if that startup fails and after
    /// Shutdown.
    /// </summary>
    public static IndicatorPluginManager? PluginManager { get; private set; }

    /// <summary>
    /// Discovers and registers all built-in indicators.
    /// Scans the Application assembly for IIndicatorCalculator implementations.
    /// 
    /// Then loads external plugins from the plugin manager.
    /// </summary>
    public static void RegisterAllIndicators(IndicatorService indicatorService)
    {
        // Register built-in indicators first
        RegisterBuiltInIndicators(indicatorService);

        // Then load external plugins
        RegisterExternalPlugins(indicatorService);
    }

    private static void RegisterBuiltInIndicators(IndicatorService indicatorService)
    {
        var applicationAssembly = typeof(IndicatorBootstrapper).Assembly;
        
        // Sorting by name keeps registration order the same on every run, whatever order
        // reflection returns the types in.
        var calculatorTypes = applicationAssembly.GetTypes()
            .Where(t => !t.IsAbstract && !t.IsInterface && typeof(IIndicatorCalculator).IsAssignableFrom(t))
            .OrderBy(t => t.Name)
            .ToList();

        foreach (var calculatorType in calculatorTypes)
        {
            try
            {
                // Only types with a public parameterless constructor get here; any other throws
                // and is skipped by the catch below.
                var calculator = Activator.CreateInstance(calculatorType) as IIndicatorCalculator;
                if (calculator == null) continue;

                // Find corresponding Definition type
                var definitionTypeName = calculatorType.FullName!.Replace("Calculator", "Definition");
                // The pairing is by naming convention: every "Calculator" in the full name becomes
                // "Definition", namespace included, so a namespace containing that word changes
                // the lookup too.
                var definitionType = applicationAssembly.GetType(definitionTypeName);
                
                if (definitionType == null)
                {
                    // Try matching by short type name instead
                    definitionType = applicationAssembly.GetTypes()
                        .FirstOrDefault(t => t.Name == calculatorType.Name.Replace("Calculator", "Definition"));
                }

                // A calculator without a matching definition class is silently left unregistered.
                if (definitionType == null) continue;

                // Get the static parameterless Create method
                var createMethod = definitionType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                // Create must be public, static and take no arguments, or the pair is skipped.
                if (createMethod == null) continue;

                // Invoke Create() to get definition
                var definition = createMethod.Invoke(null, null) as IndicatorDefinition;
                if (definition == null) continue;

                // Register with service
                indicatorService.RegisterIndicator(definition, calculator);
            }
            catch
            {
            }
        }
    }

    private static void RegisterExternalPlugins(IndicatorService indicatorService)
    {
        try
        {
            // Plugins load after built-ins, so a built-in's registration is already in place when
            // a plugin registers the same type.
            PluginManager = new IndicatorPluginManager(null);
            PluginManager.LoadAllPlugins(indicatorService);
            // Hot reload keeps the service reference, so Shutdown must run before the service goes
            // away.
            PluginManager.EnableHotReload(indicatorService);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Cleanup plugin manager on app shutdown.
    /// </summary>
    public static void Shutdown()
    {
        // Null-conditional, so Shutdown is harmless before startup or when called twice.
        PluginManager?.Dispose();
        PluginManager = null;
    }
}
