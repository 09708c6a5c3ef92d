/*
 * Runs one shared scenario against several Handler kinds, then tests single behaviours: a stuck
 * message at shutdown, manual pumping, Remove waking an Invoke caller, failing messages, a WPF
 * Dispatcher-backed handler and SmallLock. Exercise is the shared path. Each handler must pass
 * numeric messages to MessageEvent, run delegate messages directly, keep delays and removals,
 * return Invoke results and shut down within its timeout. ThisThreadHandler and DispatcherHandler
 * need a thread running their loop, so those tests start one before handing over work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using UtilsLib.ThreadTools;
using Xunit;

namespace Tests
{
    public class HandlerTests
    {
        /// <summary>
        /// Timed messages in due order, Remove and IsWaiting, Invoke's result, then
        /// a shutdown that must report success.
        /// </summary>
        static void Exercise(Handler h)
        {
            // The handler's thread fills order while the test thread reads it, hence the lock in
            // both callbacks.
            var order = new List<int>();
            var done = new ManualResetEventSlim();
            // Numeric messages reach MessageEvent with their number in What; delegate messages run
            // their own callback instead.
            h.MessageEvent = m => { lock (order) order.Add(m.What); return null; };
            // The 150 ms message is the latest, so once done is set the 60 ms message has also
            // run, and the wait below covers every timed message.
            h.SendDelayed(150, m => { lock (order) order.Add(3); done.Set(); return null; });
            h.SendDelayed(60, 2);
            h.SendDelayed(100, 7);
            h.Send(1);
            Assert.True(h.IsWaiting(7));
            // After Remove, 7 never reaches MessageEvent, which is why the expected timed sequence
            // holds only 2 and 3.
            h.Remove(7);
            Assert.False(h.IsWaiting(7));
            Assert.True(done.Wait(5000));
            // Timed messages run in due order; the immediate one may run before or after them.
            Assert.Equal(new[] { 2, 3 }, order.Where(w => w != 1));
            Assert.Contains(1, order);
            // Invoke passes 21 as Arg1 and hands back the delegate's result, 21 * 2 = 42.
            Assert.Equal(42, h.Invoke(m => (object)(m.Arg1 * 2), 21));
            Assert.True(h.Shutdown(1000));
        }

        [Fact]
        public void ThreadHandler() { Exercise(new ThreadHandler()); }

        [Fact]
        public void ThreadPoolHandler() { Exercise(new ThreadPoolHandler()); }

        [Fact]
        public void TaskHandler() { Exercise(new TaskHandler()); }

        [Fact]
        public void ThisThreadHandler()
        {
            var h = new ThisThreadHandler();
            bool returned = false;
            var t = new Thread(() => { h.HandleMessages(); returned = true; });
            // HandleMessages sets the handler's thread when it starts.
            h.Send(m => null);
            // The message queued above went in before any thread ran HandleMessages, so the
            // handler must accept work before it has a thread.
            t.Start();
            Exercise(h);
            Assert.False(t.IsAlive);
            // The shutdown message ends HandleMessages itself, not an interrupt.
            Assert.True(returned);
        }

        [Fact]
        public void ShutdownInterruptsAThreadStuckInAMessage()
        {
            var h = new ThreadHandler();
            // The empty ExceptionEvent takes whatever the stuck message throws when it is broken
            // off.
            h.ExceptionEvent = (e, m) => { };
            h.InterruptTimeout = 2000;
            // This message never returns on its own, so Shutdown can only report success by
            // getting the thread out of it.
            h.Send(m => { Thread.Sleep(Timeout.Infinite); return null; });
            Assert.True(h.Shutdown(100));
        }

        [Fact]
        public void ManualHandlerRunsOnlyWhenAsked()
        {
            var h = new ManualHandler();
            int runs = 0;
            h.Send(m => ++runs);
            // Ten seconds away, this message is not due when DoMessages runs, so runs stays 1.
            h.SendDelayed(10000, m => ++runs);
            h.DoMessages();
            Assert.Equal(1, runs);
            // GetMessage still hands out the queued timed message although it is not due; after it
            // the queue is empty.
            Message timed = h.GetMessage();
            Assert.NotNull(timed);
            Assert.Null(h.GetMessage());
            Assert.True(h.Shutdown(10));
        }

        [Fact]
        public void RemoveWakesTheInvokeCallerOfARemovedMessage()
        {
            var h = new ThreadHandler();
            var busy = new ManualResetEventSlim();
            // The first message holds the handler's thread until busy is set, so the Invoke below
            // stays queued long enough to be removed.
            h.Send(m => { busy.Wait(5000); return null; });
            // A non-null start value tells a null returned by Invoke apart from the caller thread
            // never having finished.
            object result = "none";
            var caller = new Thread(() => result = h.Invoke(5, m => "ran")) { IsBackground = true };
            caller.Start();
            while (!h.IsWaiting(5)) Thread.Sleep(10);
            // The polling above waits until the Invoke message is actually queued; any earlier and
            // Remove would find nothing.
            h.Remove(5);
            Assert.True(caller.Join(2000));
            Assert.Null(result);
            // Releasing the blocked message lets the thread reach the shutdown message.
            busy.Set();
            Assert.True(h.Shutdown(1000));
        }

        [Fact]
        public void ExceptionEventGetsAFailingMessage()
        {
            var h = new ThreadHandler();
            Exception seen = null;
            h.ExceptionEvent = (e, m) => seen = e;
            // A throwing message makes Invoke return null and passes the exception to
            // ExceptionEvent.
            Assert.Null(h.Invoke(m => { throw new InvalidOperationException("boom"); }));
            Assert.Equal("boom", seen.Message);
            Assert.True(h.Shutdown(1000));
        }

        [Fact]
        public void DispatcherHandlerRunsOnTheDispatcherThread()
        {
            Dispatcher dispatcher = null;
            var ready = new ManualResetEventSlim();
            var frame = new DispatcherFrame();
            // The thread creates its own Dispatcher and runs it in a pushed frame until
            // frame.Continue is cleared.
            var t = new Thread(() =>
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.PushFrame(frame);
            });
            t.Start();
            ready.Wait();
            var h = new DispatcherHandler(dispatcher, DispatcherPriority.Normal);
            // Both messages run one after another on the single dispatcher thread, so threads
            // needs no lock.
            var threads = new List<Thread>();
            var done = new ManualResetEventSlim();
            h.SendDelayed(50, m => { threads.Add(Thread.CurrentThread); done.Set(); return null; });
            h.Send(m => { threads.Add(Thread.CurrentThread); return null; });
            Assert.True(done.Wait(5000));
            Assert.Equal(new[] { t, t }, threads);
            Assert.True(h.Shutdown(1000));
            // Clears the frame from inside the dispatcher so PushFrame returns and the thread can
            // end.
            dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => frame.Continue = false));
            Assert.True(t.Join(5000));
        }

        [Fact]
        public void SmallLockIsKeyedByTicket()
        {
            var l = new SmallLock();
            int a = 0, b = 0, c = 0;
            // a receives a ticket and holds the lock; b can neither take it nor release it.
            Assert.True(l.TryLock(ref a));
            Assert.False(l.TryLock(ref b));
            Assert.False(l.Unlock(b));
            // Calling TryLock again with a, the holder's ticket, is rejected with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => l.TryLock(ref a));
            var locker = new Thread(() => l.Lock(ref c));
            locker.Start();
            // The pause gives the locker thread time to block in Lock while a still holds it.
            Thread.Sleep(30);
            Assert.True(locker.IsAlive);
            Assert.True(l.Unlock(a));
            Assert.True(locker.Join(2000));
            Assert.True(l.Unlock(c));
        }
    }
}
