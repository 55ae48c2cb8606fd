/*
 * Provides timestamps from the platform clock, timer-based delays and pre-completed tasks on .NET
 * 4.0, which has no Task.Delay or Task.FromResult.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;

namespace Xamarin.InsightsCore
{
    static class Utilities
    {
        static readonly HashSet<object> TimersHashSet = new HashSet<object>();

        static readonly object TimersHashSetLock = new object();

        /// <summary>
        /// Truncates milliseconds to whole seconds, so 1,500,000,000,999 ms gives 1,500,000,000.
        /// </summary>
        public static int GetUnixTimestamp ()
        {
            return (int)(GetMillisecondsSinceEpoch () / 1000);
        }

        public static long GetMillisecondsSinceEpoch ()
        {
            return Device.PlatformServices.GetMilliSecondsSinceEpoch ();
        }

        public static Task Delay(int milliseconds) 
        {
            TaskCompletionSource<object> tcs = new TaskCompletionSource<object> ();
            System.Threading.Timer timer = null;

            // Each pending timer stays in TimersHashSet until its callback runs and removes it,
            // which keeps the timer referenced until it fires. It is made under the lock, so its
            // callback cannot remove it before it is added.
            lock(TimersHashSetLock) {
                timer = new System.Threading.Timer ((obj) => {
                    tcs.SetResult (null);
                    lock (TimersHashSetLock) {
                        TimersHashSet.Remove(timer);
                    }
                }, null, milliseconds, Timeout.Infinite);

                TimersHashSet.Add(timer);
            }

            return tcs.Task;
        }

        public static Task Delay(int milliseconds, CancellationToken cancellationToken) 
        {
            TaskCompletionSource<object> tcs = new TaskCompletionSource<object> ();
            // If cancellation has been requested by the time the delay ends, the task is never
            // completed.
            Delay (milliseconds).ContinueWith (task => {
                if (!cancellationToken.IsCancellationRequested) {
                    tcs.TrySetResult (null);
                }
            });
            return tcs.Task;
        }

        public static void Sleep(int milliseconds) 
        {
            // Blocks the calling thread for the given time by waiting on an event that nothing
            // sets.
            using (var wait = new ManualResetEvent (false))
                wait.WaitOne (milliseconds);
        }

        /// <summary>
        /// Returns an already finished task, which CacheApi uses as its return value when no
        /// journal is closed.
        /// </summary>
        public static Task GetCompletedTask()
        {
            var src = new TaskCompletionSource<object>();
            src.SetResult (null);
            return src.Task;
        }

        public static Task<T> GetCompletedTask<T>(T result)
        {
            var src = new TaskCompletionSource<T>();
            src.SetResult (result);
            return src.Task;
        }
    }
}
