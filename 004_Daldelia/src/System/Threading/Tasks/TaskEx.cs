/*
 * Internal static helpers that expose Run, WhenAll and Delay entry points, each passing its
 * arguments unchanged to Task.Factory.StartNew, Task.WhenAll or Task.Delay and returning that
 * task.
 */
namespace System.Threading.Tasks
{
    internal static class TaskEx
    {
        public static Task<TResult> Run<TResult>(Func<TResult> function)
        {
            // StartNew with default options schedules on TaskScheduler.Current, so when it is
            // called from inside a task running on a custom scheduler, the work runs on that
            // scheduler rather than on the thread pool as Task.Run would.
            return Task.Factory.StartNew(function);
        }

        public static Task Run(Action action)
        {
            return Task.Factory.StartNew(action);
        }

        public static Task Run(Action action, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(action, cancellationToken);
        }

        public static Task WhenAll(params Task[] tasks)
        {
            return Task.WhenAll(tasks);
        }

        public static Task Delay(TimeSpan dueTime)
        {
            return Task.Delay(dueTime);
        }

        public static Task Delay(int dueTime)
        {
            return Task.Delay(dueTime);
        }

        public static Task Delay(TimeSpan dueTime, CancellationToken cancellationToken)
        {
            return Task.Delay(dueTime, cancellationToken);
        }
    }
}
