using System;

namespace GARVARIA.UI.Views.ToolWindow.Chart;

/// <summary>
/// Event args for chart state change events.
/// </summary>
public class ChartStateEventArgs : EventArgs
{
	/// <summary>
	/// Data defaults to null, so listeners must handle a missing payload.
	/// </summary>
	public ChartStateEventArgs(ChartState state, object? data = null)
	{
		State = state;
		Data = data;
	}

	/// <summary>
	/// Set once in the constructor; handlers cannot change it.
	/// </summary>
	public ChartState State { get; }
	public object? Data { get; }
}
