/*
 * Sets up process-wide behaviour, then runs the Avalonia desktop application. Main first swaps the
 * Debug output provider for a do-nothing subclass and forces dot-decimal number formatting. It
 * then attaches handlers for AppDomain, unobserved-task and UI-dispatcher exceptions before
 * starting the classic desktop lifetime. Each handler prints to the console and writes to
 * crash.log in the application base directory, with GetMemoryInfo adding process and GC figures.
 * Exceptions that IsScottPlotException matches by stack-trace and message text are only printed
 * and swallowed. Dispatcher and task exceptions are marked handled so the application keeps
 * running, while the AppDomain handler only records.
 */
using Avalonia;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;
using Avalonia.X11;
using Dock.Model.Avalonia;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Avalonia.Fonts.Inter;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Media;
using Avalonia.Threading;

namespace GARVARIA.UI;

internal sealed class Program
{
    private static int _exceptionCount = 0;
    private static DateTime _lastExceptionTime = DateTime.MinValue;

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    private static void Main(string[] args)
    {
        // Anything thrown during setup or escaping the desktop lifetime lands in the catch below
        // and is written to crash.log.
        try
        {
            // Silence Debug.WriteLine output globally (must run before Avalonia initializes)
            SilenceDebugWriteLine();

            // Runs before the builder is created, so the culture set here, on this thread and as
            // the default for new threads, is in force before Avalonia starts.
            ApplyDotNumberFormat();

            // Global exception handlers to catch and log unhandled exceptions
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            // This event fires when a faulted task whose exception was never read is finalized, so
            // its log entries can appear well after the failure itself.
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            // UI thread exception handler - catches exceptions on Avalonia UI thread
            var builder = BuildAvaloniaApp();
            // The dispatcher handler is attached in the AfterSetup callback, which runs once
            // platform setup has finished and before the lifetime starts its main loop.
            builder.AfterSetup(_ =>
            {
                Avalonia.Threading.Dispatcher.UIThread.UnhandledException += OnDispatcherUnhandledException;
                Console.WriteLine("✅ Dispatcher exception handler registered");
            });

            // Blocks until the desktop lifetime ends, and Main returns right after.
            builder.StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Fatal error: {ex}");

            // Write fatal error to crash log with detailed info
            try
            {
                // The handlers append, but this path writes the whole file, so crash.log then
                // holds only this entry.
                var crashLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log");
                var memInfo = GetMemoryInfo();
                File.WriteAllText(crashLogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] FATAL ERROR (Main method):\n" +
                    $"Exception Type: {ex.GetType().FullName}\n" +
                    $"Message: {ex.Message}\n" +
                    $"{memInfo}\n" +
                    $"Full Exception:\n{ex}\n\n");
            }
            catch { }
        }
    }

    private static void OnDispatcherUnhandledException(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Console.WriteLine($"❌ Dispatcher unhandled exception: {e.Exception.GetType().Name}: {e.Exception.Message}");

        // Matched exceptions go to the console only and are marked handled, so they leave no
        // crash.log entry.
        if (IsScottPlotException(e.Exception))
        {
            Console.WriteLine("⚠️ Suppressed ScottPlot exception on UI thread");
            e.Handled = true;
            return;
        }

        try
        {
            var crashLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log");
            var memInfo = GetMemoryInfo();
            File.AppendAllText(crashLogPath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] DISPATCHER EXCEPTION (Handled - app continues):\n" +
                $"Exception Type: {e.Exception.GetType().FullName}\n" +
                $"Message: {e.Exception.Message}\n" +
                $"{memInfo}\n" +
                $"Stack Trace:\n{e.Exception.StackTrace}\n" +
                (e.Exception.InnerException != null ? $"Inner: {e.Exception.InnerException.GetType().Name}: {e.Exception.InnerException.Message}\n" : "") +
                $"\n");
        }
        catch { }

        // Set for every exception that reaches here, even when the logging above failed, so the
        // dispatcher does not rethrow it and the UI keeps running.
        e.Handled = true;
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object, so the cast can yield null; the else branch then
        // logs the object's text without memory or thread details.
        var ex = e.ExceptionObject as Exception;
        if (ex != null)
        {
            Console.WriteLine($"💀 FATAL Unhandled exception (IsTerminating={e.IsTerminating}): {ex.GetType().Name}: {ex.Message}");
            try
            {
                var crashLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log");
                var memInfo = GetMemoryInfo();
                // The thread-pool and background flags help tell a worker-thread failure from one
                // on the UI thread.
                var faultingThread = $"Thread: {Thread.CurrentThread.ManagedThreadId} (IsThreadPool={Thread.CurrentThread.IsThreadPoolThread}, IsBackground={Thread.CurrentThread.IsBackground})";
                File.AppendAllText(crashLogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] ===== FATAL UNHANDLED EXCEPTION =====\n" +
                    $"IsTerminating: {e.IsTerminating}\n" +
                    $"Exception Type: {ex.GetType().FullName}\n" +
                    $"Message: {ex.Message}\n" +
                    $"{faultingThread}\n{memInfo}\n" +
                    $"Stack Trace:\n{ex.StackTrace}\n" +
                    $"Full Exception:\n{ex}\n" +
                    $"================================================\n\n");
            }
            catch { }
        }
        else
        {
            Console.WriteLine($"💀 FATAL Unhandled non-Exception object: {e.ExceptionObject}");
            try
            {
                var crashLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log");
                File.AppendAllText(crashLogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] FATAL: Non-Exception object: {e.ExceptionObject}\n\n");
            }
            catch { }
        }
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Console.WriteLine($"Unobserved task exception: {e.Exception.GetType().Name}: {e.Exception.Message}");

        // Flatten unwraps nested AggregateExceptions so each leaf is checked and logged
        // separately; an aggregate holding one chart failure and one IOException writes only the
        // IOException to crash.log.
        foreach (var innerEx in e.Exception.Flatten().InnerExceptions)
        {
            if (IsScottPlotException(innerEx))
            {
                Console.WriteLine("⚠️ Suppressed ScottPlot exception in task");
                continue;
            }

            try
            {
                var crashLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log");
                File.AppendAllText(crashLogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] UNOBSERVED TASK EXCEPTION (Observed - app continues):\n" +
                    $"Exception Type: {innerEx.GetType().FullName}\n" +
                    $"Message: {innerEx.Message}\n" +
                    $"Stack Trace:\n{innerEx.StackTrace}\n\n");
            }
            catch { }
        }

        // Called once after the loop, whatever was suppressed, so the runtime treats the whole
        // aggregate as observed.
        e.SetObserved();
    }

    /// <summary>
    /// Decides by case-sensitive substring checks on the stack trace, plus the message for
    /// InvalidOperationException, whether to swallow an exception. Every true result needs a stack
    /// substring, so an exception with no stack trace always returns false.
    /// </summary>
    private static bool IsScottPlotException(Exception ex)
    {
        var stack = ex.StackTrace ?? string.Empty;

        // Matches any exception type: "Plottable" anywhere in the trace is enough.
        if (stack.Contains("ScottPlot") || stack.Contains("Plottable"))
            return true;

        // With the message "Collection was modified" and a frame containing "Render", this returns
        // true. The same message with no Chart, Plot, Render, Indicator or ScottPlot frame falls
        // through to false.
        if (ex is InvalidOperationException ioe)
        {
            if (ioe.Message.Contains("Collection was modified") ||
                ioe.Message.Contains("Sequence contains no") ||
                ioe.Message.Contains("source is empty"))
            {
                if (stack.Contains("Chart") || stack.Contains("Plot") || stack.Contains("Render") || stack.Contains("Indicator") || stack.Contains("ScottPlot"))
                    return true;
            }
        }

        // Out-of-range arguments count only when a ScottPlot or Chart frame is present; the same
        // exception elsewhere is logged.
        if (ex is ArgumentOutOfRangeException)
        {
            if (stack.Contains("ScottPlot") || stack.Contains("Chart"))
                return true;
        }

        if (ex is NullReferenceException && stack.Contains("ScottPlot"))
            return true;

        // Index errors also match candle-drawing frames, which the ArgumentOutOfRangeException
        // check does not.
        if (ex is IndexOutOfRangeException)
        {
            if (stack.Contains("ScottPlot") || stack.Contains("Chart") || stack.Contains("Candle"))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Builds one summary line for crash entries. Any failure reading process or GC values yields
    /// "Memory: unavailable" instead of throwing inside a handler.
    /// </summary>
    private static string GetMemoryInfo()
    {
        try
        {
            var proc = Process.GetCurrentProcess();
            var managedHeap = GC.GetTotalMemory(false);
            // Integer division truncates to whole megabytes: a 524,288,000-byte working set
            // reports 500MB, and anything under 1MB reports 0MB. Collection counts are cumulative
            // since process start.
            return $"Memory: WorkingSet={proc.WorkingSet64 / 1024 / 1024}MB, " +
                   $"GCHeap={managedHeap / 1024 / 1024}MB, " +
                   $"Gen0={GC.CollectionCount(0)}, Gen1={GC.CollectionCount(1)}, Gen2={GC.CollectionCount(2)}";
        }
        catch { return "Memory: unavailable"; }
    }

    // Dynamically replaces the default Debug log provider with a no-op provider.
    // This silences all Debug.WriteLine output
    // while keeping the rest of the application working normally. Must be called before
    // Avalonia initializes.
    [SuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "NoOp debug provider is only used in desktop apps")]
    [SuppressMessage("Trimming", "IL2111:Method with parameters or return value with DynamicallyAccessedMembersAttribute is accessed via reflection. Trimmer can't guarantee availability of the requirements of the method.", Justification = "Debug.s_provider type is opaque Microsoft internals")]
    private static void SilenceDebugWriteLine()
    {
        try
        {
            // Reads the private static field holding Debug's current provider; if the runtime has
            // no such field, the method returns without changing anything.
            var providerField = typeof(Debug).GetField("s_provider", BindingFlags.NonPublic | BindingFlags.Static);
            if (providerField is null) return;

            // The dynamic type derives from this field type, so that type must be unsealed and
            // constructible without arguments. Otherwise CreateType or CreateInstance throws, and
            // the catch leaves Debug output unchanged.
            var providerType = providerField.FieldType;
            if (providerType is null) return;

            // Create a dynamic type that derives from the current provider type and overrides
            // all virtual Write/WriteLine/Fail methods to do nothing
            var assemblyName = new AssemblyName("GARVARIA.NoOpDebug");
            // Run access keeps the generated assembly in memory only.
            var assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
            var moduleBuilder = assemblyBuilder.DefineDynamicModule("Module");
            var typeBuilder = moduleBuilder.DefineType(
                "NoOpDebugProviderImpl",
                TypeAttributes.Public | TypeAttributes.Sealed,
                providerType);

            // Helper to reliably find and override virtual methods (avoids AmbiguousMatchException)
            void OverrideAsEmpty(string methodName, Type[] paramTypes)
            {
                // Only public instance methods are searched. A name or signature the provider
                // lacks, or a non-virtual method, is skipped silently, so the type overrides
                // whatever subset matches.
                var method = providerType.GetMethod(methodName,
                    BindingFlags.Public | BindingFlags.Instance, null, paramTypes, null);
                if (method is null || !method.IsVirtual)
                    return;

                var overrideMethod = typeBuilder.DefineMethod(
                    methodName,
                    MethodAttributes.Public | MethodAttributes.Virtual,
                    typeof(void), paramTypes);

                var il = overrideMethod.GetILGenerator();
                // The body is a single return that ignores its arguments, which suffices because
                // every overridden method returns void.
                il.Emit(OpCodes.Ret);
                // Binds the new method to the base method's slot, so calls made through the base
                // type dispatch to the empty body.
                typeBuilder.DefineMethodOverride(overrideMethod, method);
            }

            // Override the text-based output methods
            OverrideAsEmpty("Write", [typeof(string)]);
            OverrideAsEmpty("WriteLine", [typeof(string)]);
            OverrideAsEmpty("Fail", [typeof(string), typeof(string)]);

            // Also override the indent change notifications
            OverrideAsEmpty("OnIndentLevelChanged", [typeof(int)]);
            OverrideAsEmpty("OnIndentSizeChanged", [typeof(int)]);

            // If no override matched, the type still derives from the provider, and the
            // replacement then behaves like the original.
            var noOpType = typeBuilder.CreateType();
            if (noOpType is null)
                return;

            var noOpProvider = Activator.CreateInstance(noOpType);
            if (noOpProvider is null)
                return;

            // Replace the currently cached provider (bypasses SetProvider's thread check)
            providerField.SetValue(null, noOpProvider);

            // Now it's safe to clear listeners since our provider won't try to delegate to them
            Trace.Listeners.Clear();
        }
        catch
        {
            // Silently ignore if reflection or type building fails (defensive coding)
        }
    }

    /// <summary>
    /// The decimal separator is "." and the group separator is ",", so "1.234" parses as a
    /// fraction; digit grouping only appears with group-separating formats such as "N".
    /// </summary>
    public static void ApplyDotNumberFormat()
    {
        try
        {
            // The invariant NumberFormatInfo is read-only, so it is cloned before the separators
            // are assigned. The explicit assignments keep "." and "," even though the invariant
            // values already match them.
            var dotFormat = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            dotFormat.NumberDecimalSeparator = ".";
            dotFormat.NumberGroupSeparator = ",";
            dotFormat.PercentDecimalSeparator = ".";
            dotFormat.PercentGroupSeparator = ",";
            dotFormat.CurrencyDecimalSeparator = ".";
            dotFormat.CurrencyGroupSeparator = ",";

            // Cloning the current culture keeps its date, calendar and text conventions, and only
            // number formatting is replaced. Under a culture that writes 1,5, 1.5.ToString() now
            // yields "1.5".
            var dotCulture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            dotCulture.NumberFormat = dotFormat;

            // DefaultThreadCurrentCulture covers threads started later, while the running thread
            // already has a culture, so it is set separately.
            CultureInfo.DefaultThreadCurrentCulture = dotCulture;
            Thread.CurrentThread.CurrentCulture = dotCulture;
        }
        catch
        {
            // Fall back to whatever culture is in effect.
        }
    }

    private static string BuildFontUri(string familyName)
    {
        var assemblyName = typeof(Program).Assembly.GetName().Name ?? "GARVARIA.UI";
        return "avares://" + assemblyName + "/Assets/Fonts#" + familyName;
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
    {
        // Ensure Dock.Model.Avalonia assembly is loaded
        // into the current AppDomain before Avalonia's XAML type resolution runs.
        GC.KeepAlive(typeof(Factory).Assembly);

        // Manrope is both the default family and the first fallback, with Vazirmatn after it for
        // glyphs Manrope lacks. Inter is also registered, and only Error-level Avalonia log events
        // are sent to Trace.
        var builder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new FontManagerOptions
            {
                DefaultFamilyName = BuildFontUri("Manrope"),
                FontFallbacks = new[]
                {
                    new FontFallback
                    {
                        FontFamily = new Avalonia.Media.FontFamily(BuildFontUri("Manrope"))
                    },
                    new FontFallback
                    {
                        FontFamily = new Avalonia.Media.FontFamily(BuildFontUri("Vazirmatn"))
                    }
                }
            })
            .WithInterFont()
            .LogToTrace(LogEventLevel.Error);

        // Linux/X11 platform options.
        builder.With(new X11PlatformOptions
        {
            UseDBusMenu = false,
            EnableIme = false,
            RenderingMode = new[] { X11RenderingMode.Software }
        });

        // The X11 options were added to this same builder instance, so the returned builder
        // includes them: no DBus menu, no IME, and software rendering only.
        return builder;
    }
}
