using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using BriveTra.Core.Models.ValueObject;
using GARVARIA.UI.Services;

namespace GARVARIA.UI.Controls;

/// <summary>
/// The chart area of the main window: hosts the MdiWindows (normal windows where they were put,
/// maximized ones filling the area, minimized ones in a row at the bottom) and takes symbols dropped
/// from Market Watch or the trade panel to open their charts.
/// </summary>
public class MdiHost : Grid
{
    private const string SymbolNameFormat = "com.fenvevan.unicorntrader.symbolname";
    private const string SymbolIdFormat = "com.fenvevan.unicorntrader.symbolid";

    private readonly Canvas _canvas = new() { ClipToBounds = true };
    private readonly Border _dropIndicator;

    public MdiHost()
    {
        Background = Brushes.Transparent;
        Children.Add(_canvas);
        _dropIndicator = new Border
        {
            IsVisible = false,
            IsHitTestVisible = false,
            BorderThickness = new Thickness(2),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xC0, 0x2F, 0x81, 0xF7)),
            Background = new SolidColorBrush(Color.FromArgb(0x20, 0x2F, 0x81, 0xF7))
        };
        Children.Add(_dropIndicator);

        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => HideTabDragIndicator());
        AddHandler(DragDrop.DropEvent, OnDrop);
        _canvas.SizeChanged += (_, _) => ArrangeWindowStates();
    }

    public IReadOnlyList<MdiWindow> Windows => _canvas.Children.OfType<MdiWindow>().ToList();

    public Size AreaSize => _canvas.Bounds.Size;

    public void AddWindow(MdiWindow window)
    {
        window.WindowStateChanged += (_, _) => ArrangeWindowStates();
        _canvas.Children.Add(window);
        ArrangeWindowStates();
    }

    public void RemoveWindow(MdiWindow window)
    {
        _canvas.Children.Remove(window);
        ArrangeWindowStates();
    }

    /// <summary>Puts the window on top of the others (last child draws last).</summary>
    public void BringToTop(MdiWindow window)
    {
        var top = _canvas.Children.OfType<MdiWindow>().Select(w => w.ZIndex).DefaultIfEmpty(0).Max();
        if (window.ZIndex <= top)
            window.ZIndex = top + 1;
    }

    /// <summary>
    /// Maximized windows fill the area, minimized ones line up along the bottom edge.
    /// </summary>
    public void ArrangeWindowStates()
    {
        var size = _canvas.Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0)
            return;
        int minimizedIndex = 0;
        foreach (var w in _canvas.Children.OfType<MdiWindow>())
        {
            switch (w.WindowState)
            {
                case MdiWindowState.Maximized:
                    Canvas.SetLeft(w, 0);
                    Canvas.SetTop(w, 0);
                    w.Width = size.Width;
                    w.Height = size.Height;
                    break;
                case MdiWindowState.Minimized:
                    Canvas.SetLeft(w, minimizedIndex++ * MdiWindow.MinimizedWidth);
                    Canvas.SetTop(w, Math.Max(0, size.Height - 26));
                    w.Width = MdiWindow.MinimizedWidth;
                    w.Height = 26;
                    break;
            }
        }
    }

    public void ShowTabDragIndicator()
    {
        _dropIndicator.IsVisible = true;
    }

    public void HideTabDragIndicator()
    {
        _dropIndicator.IsVisible = false;
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        if (TryReadSymbol(e.Data, out _, out _))
        {
            e.DragEffects = DragDropEffects.Copy;
            ShowTabDragIndicator();
        }
        else
        {
            e.DragEffects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        HideTabDragIndicator();
        if (!TryReadSymbol(e.Data, out var name, out var id))
            return;
        e.Handled = true;
        try
        {
            await MdiChartService.Instance.OpenChartAsync(name, id);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MdiHost] Opening dropped symbol {name} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Market Watch drags the symbol's name and id; the trade panel drags the name only, and the id is
    /// then taken from the client's symbol cache.
    /// </summary>
    private static bool TryReadSymbol(IDataObject data, out string name, out SymbolId id)
    {
        name = data.Get(SymbolNameFormat) as string
               ?? data.Get("Symbol") as string
               ?? data.GetText()
               ?? string.Empty;
        id = data.Get(SymbolIdFormat) is SymbolId sid ? sid : default;
        if (string.IsNullOrWhiteSpace(name))
            return false;
        if (!id.IsValid)
        {
            var cached = GARVARIA.Infrastructure.Services.BriveTraClientService.Instance.Client?.MarketData.GetCachedSymbolByName(name);
            if (cached != null)
                id = cached.Id;
        }
        return id.IsValid;
    }
}
