/*
 * Runs an action on the Avalonia UI thread and returns a task that completes once the action has
 * run, faulting if the action throws.
 */
using Avalonia.Threading;
using System;
using System.Threading.Tasks;

namespace GARVARIA.UI.Helpers
{
    public static class UiThread
    {
        public static Task RunAsync(Action action)
        {
            // On the UI thread already, the action runs inline, so its exceptions are thrown
            // directly rather than through the task.
            if (Dispatcher.UIThread.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }

            // RunContinuationsAsynchronously keeps awaiting code from resuming inside the
            // dispatcher callback.
            var tcs = new TaskCompletionSource<object>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    action();
                    tcs.SetResult(null);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });

            return tcs.Task;
        }
    }
}
