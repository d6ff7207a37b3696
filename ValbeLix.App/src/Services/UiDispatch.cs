using System.Windows.Threading;

namespace ValbeLix.App.Services;

/// <summary>
/// Runs work on the UI dispatcher: inline when already on the dispatcher
/// thread or when no application is running, otherwise posted or invoked.
/// </summary>
public static class UiDispatch
{
    /// <summary>
    /// Posts without waiting, so the caller may return before the action runs; exceptions surface
    /// on the dispatcher, not here.
    /// </summary>
    public static void Run(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Blocks the calling thread until the dispatcher returns the result; calling from the UI
    /// thread runs inline to avoid waiting on itself.
    /// </summary>
    public static T Invoke<T>(Func<T> func)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            return func();
        }

        return dispatcher.Invoke(func);
    }
}
