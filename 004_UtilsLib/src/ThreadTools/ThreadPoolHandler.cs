/*
 * Runs a Handler's message processing on thread-pool threads instead of a dedicated thread.
 * sendEvent queues doMessageCallback unless a run is already requested, the SmallLock working
 * keeps processing to one pool thread at a time, and the startWorking flag makes a running
 * callback loop again when events arrive during processing. A one-shot Timer, armed by
 * changeWaitTime, calls onTimerCallback when the earliest timed message is due. BeginShutdown
 * posts a message that pulses a tuple and aborts its own thread, while doShutdown waits for that
 * pulse and aborts the processing thread if it does not come. YieldEvent is a single-waiter event
 * that spins with Thread.Yield before blocking on a monitor.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Threading;

namespace UtilsLib.ThreadTools
{
    public class ThreadPoolHandler : Handler
    {
        protected Thread processThread = null;
        protected SmallLock working;
        private Timer sendTimer;

        public ThreadPoolHandler()
            : base()
        {
            // Created disarmed; changeWaitTime arms it with an infinite period, so each arming
            // fires at most once.
            sendTimer = new Timer(onTimerCallback, this, Timeout.Infinite, Timeout.Infinite);
            working = new SmallLock(false);
        }
        protected bool startWorking = false;
        /// <summary>
        /// If the first timed message's ElapsedTime is still later than now, the timer fired early
        /// and is re-armed for the remainder instead of waking processing; otherwise the handler is
        /// woken.
        /// </summary>
        protected static void onTimerCallback(Object obj)
        {
            var th = obj as ThreadPoolHandler;
            if (th == null) return;
            var needSendEvent = true;
            lock(th)
            {
                if(th.firstTimeMessage != null)
                {
                    var elapse = th.firstTimeMessage.ElapsedTime;
                    if (elapse > DateTime.Now.Ticks)
                    {
                        th.changeWaitTime(elapse);
                        needSendEvent = false;
                    }
                }
            }
            if (needSendEvent)
            {
                th.activeTimeout = Timeout.Infinite;
                th.sendEvent();
            }
        }
        /// <summary>
        /// Last armed delay in milliseconds, or Timeout.Infinite while the timer is disarmed.
        /// </summary>
        int activeTimeout = Timeout.Infinite;
        protected override void changeWaitTime(long elapse)
        {
            // An elapse of zero means there is no timed message, so the timer is disarmed.
            if (elapse == 0)
            {
                lock (this)
                {
                    activeTimeout = Timeout.Infinite;
                    sendTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
            else
            {
                // elapse is an absolute tick time; a deadline already past clamps to 0, which
                // fires the timer immediately.
                var delta = elapse - DateTime.Now.Ticks;
                if (delta <= 0) delta = 0;
                lock (this)
                {
                    var mseTimeout = (int)(delta / MILLISECOND_TICKS);
                    activeTimeout = mseTimeout;
                    sendTimer.Change(mseTimeout, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Holding lock(sht) while Monitor.Wait releases it lets the shutdown message enter lock(t)
        /// and pulse. If no pulse comes in time the processing thread is aborted and the action
        /// gets the result of one more wait of the same length.
        /// </summary>
        protected void doShutdown(Tuple<int, Action<bool>> sht)
        {
            lock(sht)
            {
                var timeout = sht.Item1;
                // The shutdown message, sent with sht as its object, pulses sht; one that is no
                // longer waiting has already run.
                var status = !IsWaiting(sht) || Monitor.Wait(sht, timeout);
                // Copied to a local because doMessageCallback clears processThread concurrently.
                var thread = processThread;
                if (!status && thread != null) AbortableThread.AsyncThreadAbort(thread, InterruptTimeout, AbortTimeout, null);
                sht.Item2(status || Monitor.Wait(sht, timeout));
            }
        }
        public override void BeginShutdown(Action<bool> shutdown_action, int timeout)
        {
            var t = new Tuple<int, Action<bool>>(timeout, shutdown_action);
            Send((msg) =>
            {
                // Pulses the tuple to wake doShutdown before this pool thread aborts itself.
                lock (t)
                {
                    Monitor.PulseAll(t);
                }
                Thread.CurrentThread.Abort();
                return null;
            }, t);
            // Queued on the pool so BeginShutdown returns without blocking on the wait.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                var sht = state as Tuple<int, Action<bool>>;
                if (sht != null) doShutdown(sht);
            }, t);
        }

        /// <summary>
        /// startWorking is cleared before processing, so a sendEvent during ProcessMessages sets it
        /// again and forces another pass. If TryLock fails another thread is already processing and
        /// this callback exits.
        /// </summary>
        protected static void doMessageCallback(Object obj)
        {
            var th = obj as ThreadPoolHandler;
            if (th == null) return;
            do
            {
                th.startWorking = false;
                int state = 0;
                try
                {
                    if (th.working.TryLock(ref state) == false)
                    {
                        return;
                    }
                    // Recorded so doShutdown can abort the thread that is running messages.
                    th.processThread = Thread.CurrentThread;
                    th.ProcessMessages();
                    th.processThread = null;
                }
                finally
                {
                    // Hands the state from TryLock back to Unlock, also when ProcessMessages
                    // throws.
                    th.working.Unlock(state);
                }
            } while (th.startWorking);
        }
        /// <summary>
        /// Under lock(this), a second call returns while a run is already requested. The working
        /// lock is only probed: if free it is released at once and state zeroed before queuing the
        /// callback; if busy, startWorking stays true and the running callback loops.
        /// </summary>
        protected override void sendEvent()
        {
            int state = 0;
            lock (this)
            {
                if (startWorking) return;
                startWorking = true;

                try
                {
                    if (working.TryLock(ref state))
                    {
                        working.Unlock(state);
                        state = 0;
                        ThreadPool.QueueUserWorkItem(new WaitCallback(doMessageCallback), this);
                    }
                }
                finally
                {
                    working.Unlock(state);                
                }
            }

        }
        /// <summary>
        /// Nulling the timer makes a repeated dispose skip it.
        /// </summary>
        protected override void DisposeManaged()
        {
            if (sendTimer != null)
            {
                sendTimer.Dispose();
                sendTimer = null;
            }
 	        base.DisposeManaged();
        }
    }

    public class YieldEvent
    {
        /// <summary>
        /// Read by the waiter outside the lock, hence volatile.
        /// </summary>
        volatile bool          state;
        private int            yieldCount;
        private object         lockObject;
        private volatile int   waitCount;



        public YieldEvent(bool init_state = false, int yield_count = 20)
        {
            state = init_state;
            yieldCount = yield_count;
            // Created lazily by the first Wait that must block.
            lockObject = null;
            waitCount = 0;
        }

        /// <summary>
        /// The waiter re-checks state inside the lock before Monitor.Wait, so a Set landing before
        /// the waiter enters the lock is still seen.
        /// </summary>
        public void Set()
		{
			state = true;
			Thread.MemoryBarrier();
			if (waitCount > 0)
			{
				if(lockObject != null)
					lock (lockObject)
					{
						Monitor.Pulse(lockObject);
					}
			}
		}
        public void Reset()
        {
            state = false;
        }
        public void Wait()
        {
            if (state) return;
            try
            {
                // A second concurrent waiter throws; only one thread may wait.
                if (Interlocked.Increment(ref waitCount) != 1) throw new Exception("The YieldThread allows only one waiting thread");
                for (var i = 0; i < yieldCount; ++i)
                {
                    if (state) return;
                    // Stops spinning as soon as Yield actually ran another thread, then falls
                    // through to block.
                    if (Thread.Yield()) break;
                }
                if (lockObject == null)
                {
                    lockObject = new Object();
                }
                lock (lockObject)
                {
                    Thread.MemoryBarrier();
                    if (state) return;
                    Monitor.Wait(lockObject);
                }
            }
            finally
            {
                if (Interlocked.Decrement(ref waitCount) != 0) throw new Exception("The locking mismatch.");
            }
        }
        /// <summary>
        /// Time spent yielding is subtracted from the timeout: with 50 ms and 2 ms of yielding,
        /// Monitor.Wait gets 48 ms; if nothing remains it returns without blocking.
        /// </summary>
        public void Wait(int timeout)
        {
            if (state) return;
            try
            {
                if (Interlocked.Increment(ref waitCount) != 1) throw new Exception("The YieldThread allows only one waiting thread");
                long now = 0;
                if (timeout != Timeout.Infinite) now = DateTime.Now.Ticks;
                for (var i = 0; i < yieldCount; ++i)
                {
                    if (state) return;
                    if (Thread.Yield()) break;
                }
                if (lockObject == null)
                {
                    lockObject = new Object();
                }
                lock (lockObject)
                {
                    Thread.MemoryBarrier();
                    if (state) return;
                    if (timeout != Timeout.Infinite)
                    {
                        var delta = timeout - (int)((DateTime.Now.Ticks - now) / Handler.MILLISECOND_TICKS);
                        if (delta > 0) Monitor.Wait(lockObject, delta);
                    }
                    else Monitor.Wait(lockObject);
                }
            }
            finally
            {
                if (Interlocked.Decrement(ref waitCount) != 0) throw new Exception("The locking mismatch.");
            }
        }
    }
}
