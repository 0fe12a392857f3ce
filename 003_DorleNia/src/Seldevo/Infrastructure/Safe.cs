using System;
using System.Threading;

namespace Seldevo.Infrastructure
{
    public static class Safe
    {
        /// <summary>
        /// Runs the action while holding the lock; throws TimeoutException when the lock is not had in time.
        /// </summary>
        public static void Lock(object syncRoot, int milliseconds, Action action)
        {
            if (!Monitor.TryEnter(syncRoot, milliseconds))
            {
                throw new TimeoutException("The lock was not obtained within " + milliseconds + " ms.");
            }
            try
            {
                action();
            }
            finally
            {
                Monitor.Exit(syncRoot);
            }
        }
    }
}
