using System;
using System.Threading;

namespace UtilsLib.ThreadTools
{
    /// <summary>
    /// Handler that runs messages on whatever thread calls HandleMessages. That call returns only
    /// after the shutdown message has set abort.
    /// </summary>
    public class ThisThreadHandler : Handler
    {
        protected Thread thread;
        protected bool abort;
        protected YieldEvent messageEvent = new YieldEvent(false, 5);

        protected override void changeWaitTime(long elapse)
        {
            messageEvent.Set();
        }

        protected override void sendEvent()
        {
            messageEvent.Set();
        }

        /// <summary>
        /// The abort flag is set by a queued message, so messages queued before it still run. A
        /// pool thread then waits up to timeout ms for the handler thread to exit before handing it
        /// to AsyncThreadAbort. thread is set only by HandleMessages, which must have been called
        /// first.
        /// </summary>
        public override void BeginShutdown(Action<bool> shutdown_action, int timeout)
        {
            Tuple<int, Action<bool>> box = new Tuple<int, Action<bool>>(timeout, shutdown_action);
            Send((Message msg) => // interrupt or abort
            {
                abort = true;
                messageEvent.Set(); // wakes HandleMessages so it sees abort
                return null;
            }, box);
            ThreadPool.QueueUserWorkItem(new WaitCallback((state)=>
            {
                Tuple<int, Action<bool>> t = state as Tuple<int, Action<bool>>;
                if (t != null)
                {
                    lock (t)
                    {
                        if (t != null)
                        {
                            if (thread.Join(t.Item1))
                                t.Item2(true);
                            else
                            {
                                AbortableThread.AsyncThreadAbort(thread, InterruptTimeout, AbortTimeout, t);
                                Monitor.Wait(t);
                            }
                        }
                    }
                }
            }), box);
        }

        public ThisThreadHandler()
        {
            abort = false;
            // Here the abort wait defaults to 60000 ms, instead of 1000 ms.
            AbortTimeout = 60000;
        }

        /// <summary>
        /// After each pass the loop sleeps until the next timed message is due or a send sets the
        /// event; the shutdown message sets the event too. abort is checked only between passes.
        /// </summary>
        public void HandleMessages()
        {
            thread = Thread.CurrentThread;
            while (!abort)
            {
                ProcessMessages();
                int timeout = NextTimeout;
                messageEvent.Wait(timeout);
                messageEvent.Reset();
            }
        }
    }
}
