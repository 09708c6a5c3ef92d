using System;
using System.Threading;

namespace UtilsLib.ThreadTools
{
    /// <summary>
    /// Ends threads that do not stop by themselves.
    /// </summary>
    public static class AbortableThread
    {
        /// <summary>
        /// On a thread of its own: interrupts thread and waits interruptTimeout ms for it to end,
        /// then aborts it and waits abortTimeout ms more. When state is given, its action then gets
        /// whether the thread has ended, and the waiters on state are pulsed (a shutdown caller
        /// waits on it while holding its lock).
        /// </summary>
        public static void AsyncThreadAbort(Thread thread, int interruptTimeout, int abortTimeout, Tuple<int, Action<bool>> state)
        {
            Thread killer = new Thread(() =>
            {
                bool ended = thread.Join(0);
                if (!ended)
                {
                    thread.Interrupt();
                    ended = thread.Join(interruptTimeout);
                }
                if (!ended)
                {
                    thread.Abort();
                    ended = thread.Join(abortTimeout);
                }
                if (state != null)
                {
                    lock (state)
                    {
                        state.Item2(ended);
                        Monitor.PulseAll(state);
                    }
                }
            });
            killer.IsBackground = true;
            killer.Start();
        }

        /// <summary>
        /// Thread.Sleep; an Interrupt or Abort of the sleeping thread ends it early.
        /// </summary>
        public static void Sleep(int ms)
        {
            Thread.Sleep(ms);
        }
    }
}
