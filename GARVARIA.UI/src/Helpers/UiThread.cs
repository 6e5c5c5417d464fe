/*
 * Runs an action on the Avalonia UI thread and returns a task for it. On the UI thread the action
 * runs inline, so it throws directly. Otherwise the action is posted, and its exception or
 * completion goes to the task.
 */
using Avalonia.Threading;

namespace GARVARIA.UI.Helpers;

public static class UiThread
{
    public static Task RunAsync(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        var completion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                action();
                completion.SetResult(null);
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });

        return completion.Task;
    }
}
