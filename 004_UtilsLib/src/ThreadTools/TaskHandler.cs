/*
 * A ThreadPoolHandler whose work starts as Task objects created with the given options,
 * LongRunning by default. Sending a message starts a task that calls
 * ThreadPoolHandler.doMessageCallback with this handler. That happens only if the inherited
 * startWorking flag is still false and the inherited working lock can be taken at that moment.
 * Shutdown queues a message that pulses the box and aborts the thread running it, and starts a
 * task that calls doShutdown with the same box.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace UtilsLib.ThreadTools
{
    public class TaskHandler : ThreadPoolHandler
    {
        private TaskCreationOptions options;
        private readonly Action<object> eventAction = (object state) =>
        {
            ThreadPoolHandler.doMessageCallback(state);
        };

        public TaskHandler(TaskCreationOptions options = TaskCreationOptions.LongRunning)
        {
            this.options = options;
        }

        public override void BeginShutdown(Action<bool> shutdown_action, int timeout)
        {
            Tuple<int, Action<bool>> box = new Tuple<int, Action<bool>>(timeout, shutdown_action);
            Send((Message msg) => // interrupt or abort
            {
                lock (box) { Monitor.PulseAll(box); } // pulse to notice the caller that the interrupt or abort happens maybe
                Thread.CurrentThread.Abort();
                return null;
            }, box);
            Task task = new Task((object state) =>
            {
                Tuple<int, Action<bool>> t = state as Tuple<int, Action<bool>>;
                if (t != null) doShutdown(t);
            }, box, options);
            task.Start();
        }

        /// <summary>
        /// Runs inside the handler lock that send already holds, so checking and setting
        /// startWorking cannot race with another sender. The working lock is only probed: it is
        /// taken and released at once.
        /// </summary>
        protected override void sendEvent()
        {
            int state = 0;
            lock(this)
            {
                if (!startWorking)
                {
                    startWorking = true;
                    try
                    {
                        bool success = working.TryLock(ref state);
                        if(success)
                        {
                            working.Unlock(state); state = 0;
                            Task task = new Task(eventAction, this);
                            task.Start();
                        }
                    }
                    finally
                    {
                        working.Unlock(state);
                    }
                }
            }
        }

    }
}
