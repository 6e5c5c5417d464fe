/*
 * Stacks oscillator panes top to bottom inside a shared Grid: each pane gets a pixel-height row,
 * and an Auto-height splitter row sits between neighbours. Panes enter through the two AddOrUpdate
 * methods, which wire the pane's events to this manager and then place the pane through
 * AddPaneToLayout. Each pane has a desired height, and ApplyFit scales those heights down to fit
 * the available height. RemoveOscillator unhooks the pane at once but posts a full RebuildLayout
 * to the UI thread. Background and grid styles are stored so that panes created later receive them
 * too, and crosshair and wheel input from any pane is mirrored to every pane and re-raised for the
 * owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace GARVARIA.UI.Chart.Oscillators;

public class StockChartOscillatorPaneManager
{
    private const double DefaultPaneHeight = 150;
    private const double MinPaneHeight = 60;
    /// <summary>
    /// Lowest height a pane may reach when ApplyFit compresses it, and the per-pane floor used for
    /// the total budget.
    /// </summary>
    private const double MinCompressedPaneHeight = 24;
    /// <summary>
    /// Height of each splitter row; ApplyFit subtracts it once per gap between panes.
    /// </summary>
    private const double SplitterHeight = 5;
    /// <summary>
    /// Fixed colour for splitter lines, used both when a splitter is created and when the
    /// background is repainted.
    /// </summary>
    private static readonly Color DividerColor = Color.Parse("#FFFFFF");

    private readonly Grid _container;
    private readonly RowDefinition? _mainChartRow;
    private readonly RowDefinition? _oscillatorContainerRow;
    /// <summary>
    /// Live panes keyed by the instance id their creator passed in; this is the lookup used by
    /// removal, styling and drawings.
    /// </summary>
    private readonly Dictionary<Guid, OscillatorPane> _oscillatorPanes = new();
    /// <summary>
    /// Keyed by the id of the pane just below the splitter, so the top pane never has an entry.
    /// </summary>
    private readonly Dictionary<Guid, Control> _oscillatorsSplitters = new();
    private readonly Dictionary<Guid, RowDefinition> _paneRowDefs = new();
    /// <summary>
    /// Heights chosen by default or by dragging, before any compression; ApplyFit reads these and
    /// writes only the row heights.
    /// </summary>
    private readonly Dictionary<Guid, double> _paneDesiredHeights = new();
    /// <summary>
    /// Insertion order, which is also the top-to-bottom row order used by ApplyFit and
    /// RebuildLayout.
    /// </summary>
    private readonly List<Guid> _paneOrder = new();

    /// <summary>
    /// Zero until SetAvailableHeight is called; while it is zero ApplyFit leaves every pane at its
    /// desired height.
    /// </summary>
    private double _availableHeight;
    /// <summary>
    /// Null until SetBackgroundColorOnAllPanes runs; new panes get the colours only once both
    /// values are set.
    /// </summary>
    private Color? _paneBackground;
    private Color? _paneSeparator;
    /// <summary>
    /// Zero means the grid style was never set, so AddPaneToLayout skips applying it to new panes.
    /// </summary>
    private double _gridBarSpacing;
    private Color _gridColor = Color.Parse("#1A1A1A");
    private bool _showGrid = true;

    public StockChartOscillatorPaneManager(
        Grid container,
        RowDefinition? mainChartRow = null,
        RowDefinition? oscillatorContainerRow = null)
    {
        _container = container;
        _mainChartRow = mainChartRow;
        _oscillatorContainerRow = oscillatorContainerRow;
    }

    public int Count => _oscillatorPanes.Count;
    public bool HasOscillators => _oscillatorPanes.Count > 0;

    public event Action<double>? CrosshairMoved;
    public event Action<double>? CrosshairYMoved;
    public event Action? CrosshairLeft;
    public event Action<double>? WheelScrolled;
    /// <summary>
    /// Raised from the callback posted by RemoveOscillator, so it fires after the layout rebuild
    /// and not during the call.
    /// </summary>
    public event Action<Guid>? OscillatorClosed;
    public event Action? AnyPaneDrawingsChanged;

    // ── Global settings ────────────────────────────────────────────────────

    /// <summary>Propaga el ancho del eje Y a TODOS los panes del manager.</summary>
    public void SetYAxisWidthOnAllPanes(double width)
    {
        // The width is not stored, so panes added later are not given it by this manager.
        foreach (var pane in _oscillatorPanes.Values)
            pane.SetYAxisWidth(width);
    }

    public void SetGridStyleOnAllPanes(double barSpacing, Color gridColor, bool showGrid)
    {
        // Stored so that AddPaneToLayout can give panes created later the same grid style.
        _gridBarSpacing = barSpacing;
        _gridColor      = gridColor;
        _showGrid       = showGrid;
        foreach (var pane in _oscillatorPanes.Values)
            pane.SetGridStyle(barSpacing, gridColor, showGrid);
    }

    public void SetBackgroundColorOnAllPanes(Color background, Color separator)
    {
        _paneBackground = background;
        _paneSeparator  = separator;
        // The splitter rows are transparent, so the container's own background is what shows
        // behind them.
        _container.Background = new SolidColorBrush(background);
        foreach (var pane in _oscillatorPanes.Values)
            pane.SetBackgroundColor(background, separator);
        // Los splitters entre panes (Border con BorderBrush = línea) también
        // se repintan con el color divisor.
        foreach (var splitter in _oscillatorsSplitters.Values)
        {
            // Splitter lines keep the fixed divider colour; the separator argument goes only to
            // the panes.
            if (splitter is Border b) b.BorderBrush = new SolidColorBrush(DividerColor);
        }
    }

    /// <summary>Aplica el modo de dibujo a todos los panes (o cancela si null).</summary>
    public void SetDrawingModeOnAllPanes(OscillatorDrawingType? mode)
    {
        foreach (var pane in _oscillatorPanes.Values)
        {
            // A null mode cancels any drawing in progress on every pane instead of selecting a
            // drawing tool.
            if (mode is null) pane.CancelInProgressDrawing();
            else              pane.SetDrawingMode(mode.Value);
        }
    }

    // ── Estilo inicial desde snapshot de indicador core ────────────────────

    /// <summary>
    /// Aplica color/grosor/dash del indicador core asociado al pane (ej. MACD ↔ MACD/Signal,
    /// STOCH ↔ Stoch/Signal) leyendo el snapshot. Útil tras la apertura inicial.
    /// No hace nada si no hay pane que coincida con snap.Name.
    /// </summary>
    public void ApplyVisualizationFromSnapshot(IndicatorConfigSnapshot snap)
    {
        // Picks the first pane, in dictionary order, whose name begins with the snapshot name,
        // ignoring case; for example "MACD" matches a pane named "MACD(12,26,9)".
        OscillatorPane? pane = null;
        foreach (var p in _oscillatorPanes.Values)
        {
            if (p.PaneName.StartsWith(snap.Name, StringComparison.OrdinalIgnoreCase))
            {
                pane = p;
                break;
            }
        }
        if (pane is null) return;

        (int mainIdx, int signalIdx) = MainSignalIndicesFor(snap.Name);
        // Indices come from MainSignalIndicesFor; MACD gives (1, 2), while an unlisted name gives
        // (0, -1), so only series 0 is styled and the signal step is skipped.
        if (mainIdx >= 0 && !string.IsNullOrEmpty(snap.MainColorHex))
        {
            // Color.Parse throws on a malformed hex string; catching it here lets the signal
            // style, levels and scale still be applied.
            try
            {
                pane.SetSeriesStyle(
                    mainIdx,
                    Avalonia.Media.Color.Parse(snap.MainColorHex),
                    snap.LineThickness,
                    snap.IsMainDashed);
            }
            catch { /* hex mal formado: ignoramos */ }
        }
        if (signalIdx >= 0 && !string.IsNullOrEmpty(snap.SignalColorHex))
        {
            try
            {
                pane.SetSeriesStyle(
                    signalIdx,
                    Avalonia.Media.Color.Parse(snap.SignalColorHex),
                    snap.LineThickness,
                    snap.IsSignalDashed);
            }
            catch { }
        }

        // Niveles 1/2 del snapshot
        var refLines = new List<OscillatorReferenceLine>();
        // Each level becomes a grey dashed line labelled with at most two decimals; for example 80
        // gives "80" and 23.456 gives "23.46".
        if (snap.Level1.HasValue)
            refLines.Add(new OscillatorReferenceLine
            {
                Value = snap.Level1.Value, ColorHex = "#888888", IsDashed = true,
                Label = snap.Level1.Value.ToString("0.##")
            });
        if (snap.Level2.HasValue)
            refLines.Add(new OscillatorReferenceLine
            {
                Value = snap.Level2.Value, ColorHex = "#888888", IsDashed = true,
                Label = snap.Level2.Value.ToString("0.##")
            });
        // Existing reference lines are replaced only when the snapshot defines at least one level;
        // otherwise they stay as they were.
        if (refLines.Count > 0) pane.SetReferenceLines(refLines);

        // Escala manual si está activa
        if (snap.ScaleManual)
            pane.SetManualScale(snap.ScaleMin, snap.ScaleMax);
    }

    /// <summary>
    /// Mapeo nombre del indicador core → índices de series principale/señal
    /// dentro del array Series del pane. -1 si alguna no aplica (mono-serie).
    /// MACD: índice 0 = histograma, 1 = MACD, 2 = Signal.
    /// OsMA: 0 = histograma, 1 = OsMA, 2 = Signal.
    /// STOCH: 0 = %K, 1 = %D (ambas son "principales"; usamos %K como el slot 0
    /// y %D como 1 — la UI guarda la primera como Main y la segunda como Signal).
    /// </summary>
    private static (int mainIdx, int signalIdx) MainSignalIndicesFor(string indicatorName) => indicatorName switch
    {
        "MACD"   => (1, 2),
        "OsMA"   => (1, 2),
        "STOCH" or "Stochastic" => (0, 1),
        _        => (0, -1)
    };

    // ── Persistencia de drawings ───────────────────────────────────────────

    /// <summary>
    /// Devuelve los drawings de todos los panes del manager, indexados por
    /// <see cref="OscillatorPane.PaneName"/>.
    /// </summary>
    public Dictionary<string, IReadOnlyList<OscillatorPaneDrawing>> GetAllPaneDrawings()
    {
        // Keys are compared ordinally, so names differing only in case stay separate; if two panes
        // share a name, the one enumerated last wins.
        var result = new Dictionary<string, IReadOnlyList<OscillatorPaneDrawing>>(StringComparer.Ordinal);
        foreach (var pane in _oscillatorPanes.Values)
        {
            var name = pane.PaneName;
            // Panes without a name are left out because ApplyPaneDrawings could not match them
            // back.
            if (string.IsNullOrEmpty(name)) continue;
            result[name] = pane.GetDrawings();
        }
        return result;
    }

    /// <summary>
    /// Aplica drawings persistidos a un pane concreto identificado por su
    /// <see cref="OscillatorPane.PaneName"/>. Si no existe un pane con ese
    /// nombre, no hace nada (los drawings huérfanos se descartan).
    /// </summary>
    public void ApplyPaneDrawings(string paneName, IEnumerable<OscillatorPaneDrawing> drawings)
    {
        if (string.IsNullOrEmpty(paneName)) return;
        foreach (var pane in _oscillatorPanes.Values)
        {
            // Only the first pane with an exactly equal name receives the drawings; any other pane
            // with the same name is left alone.
            if (string.Equals(pane.PaneName, paneName, StringComparison.Ordinal))
            {
                pane.SetDrawings(drawings);
                return;
            }
        }
    }

    private void HookPaneDrawingsEvent(OscillatorPane pane)
    {
        // The event carries no pane identity, so listeners have to re-read everything through
        // GetAllPaneDrawings.
        pane.DrawingsChanged += () => AnyPaneDrawingsChanged?.Invoke();
    }

    // ── Oscillators ─────────────────────────────────────────────────────────

    public Guid AddOrUpdateOscillator(Guid instanceId, string name, double[] values, Color lineColor)
    {
        // For a known id only the values and line colour change; the name argument is ignored and
        // the same id is returned.
        if (_oscillatorPanes.ContainsKey(instanceId))
        {
            _oscillatorPanes[instanceId].UpdateValues(values, lineColor);
            return instanceId;
        }

        var pane = new OscillatorPane();
        pane.Initialize(name, values, lineColor);

        // The lambdas capture this pane's id and name, so its close button removes exactly this
        // pane and its settings button opens the dialog for this name.
        pane.OnCloseRequested  += (_, _) => RemoveOscillator(instanceId);
        pane.OnSettingsRequested += (_, _) => ShowIndicatorPropertiesDialog(name);
        pane.CrosshairMoved    += OnPaneCrosshairMoved;
        pane.CrosshairYMoved   += OnPaneCrosshairYMoved;
        pane.CrosshairLeft     += OnPaneCrosshairLeft;
        pane.WheelScrolled     += OnPaneWheelScrolled;
        HookPaneDrawingsEvent(pane);

        // Layout is done last, after every handler is attached.
        AddPaneToLayout(instanceId, pane);
        return instanceId;
    }

    public Guid AddOrUpdateFullOscillator(
        Guid                        instanceId,
        string                      name,
        string                      parameterText,
        List<OscillatorSeries>      series,
        List<OscillatorReferenceLine>? referenceLines = null,
        bool                        showZeroLine = true)
    {
        if (_oscillatorPanes.ContainsKey(instanceId))
        {
            // Series are refreshed by position only; the name, parameter text, reference lines and
            // zero-line flag are used only when a pane is created.
            for (var i = 0; i < series.Count; i++)
                _oscillatorPanes[instanceId].UpdateSeriesValues(i, series[i].Values);
            return instanceId;
        }

        var pane = new OscillatorPane();
        pane.InitializeFull(name, parameterText, series, referenceLines, showZeroLine);

        pane.OnCloseRequested  += (_, _) => RemoveOscillator(instanceId);
        // The dialog title joins name and parameters, for example "MACD" and "(12,26,9)" give
        // "MACD(12,26,9)", which ExtractCoreName can cut back to "MACD".
        pane.OnSettingsRequested += (_, _) => ShowIndicatorPropertiesDialog(name + parameterText);
        pane.CrosshairMoved    += OnPaneCrosshairMoved;
        pane.CrosshairYMoved   += OnPaneCrosshairYMoved;
        pane.CrosshairLeft     += OnPaneCrosshairLeft;
        pane.WheelScrolled     += OnPaneWheelScrolled;
        HookPaneDrawingsEvent(pane);

        AddPaneToLayout(instanceId, pane);
        return instanceId;
    }

    /// <summary>
    /// Abre el diálogo de propiedades del indicador principal asociado al oscilador.
    /// </summary>
    private void ShowIndicatorPropertiesDialog(string indicatorTitle)
    {
        try
        {
            // 1) Subir el árbol hasta encontrar el StockChart dueño
            StockChart? mainChart = null;
            // Walks up the parents from the container until a UserControl holds a StockChart named
            // "MainChart".
            Avalonia.StyledElement? cur = _container.Parent;
            while (cur != null)
            {
                if (cur is Avalonia.Controls.UserControl uc)
                {
                    mainChart = uc.FindControl<StockChart>("MainChart") ?? mainChart;
                    if (mainChart != null) break;
                }
                cur = cur.Parent;
            }

            // 2) Obtener snapshot del indicador principal por nombre.
            //    El título del oscilador es "MODE(LONGITUD,...)" o nombre directo "OMEGA".
            //    Usamos el nombre resuelto por el chart primero; si no hay match, extraemos el
            //    token antes del paréntesis para cubrir indicadores conocidos.
            IndicatorConfigSnapshot? snap = null;
            // Without an owning chart no snapshot is looked up, and the method returns without
            // showing a dialog.
            if (mainChart != null)
            {
                // Prioridad 1: resolver a través del chart principal.
                string? coreName = mainChart.ResolveIndicatorNameForOscillatorPane(indicatorTitle);

                // Prioridad 2: fallback por token pre-paréntesis (indicadores built-in)
                coreName ??= ExtractCoreName(indicatorTitle);

                // Snapshot names are compared ignoring case; if none matches, snap stays null and
                // no window is created.
                snap = mainChart.GetIndicatorSnapshot()
                                .FirstOrDefault(s => string.Equals(s.Name, coreName, StringComparison.OrdinalIgnoreCase));
            }

            var window = snap != null && mainChart != null
                ? new GARVARIA.UI.Views.Windows.IndicatorPropertiesWindow(mainChart, snap)
                : null;

            if (window is null) return;

            // Shown modally over the desktop main window when one exists, otherwise as a plain
            // modeless window.
            var classic = Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
            var owner = classic?.MainWindow;

            if (owner != null)
                window.ShowDialog(owner);
            else
                window.Show();
        }
        catch (Exception)
        {
            // silenciar – nunca bloquear la UI por un fallo de diálogo
        }
    }

    /// <summary>
    /// Extrae el nombre del indicador core del título del pane.
    /// "COCiente(12,26)" → "COCiente". "OMEGA" → "OMEGA". "MACD" → "MACD".
    /// </summary>
    private static string ExtractCoreName(string title)
    {
        // Only a parenthesis after the first character splits the title; "RSI (14)" gives "RSI",
        // and a title starting with "(" is just trimmed.
        int parenIdx = title.IndexOf('(');
        var name = parenIdx > 0 ? title[..parenIdx].Trim() : title.Trim();
        return name;
    }

    // ── Layout compartido: splitters + FIT ─────────────────────────────────

    private void AddPaneToLayout(Guid instanceId, OscillatorPane pane)
    {
        // Evaluated before the new pane is registered; the row index assumes the container holds
        // only rows created by this manager.
        bool isFirst = _oscillatorPanes.Count == 0;
        int row = _container.RowDefinitions.Count;

        if (!isFirst)
        {
            // The splitter's Auto row sizes to its fixed height and is keyed by the new pane,
            // because it sits above that pane and resizes it.
            _container.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var splitter = CreateSplitter(paneBelowId: instanceId);
            Grid.SetRow(splitter, row);
            _container.Children.Add(splitter);
            _oscillatorsSplitters[instanceId] = splitter;
            row++;
        }

        // MinHeight 0 lets ApplyFit shrink the row below the default; the starting height is the
        // default pane height.
        var row1 = new RowDefinition(new GridLength(DefaultPaneHeight, GridUnitType.Pixel))
                   { MinHeight = 0 };
        _container.RowDefinitions.Add(row1);

        Grid.SetRow(pane, row);
        _container.Children.Add(pane);

        _oscillatorPanes[instanceId] = pane;
        _paneOrder.Add(instanceId);
        _paneRowDefs[instanceId] = row1;
        _paneDesiredHeights[instanceId] = DefaultPaneHeight;

        // Replays the stored styles so a pane added after a theme or grid change matches the panes
        // already shown.
        if (_paneBackground.HasValue && _paneSeparator.HasValue)
            pane.SetBackgroundColor(_paneBackground.Value, _paneSeparator.Value);
        if (_gridBarSpacing > 0)
            pane.SetGridStyle(_gridBarSpacing, _gridColor, _showGrid);

        // The container is shown with its first pane and hidden again by RemoveOscillator or
        // ClearAll when no panes are left.
        if (isFirst) _container.IsVisible = true;

        ApplyFit();
        // Splitters draw the line between panes, so every pane's own top separator is hidden.
        UpdatePaneSeparators();
    }

    private Control CreateSplitter(Guid paneBelowId)
    {
        // El splitter solo dibuja la línea borde y captura el drag para
        // redimensionar el pane de abajo. No hay título ni ítems por panel.
        var grip = new Border
        {
            Height            = SplitterHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background        = Brushes.Transparent,
            BorderBrush       = new SolidColorBrush(DividerColor),
            BorderThickness   = new Thickness(0, 1, 0, 0),
            UseLayoutRounding = true,
            Cursor            = new Cursor(StandardCursorType.SizeNorthSouth),
            ZIndex            = 100,
        };

        // Drag state is captured by the three handlers below, so each splitter tracks its own
        // drag.
        bool   dragging   = false;
        double startY     = 0;
        double startHeight = 0;
        Visual? dragRoot  = null;

        grip.PointerPressed += (_, e) =>
        {
            var point = e.GetCurrentPoint(grip);
            if (!point.Properties.IsLeftButtonPressed) return;
            dragging       = true;
            // Positions are measured against the top level, so the offset stays steady while the
            // rows under the pointer resize; the container is used only when there is no top
            // level.
            dragRoot       = TopLevel.GetTopLevel(grip);
            startY         = e.GetPosition(dragRoot ?? _container).Y;
            // The drag starts from the desired height, not the compressed height on screen.
            startHeight    = _paneDesiredHeights.TryGetValue(paneBelowId, out var h) ? h : DefaultPaneHeight;
            // Pointer capture keeps the move events coming after the pointer leaves the thin grip.
            e.Pointer.Capture(grip);
            e.Handled      = true;
        };

        grip.PointerMoved += (_, e) =>
        {
            if (!dragging) return;
            double dy = e.GetPosition(dragRoot ?? _container).Y - startY;
            // Dragging down shrinks the pane below; starting at 150, dy = 40 gives 110, and dy =
            // 120 gives 30, which is clamped to 60. Dragging up has no upper limit here.
            double newHeight = Math.Max(MinPaneHeight, startHeight - dy);
            _paneDesiredHeights[paneBelowId] = newHeight;
            ApplyFit();
            e.Handled = true;
        };

        grip.PointerReleased += (_, e) =>
        {
            if (!dragging) return;
            dragging = false;
            dragRoot = null;
            e.Pointer.Capture(null);
            e.Handled = true;
        };

        return grip;
    }

    public void SetAvailableHeight(double availableHeight)
    {
        // Changes under half a pixel are ignored, which avoids re-fitting on small rounding
        // differences from layout passes.
        if (Math.Abs(availableHeight - _availableHeight) < 0.5) return;
        _availableHeight = availableHeight;
        ApplyFit();
    }

    private void ApplyFit()
    {
        if (_paneOrder.Count == 0) return;

        // El contenedor de osciladores usa altura Auto; los panes usan
        // alturas en píxeles que se comprimen si no caben.
        if (_oscillatorContainerRow is not null
            && _oscillatorContainerRow.Height.IsAuto == false)
            _oscillatorContainerRow.Height = GridLength.Auto;

        // The main chart row is reset to one star so it takes whatever height the oscillator rows
        // leave.
        if (_mainChartRow is not null && !_mainChartRow.Height.IsStar)   // restaura por si estuvo roto
            _mainChartRow.Height = new GridLength(1, GridUnitType.Star);

        // One splitter per gap, so n panes need n - 1 splitters.
        double splitterSpace = (_paneOrder.Count - 1) * SplitterHeight;
        double desiredTotal  = 0;
        foreach (var id in _paneOrder) desiredTotal += GetDesiredHeight(id);

        double scale = 1.0;
        if (_availableHeight > 0)
        {
            double budget = _availableHeight - splitterSpace;
            // The budget never falls below 24 pixels per pane, so with a very small available
            // height the rows can overflow it.
            budget = Math.Max(_paneOrder.Count * MinCompressedPaneHeight, budget);
            // Example: available 200, three panes wanting 150, 150 and 60 leave a budget of 190
            // against a total of 360, which gives a scale of about 0.528 and rows of about 79.2,
            // 79.2 and 31.7.
            if (desiredTotal > budget && desiredTotal > 0)
                scale = budget / desiredTotal;
        }

        foreach (var id in _paneOrder)
        {
            if (!_paneRowDefs.TryGetValue(id, out var rowDef)) continue;
            double desired = GetDesiredHeight(id);
            // The 24-pixel floor is applied after scaling, so a very small pane can push the total
            // slightly past the budget.
            double target = scale >= 1.0 ? desired : Math.Max(MinCompressedPaneHeight, desired * scale);
            rowDef.Height = new GridLength(target, GridUnitType.Pixel);
        }
    }

    /// <summary>
    /// A missing or non-positive entry falls back to the default height.
    /// </summary>
    private double GetDesiredHeight(Guid id)
        => _paneDesiredHeights.TryGetValue(id, out var h) && h > 0 ? h : DefaultPaneHeight;

    private void UpdatePaneSeparators()
    {
        foreach (var id in _paneOrder)
        {
            if (_oscillatorPanes.TryGetValue(id, out var pane))
            {
                pane.SetTopSeparatorVisible(false);
            }
        }
    }

    /// <summary>
    /// Devuelve la altura deseada del primer pane oscilador (el que queda
    /// arriba de la jerarquía, justo bajo el main chart).
    /// </summary>
    public bool TryGetTopPaneDesiredHeight(out double height)
    {
        // Reports the desired height, not the compressed height on screen.
        height = 0;
        if (_paneOrder.Count == 0) return false;
        height = GetDesiredHeight(_paneOrder[0]);
        return true;
    }

    /// <summary>
    /// Actualiza la altura deseada del primer pane oscilador y aplica FIT.
    /// </summary>
    public void SetTopPaneDesiredHeight(double height)
    {
        if (_paneOrder.Count == 0) return;
        // Clamped to the same 60-pixel minimum that dragging uses.
        _paneDesiredHeights[_paneOrder[0]] = Math.Max(MinPaneHeight, height);
        ApplyFit();
    }

    // ── Remove ──────────────────────────────────────────────────────────────

    public void RemoveOscillator(Guid instanceId)
    {
        // An unknown or already removed id is ignored, so repeated close requests are harmless.
        if (!_oscillatorPanes.TryGetValue(instanceId, out var pane)) return;

        pane.CrosshairMoved  -= OnPaneCrosshairMoved;
        pane.CrosshairYMoved -= OnPaneCrosshairYMoved;
        pane.CrosshairLeft   -= OnPaneCrosshairLeft;
        pane.WheelScrolled   -= OnPaneWheelScrolled;

        // The pane's row definitions stay in place here; RebuildLayout recreates all rows later.
        _container.Children.Remove(pane);
        _oscillatorPanes.Remove(instanceId);
        _paneOrder.Remove(instanceId);
        _paneRowDefs.Remove(instanceId);
        _paneDesiredHeights.Remove(instanceId);

        if (_oscillatorsSplitters.TryGetValue(instanceId, out var splitter))
        {
            _container.Children.Remove(splitter);
            _oscillatorsSplitters.Remove(instanceId);
        }

        // Captured now, so the posted callback decides visibility from the count at removal time.
        int remainingCount = _oscillatorPanes.Count;
        // The rebuild, the hiding and OscillatorClosed all run later on the UI thread at Render
        // priority.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            RebuildLayout();
            if (remainingCount == 0)
                _container.IsVisible = false;
            OscillatorClosed?.Invoke(instanceId);
        }, Avalonia.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Re-itera las filas en el orden de inserción tras borrar uno
    /// del medio. Cada pane recupera su altura desea
    /// tras el rebuild.
    /// </summary>
    private void RebuildLayout()
    {
        // Taken before clearing; every id in the pane order must still have a pane, or the indexer
        // throws.
        var snapshot = _paneOrder.Select(id => (id, pane: _oscillatorPanes[id])).ToList();
        // Clears all of the container's children and rows, so the grid must contain nothing except
        // this manager's content.
        _container.Children.Clear();
        _container.RowDefinitions.Clear();
        _oscillatorsSplitters.Clear();
        _paneRowDefs.Clear();

        for (int i = 0; i < snapshot.Count; i++)
        {
            var (id, pane) = snapshot[i];
            int row = _container.RowDefinitions.Count;

            // Only panes after the first get a splitter; when the top pane is removed, the next
            // pane loses its splitter and becomes the new top.
            if (i > 0)
            {
                _container.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var splitter = CreateSplitter(paneBelowId: id);
                Grid.SetRow(splitter, row);
                _container.Children.Add(splitter);
                _oscillatorsSplitters[id] = splitter;
                row++;
            }

            // Rows start at the desired height, and the ApplyFit call below compresses them again.
            var rowDef = new RowDefinition(new GridLength(GetDesiredHeight(id), GridUnitType.Pixel))
                         { MinHeight = 0 };
            _container.RowDefinitions.Add(rowDef);
            _paneRowDefs[id] = rowDef;

            Grid.SetRow(pane, row);
            _container.Children.Add(pane);
        }

        ApplyFit();
        UpdatePaneSeparators();
    }

    // ── Bulk operations ────────────────────────────────────────────────────

    public void ClearAll()
    {
        foreach (var pane in _oscillatorPanes.Values)
        {
            pane.CrosshairMoved  -= OnPaneCrosshairMoved;
            pane.CrosshairYMoved -= OnPaneCrosshairYMoved;
            pane.CrosshairLeft   -= OnPaneCrosshairLeft;
            pane.WheelScrolled   -= OnPaneWheelScrolled;
        }
        // Clears the grid directly with no posted rebuild, and raises no OscillatorClosed events.
        _container.Children.Clear();
        _container.RowDefinitions.Clear();
        _oscillatorPanes.Clear();
        _oscillatorsSplitters.Clear();
        _paneRowDefs.Clear();
        _paneDesiredHeights.Clear();
        _paneOrder.Clear();
        _container.IsVisible = false;
    }

    public void SynchronizeXAxis(int startIndex, int endIndex)
    {
        foreach (var pane in _oscillatorPanes.Values)
            pane.SynchronizeXAxis(startIndex, endIndex);
    }

    /// <summary>
    /// Does not raise CrosshairMoved, so a crosshair driven by the main chart is not sent back to
    /// it.
    /// </summary>
    public void ShowCrosshairAtX(double xPixel)
    {
        foreach (var pane in _oscillatorPanes.Values)
            pane.ShowCrosshairAt(xPixel);
    }

    public void HideAllCrosshairs()
    {
        foreach (var pane in _oscillatorPanes.Values)
            pane.HideCrosshair();
    }

    /// <summary>
    /// A move in one pane shows the crosshair in every pane, including the source, and then
    /// notifies the owner.
    /// </summary>
    private void OnPaneCrosshairMoved(double xPixel)
    {
        foreach (var pane in _oscillatorPanes.Values)
            pane.ShowCrosshairAt(xPixel);
        CrosshairMoved?.Invoke(xPixel);
    }

    /// <summary>
    /// The Y value is only forwarded; other panes do not use it.
    /// </summary>
    private void OnPaneCrosshairYMoved(double yValue)
        => CrosshairYMoved?.Invoke(yValue);

    private void OnPaneCrosshairLeft()
    {
        foreach (var pane in _oscillatorPanes.Values)
            pane.HideCrosshair();
        CrosshairLeft?.Invoke();
    }

    private void OnPaneWheelScrolled(double deltaY)
        => WheelScrolled?.Invoke(deltaY);

    public bool HasOscillator(Guid instanceId)
        => _oscillatorPanes.ContainsKey(instanceId);

    public OscillatorPane? GetPane(Guid instanceId)
        => _oscillatorPanes.TryGetValue(instanceId, out var pane) ? pane : null;

    /// <summary>
    /// A read-only wrapper over the live list, so it shows later additions and removals.
    /// </summary>
    public IReadOnlyList<Guid> GetPaneIds()
        => _paneOrder.AsReadOnly();
}
