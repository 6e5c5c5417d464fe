using System;
using System.Collections.Generic;
using ScottPlot;

namespace GARVARIA.Infrastructure.Rendering;

/// <summary>
/// Modello dati per il rendering dei punti indicatore in batch
/// </summary>
public class IndicatorPoint
{
    /// <summary>
    /// Posizione nella serie di barre
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// Timestamp assoluto
    /// </summary>
    public DateTime Time { get; set; }

    /// <summary>
    /// Valore dell'indicatore
    /// </summary>
    public double Value { get; set; }

    /// <summary>
    /// Nome dell'indicatore (es: "SMA", "RSI", "MACD")
    /// </summary>
    public string IndicatorName { get; set; } = string.Empty;

    /// <summary>
    /// ID univoco per questo calcolo
    /// </summary>
    public Guid InstanceId { get; set; }

    /// <summary>
    /// Se è un indicatore oscillatore (su asse diverso)
    /// </summary>
    public bool IsOscillator { get; set; }

    /// <summary>
    /// Descrizione display per UI
    /// </summary>
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// Gestione del layout dinamico per indicatori oscillatori
/// Associa un asse Y separato a ogni oscillatore
/// </summary>
public class OscillatorLayoutManager
{
    /// <summary>
    /// The axis map and the order list are kept in step: an id is in one exactly when it is in the
    /// other.
    /// </summary>
    private readonly Dictionary<Guid, IYAxis> _oscillatorAxes = new();
    private readonly List<Guid> _oscillatorOrder = new();

    /// <summary>
    /// Registra un nuovo oscillatore con il suo asse Y
    /// </summary>
    public void AddOscillator(Guid instanceId, IYAxis yAxis)
    {
        // A duplicate id is ignored, so it keeps both its original position and its first axis.
        if (!_oscillatorOrder.Contains(instanceId))
        {
            _oscillatorOrder.Add(instanceId);
            _oscillatorAxes[instanceId] = yAxis;
        }
    }

    /// <summary>
    /// Rimuove un oscillatore dal layout
    /// </summary>
    public void RemoveOscillator(Guid instanceId)
    {
        // Removing an unknown id does nothing; the later oscillators shift up one position.
        _oscillatorOrder.Remove(instanceId);
        _oscillatorAxes.Remove(instanceId);
    }

    /// <summary>
    /// Restituisce la lista ordinata degli oscillatori
    /// </summary>
    public List<Guid> GetOscillatorOrder()
    {
        // A copy is returned so callers cannot change the internal order.
        return new List<Guid>(_oscillatorOrder);
    }

    /// <summary>
    /// Asse Y per un oscillatore
    /// </summary>
    public IYAxis? GetAxis(Guid instanceId)
    {
        // Returns null for an id that was never added or has been removed.
        return _oscillatorAxes.GetValueOrDefault(instanceId);
    }

    /// <summary>
    /// Quanti oscillatori sono attivi?
    /// </summary>
    public int GetOscillatorCount()
    {
        return _oscillatorOrder.Count;
    }

    /// <summary>
    /// Reset per nuova analisi
    /// </summary>
    public void Clear()
    {
        _oscillatorOrder.Clear();
        _oscillatorAxes.Clear();
    }
}
