using System;

namespace GARVARIA.UI.Services;

/// <summary>
/// Progress of one workspace restore, as shown by the restore overlay.
/// </summary>
public sealed class WorkspaceRestoreProgressEventArgs : EventArgs
{
    public string Message { get; init; } = string.Empty;
    public int CurrentStep { get; init; }
    public int TotalSteps { get; init; }
    public string CurrentItem { get; init; } = string.Empty;
    public double PercentComplete { get; init; }
}

/// <summary>
/// Relays the progress of the workspace restore (the chart windows being reopened after login) to
/// whoever shows it: the chart window service reports each window, the main view's overlay
/// listens.
/// </summary>
public sealed class WorkspaceRestoreManager
{
    public static WorkspaceRestoreManager Instance { get; } = new();

    private WorkspaceRestoreManager()
    {
    }

    public event EventHandler<WorkspaceRestoreProgressEventArgs>? RestoreProgressChanged;
    public event EventHandler? RestoreCompleted;

    /// <summary>
    /// Reports that step <paramref name="currentStep"/> of <paramref name="totalSteps"/> is under way.
    /// </summary>
    public void ReportProgress(string message, int currentStep, int totalSteps, string currentItem)
    {
        var percent = totalSteps <= 0 ? 100 : Math.Clamp(currentStep * 100.0 / totalSteps, 0, 100);
        RestoreProgressChanged?.Invoke(this, new WorkspaceRestoreProgressEventArgs
        {
            Message = message,
            CurrentStep = currentStep,
            TotalSteps = totalSteps,
            CurrentItem = currentItem,
            PercentComplete = percent
        });
    }

    public void ReportCompleted() => RestoreCompleted?.Invoke(this, EventArgs.Empty);
}
