/*
 * Runs a Handler's message processing on one dedicated thread that loops forever: it processes
 * pending messages, blocks on a YieldEvent for at most the handler's next timeout, then resets the
 * event. changeWaitTime and sendEvent both just set that event, so any new message or changed
 * deadline wakes the loop to process again and recompute its timeout. BeginShutdown posts a
 * message that aborts the worker thread from inside the loop, and a pool work item joins the
 * thread and reports the outcome to the caller's action.
 */
using System;
using System.Threading;

namespace UtilsLib.ThreadTools
{
    public class ThreadHandler : Handler
    {
        /// <summary>
        /// Starts unset and yields up to 5 times before blocking; only the worker thread ever waits
        /// on it.
        /// </summary>
        protected YieldEvent messageEvent = new YieldEvent(false, 5);
        protected Thread thread;

        public ThreadHandler(bool background = true)
        {
            thread = new Thread(run);
            thread.IsBackground = background;
            thread.Start();
        }

        protected override void changeWaitTime(long elapse)
        {
            messageEvent.Set();
        }

        protected override void sendEvent()
        {
            messageEvent.Set();
        }

        protected void run()
        {
            while (true)
            {
                ProcessMessages();
                var timeout = NextTimeout;
                messageEvent.Wait(timeout);
                // Reset comes before the next ProcessMessages, so a Set arriving while messages
                // are processed stays set and the next Wait returns at once.
                messageEvent.Reset();
            }
        }

        public override void BeginShutdown(Action<bool> shutdown_action, int timeout)
        {
            var t = new Tuple<int, Action<bool>>(timeout, shutdown_action);
            Send((msg)=>
            {
                Thread.CurrentThread.Abort();
                return null;
            }, t);
            ThreadPool.QueueUserWorkItem((state)=>
            {
                var sht = state as Tuple<int, Action<bool>>;
                if (sht == null) return;
                lock (sht)
                {
                    // If the thread ends within the timeout the action gets true; otherwise the
                    // abort is handed to AbortableThread with the tuple, and this pool thread
                    // waits on the tuple until it is pulsed.
                    if (thread.Join(sht.Item1)) sht.Item2(true);
                    else
                    {
                        AbortableThread.AsyncThreadAbort(thread, InterruptTimeout, AbortTimeout, sht);
                        Monitor.Wait(sht);
                    }
                }
            }, t);
        }
    }
}
