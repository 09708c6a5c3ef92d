/*
 * Runs queued work for a subclass that supplies the thread or the trigger. Callers post pooled
 * Message objects into one of two singly linked lists guarded by lock(this): a FIFO for immediate
 * messages, and a list kept sorted by due time in ticks. Posting calls the abstract sendEvent or
 * changeWaitTime hooks so the subclass can wake up and call ProcessMessages. That method runs the
 * due timed messages first and then every immediate one, releasing the lock while each action
 * runs. Invoke blocks a caller until its message has run, and Remove and IsWaiting search both
 * lists.
 */
#define DEBUG

using System;
using System.Diagnostics;
using System.Threading;

namespace UtilsLib.ThreadTools
{
    public abstract class Handler
    {
        /// <summary>
        /// Ticks per millisecond, since a DateTime tick is 100 ns. sendDelayed turns 250 ms into
        /// 2,500,000 ticks, and NextTimeout divides a tick gap by this value.
        /// </summary>
        public const long MILLISECOND_TICKS = 10000;

        /// <summary>
        /// Each handler owns its pool. Queued, invoked and removed messages, and Invoke's result
        /// messages, are all taken from it and returned to it.
        /// </summary>
        protected Message.MessagePool pool = Message.CreatePool();
        /// <summary>
        /// Head of the timed list, sorted ascending by ElapsedTime with equal times kept in send
        /// order; null when the list is empty. Only changes of this head are reported through
        /// changeWaitTime.
        /// </summary>
        protected Message firstTimeMessage = null;
        /// <summary>
        /// Head and tail of the immediate FIFO. Both are null together when it is empty, and
        /// lastMessage lets send append without walking the list.
        /// </summary>
        protected Message firstMessage = null;
        protected Message lastMessage = null;

        /// <summary>
        /// Dispose uses this as the shutdown timeout, and Shutdown adds it and AbortTimeout to the
        /// caller's timeout to get its wait limit.
        /// </summary>
        public int InterruptTimeout { get; set; } = 3000;
        public int AbortTimeout { get; set; } = 1000;

        /// <summary>
        /// DoMessage calls this for messages that carry no RunAction, and its return value becomes
        /// the Invoke result.
        /// </summary>
        public delegate object MessageHandler(Message msg);
        public MessageHandler MessageEvent = null;

        /// <summary>
        /// Receives exceptions thrown by a message action, except ThreadAbortException and
        /// HandlerException. When it is unset, those exceptions leave ProcessMessages.
        /// </summary>
        public delegate void ExceptionHandler(Exception exception, Message msg);
        public ExceptionHandler ExceptionEvent = null;

        /// <summary>
        /// Hooks for subclasses. send calls sendEvent while the lock is held. changeWaitTime is
        /// called with the new head's due time in ticks whenever the timed list's head changes, or
        /// with 0 once ProcessMessages has emptied the list. Shutdown waits for BeginShutdown to
        /// call shutdown_action with the outcome.
        /// </summary>
        protected abstract void sendEvent();
        public abstract void BeginShutdown(Action<bool> shutdown_action, int timeout);
        protected abstract void changeWaitTime(long elapse);

        #region IDispose

        private bool disposed = false;

        /// <summary>
        /// Shuts the handler down before DisposeManaged runs. The disposed flag makes any later
        /// call do nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Override to release managed resources. It runs after Shutdown has returned, whatever
        /// Shutdown's result.
        /// </summary>
        protected virtual void DisposeManaged()
        {

        }

        protected void Dispose(bool disposing)
        {
            if (disposed) return;
            if (disposing)
            {
                // The timeout is InterruptTimeout, so Shutdown waits at most InterruptTimeout
                // twice plus AbortTimeout: 3000 + 3000 + 1000 = 7000 ms with the defaults.
                Shutdown(InterruptTimeout);
                DisposeManaged();
            }
            disposed = true;
        }

        /// <summary>
        /// The finalizer path only marks the handler disposed; it never calls Shutdown or
        /// DisposeManaged.
        /// </summary>
        ~Handler()
        {
            Dispose(false);
        }

        #endregion IDispose

        #region Exceptions

        /// <summary>
        /// Thrown when the queue is misused. DoMessage rethrows it instead of passing it to
        /// ExceptionEvent.
        /// </summary>
        public class HandlerException : Exception
        {
            public HandlerException(string message) : base(message) { }
        }

        protected HandlerException MessageInQueueException()
        {
            return new HandlerException("The message is already in the queue");
        }

        protected HandlerException MessageNotPendingException()
        {
            return new HandlerException("The message not pending in this handler");
        }

        protected HandlerException MessageNoDisableRecyclingException()
        {
            return new HandlerException("The message must have disabled recycling");
        }

        #endregion Exceptions

        #region Message sending

        /// <summary>
        /// Appends to the immediate FIFO. A message with a non-null PendingHandler is already
        /// queued in some handler and is rejected, so it can never sit in two lists. Messages taken
        /// fresh from the pool have PendingHandler null and pass the check.
        /// </summary>
        protected void send(Message msg)
        {
            lock (this)
            {
                if (msg.PendingHandler != null) throw MessageInQueueException();
                msg.Next = null;
                msg.PendingHandler = this;
                // Empty list: the new message becomes both head and tail.
                if (firstMessage == null)
                {
                    Debug.Assert(lastMessage == null, "Invalid message queue");
                    firstMessage = msg;
                    lastMessage = msg;
                }
                else
                {
                    lastMessage.Next = msg;
                    lastMessage = msg;
                }
                // Called inside the lock, so the subclass wakes its consumer only after the
                // message has been linked.
                sendEvent();
            }
        }

        public enum MessageChangeMode : int
        {
            NotChange = 0,
            ChangeObject = 1,
            ChangeTime = 1 << 12,
            Dequeue = 1 << 13
        }

        private void changeMsg(Message msg, MessageChangeMode mode, object param)
        {
            if ((mode & MessageChangeMode.ChangeObject) == MessageChangeMode.ChangeObject)
            {
                msg.Obj = param;
            }
        }
        
        /// <summary>
        /// Turns the asynchronous BeginShutdown into a blocking call. The callback stores the
        /// outcome and sets the event, and the caller waits at most timeout + InterruptTimeout +
        /// AbortTimeout, for example 2000 + 3000 + 1000 = 6000 ms with the defaults. If the
        /// callback has not run by then, the method returns false.
        /// </summary>
        public bool Shutdown(int timeout)
        {
            bool result = false;
            YieldEvent e = new YieldEvent(false, 20);
            BeginShutdown((bool ok) =>
            {
                // Runs on whichever thread finishes the shutdown. ManualHandler calls it
                // synchronously, so the event is already set before the Wait.
                result = ok;
                e.Set();
            }, timeout);
            e.Wait(timeout + InterruptTimeout + AbortTimeout);
            return result;
        }

        /// <summary>
        /// Inserts into the timed list. elapse_time is an absolute DateTime.Now.Ticks value that
        /// ProcessMessages compares against the clock. The subclass is told through changeWaitTime
        /// only when this message becomes the new head, because only the head decides how long to
        /// sleep.
        /// </summary>
        protected void sendAtTime(Message msg, long elapse_time)
        {
            lock (this)
            {
                if (msg.PendingHandler != null) throw MessageInQueueException();
                msg.PendingHandler = this;
                msg.ElapsedTime = elapse_time;
                if (firstTimeMessage == null)
                {
                    msg.Next = null;
                    firstTimeMessage = msg;
                    changeWaitTime(elapse_time);
                }
                else
                {
                    // A time strictly earlier than the head's goes in front. A time equal to the
                    // head's falls through to the walk below and goes after the head.
                    if (elapse_time < firstTimeMessage.ElapsedTime)
                    {
                        msg.Next = firstTimeMessage;
                        firstTimeMessage = msg;
                        changeWaitTime(elapse_time);
                    }
                    else
                    {
                        Message elem = firstTimeMessage;
                        while (elem.Next != null && elem.Next.ElapsedTime <= elapse_time) elem = elem.Next;
                        msg.Next = elem.Next;
                        elem.Next = msg;
                    }
                }
            }
        }

        /// <summary>
        /// Converts a relative pause to an absolute due time: a 250 ms pause sent when Now.Ticks is
        /// T is due at T + 2,500,000. A negative pause gives a time in the past, and the next
        /// ProcessMessages runs such a message at once.
        /// </summary>
        protected void sendDelayed(Message msg, int pause_ms)
        {
            long pause_time = MILLISECOND_TICKS * pause_ms;
            sendAtTime(msg, DateTime.Now.Ticks + pause_time);
        }

        /// <summary>
        /// Each Send overload takes a message from the pool, fills the given fields and appends it
        /// to the immediate FIFO. The SendAtTime and SendDelayed overloads below do the same for
        /// the timed list. None of them waits for the message to run.
        /// </summary>
        public void Send(int what)
        {
            send(pool.Create(what));
        }

        public void Send(Func<Message, object> action)
        {
            send(pool.Create(action));
        }

        public void Send(int what, Func<Message, object> action)
        {
            send(pool.Create(what, action));
        }

        public void Send(int what, int arg1)
        {
            send(pool.Create(what, arg1));
        }

        public void Send(Func<Message, object> action, int arg1)
        {
            send(pool.Create(action, arg1));
        }

        public void Send(int what, Func<Message, object> action, int arg1)
        {
            send(pool.Create(what, action, arg1));
        }

        public void Send(int what, int arg1, int arg2)
        {
            send(pool.Create(what, arg1, arg2));
        }

        public void Send(Func<Message, object> action, int arg1, int arg2)
        {
            send(pool.Create(action, arg1, arg2));
        }

        public void Send(int what, Func<Message, object> action, int arg1, int arg2)
        {
            send(pool.Create(what, action, arg1, arg2));
        }

        public void Send(int what, int arg1, int arg2, object obj)
        {
            send(pool.Create(what, arg1, arg2, obj));
        }

        public void Send(Func<Message, object> action, int arg1, int arg2, object obj)
        {
            send(pool.Create(action, arg1, arg2, obj));
        }

        public void Send(int what, Func<Message, object> action, int arg1, int arg2, object obj)
        {
            send(pool.Create(what, action, arg1, arg2, obj));
        }

        public void Send(int what, object obj)
        {
            send(pool.Create(what, obj));
        }

        public void Send(Func<Message, object> action, object obj)
        {
            send(pool.Create(action, obj));
        }

        public void Send(int what, Func<Message, object> action, object obj)
        {
            send(pool.Create(what, action, obj));
        }

        /// <summary>
        /// time_elapsed is an absolute time in DateTime ticks, not a delay; SendDelayed takes a
        /// pause in milliseconds.
        /// </summary>
        public void SendAtTime(long time_elapsed, int what)
        {
            sendAtTime(pool.Create(what), time_elapsed);
        }

        public void SendAtTime(long time_elapsed, Func<Message, object> action)
        {
            sendAtTime(pool.Create(action), time_elapsed);
        }

        public void SendAtTime(long time_elapsed, int what, Func<Message, object> action)
        {
            sendAtTime(pool.Create(what, action), time_elapsed);
        }

        public void SendAtTime(long time_elapsed, int what, int arg1)
        {
            sendAtTime(pool.Create(what, arg1), time_elapsed);
        }

        public void SendAtTime(long time_elapsed, Func<Message, object> action, int arg1)
        {
            sendAtTime(pool.Create(action, arg1), time_elapsed);
        }

        public void SendAtTime(long time_elapsed, int what, Func<Message, object> action, int arg1)
        {
            sendAtTime(pool.Create(what, action, arg1), time_elapsed);
        }

        public void SendAtTime(long time_elapsed, int what, int arg1, int arg2)
        {
            sendAtTime(pool.Create(what, arg1, arg2), time_elapsed);
        }

        public void SendAtTime(long time_elapsed, Func<Message, object> action, int arg1, int arg2)
        {
            sendAtTime(pool.Create(action, arg1, arg2), time_elapsed);
        }

        public void SendAtTime(long time_elapsed, int what, Func<Message, object> action, int arg1, int arg2)
        {
            sendAtTime(pool.Create(what, action, arg1, arg2), time_elapsed);
        }

        public void SendAtTime(long time_elapsed, int what, int arg1, int arg2, object obj)
        {
            sendAtTime(pool.Create(what, arg1, arg2, obj), time_elapsed);
        }

        public void SendAtTime(long time_elapsed, Func<Message, object> action, int arg1, int arg2, object obj)
        {
            sendAtTime(pool.Create(action, arg1, arg2, obj), time_elapsed);
        }

        public void SendAtTime(long time_elapsed, int what, Func<Message, object> action, int arg1, int arg2, object obj)
        {
            sendAtTime(pool.Create(what, action, arg1, arg2, obj), time_elapsed);
        }

        public void SendAtTime(long time_elapsed, int what, object obj)
        {
            sendAtTime(pool.Create(what, obj), time_elapsed);
        }

        public void SendAtTime(long time_elapsed, Func<Message, object> action, object obj)
        {
            sendAtTime(pool.Create(action, obj), time_elapsed);
        }

        public void SendAtTime(long time_elapsed, int what, Func<Message, object> action, object obj)
        {
            sendAtTime(pool.Create(what, action, obj), time_elapsed);
        }

        /// <summary>
        /// pause_ms counts from now. The message runs only when the subclass next calls
        /// ProcessMessages, which can be later than the pause.
        /// </summary>
        public void SendDelayed(int pause_ms, int what)
        {
            sendDelayed(pool.Create(what), pause_ms);
        }

        public void SendDelayed(int pause_ms, Func<Message, object> action)
        {
            sendDelayed(pool.Create(action), pause_ms);
        }

        public void SendDelayed(int pause_ms, int what, Func<Message, object> action)
        {
            sendDelayed(pool.Create(what, action), pause_ms);
        }

        public void SendDelayed(int pause_ms, int what, int arg1)
        {
            sendDelayed(pool.Create(what, arg1), pause_ms);
        }

        public void SendDelayed(int pause_ms, Func<Message, object> action, int arg1)
        {
            sendDelayed(pool.Create(action, arg1), pause_ms);
        }

        public void SendDelayed(int pause_ms, int what, Func<Message, object> action, int arg1)
        {
            sendDelayed(pool.Create(what, action, arg1), pause_ms);
        }

        public void SendDelayed(int pause_ms, int what, int arg1, int arg2)
        {
            sendDelayed(pool.Create(what, arg1, arg2), pause_ms);
        }

        public void SendDelayed(int pause_ms, Func<Message, object> action, int arg1, int arg2)
        {
            sendDelayed(pool.Create(action, arg1, arg2), pause_ms);
        }

        public void SendDelayed(int pause_ms, int what, Func<Message, object> action, int arg1, int arg2)
        {
            sendDelayed(pool.Create(what, action, arg1, arg2), pause_ms);
        }

        public void SendDelayed(int pause_ms, int what, int arg1, int arg2, object obj)
        {
            sendDelayed(pool.Create(what, arg1, arg2, obj), pause_ms);
        }

        public void SendDelayed(int pause_ms, Func<Message, object> action, int arg1, int arg2, object obj)
        {
            sendDelayed(pool.Create(action, arg1, arg2, obj), pause_ms);
        }

        public void SendDelayed(int pause_ms, int what, Func<Message, object> action, int arg1, int arg2, object obj)
        {
            sendDelayed(pool.Create(what, action, arg1, arg2, obj), pause_ms);
        }

        public void SendDelayed(int pause_ms, int what, object obj)
        {
            sendDelayed(pool.Create(what, obj), pause_ms);
        }

        public void SendDelayed(int pause_ms, Func<Message, object> action, object obj)
        {
            sendDelayed(pool.Create(action, obj), pause_ms);
        }

        public void SendDelayed(int pause_ms, int what, Func<Message, object> action, object obj)
        {
            sendDelayed(pool.Create(what, action, obj), pause_ms);
        }


        #endregion Message sending

        #region Message invoking

        /// <summary>
        /// Blocks until the message has run and returns its result. The result is null if the
        /// action threw and ExceptionEvent handled it, or if Remove took the message. temp is a
        /// second pooled message used only as the monitor and the result slot. It is locked before
        /// send, so DoMessage's lock and Pulse on it cannot happen before Monitor.Wait releases it. The same pattern holds for every
        /// Invoke overload below. None of them may be called from code that is running this
        /// handler's messages, because the wait would stop the processing that must pulse it.
        /// </summary>
        public object Invoke(int what)
        {
            object result;
            // temp is taken before msg. Both come from this handler's pool, and temp goes back to
            // it once its Obj has been read.
            Message temp = pool.Create();
            Message msg = pool.Create(what);
            msg.Result = temp;
            lock (temp)
            {
                send(msg);
                // Wait releases the lock on temp, which lets DoMessage or recycleRemoved lock it
                // and pulse. The caller resumes when one of them does.
                Monitor.Wait(temp);
            }
            // Read after the lock is released. DoMessage wrote this value under the lock before
            // pulsing. It stays null when Remove pulsed instead, because temp came from the pool
            // with Obj null.
            result = temp.Obj;
            pool.Recycle(temp);
            return result;
        }

        public object Invoke(int what, int arg1)
        {
            object result;
            Message temp = pool.Create();
            Message msg = pool.Create(what, arg1);
            msg.Result = temp;
            lock (temp)
            {
                send(msg);
                Monitor.Wait(temp);
            }
            result = temp.Obj;
            pool.Recycle(temp);
            return result;
        }

        public object Invoke(int what, int arg1, int arg2)
        {
            object result;
            Message temp = pool.Create();
            Message msg = pool.Create(what, arg1, arg2);
            msg.Result = temp;
            lock (temp)
            {
                send(msg);
                Monitor.Wait(temp);
            }
            result = temp.Obj;
            pool.Recycle(temp);
            return result;
        }

        public object Invoke(int what, int arg1, int arg2, object obj)
        {
            object result;
            Message temp = pool.Create();
            Message msg = pool.Create(what, arg1, arg2, obj);
            msg.Result = temp;
            lock (temp)
            {
                send(msg);
                Monitor.Wait(temp);
            }
            result = temp.Obj;
            pool.Recycle(temp);
            return result;
        }

        public object Invoke(int what, object obj)
        {
            object result;
            Message temp = pool.Create();
            Message msg = pool.Create(what, obj);
            msg.Result = temp;
            lock (temp)
            {
                send(msg);
                Monitor.Wait(temp);
            }
            result = temp.Obj;
            pool.Recycle(temp);
            return result;
        }


        /// <summary>
        /// These overloads run the action instead of MessageEvent. What is still set, so
        /// Remove(int) and IsWaiting(int) can find the message.
        /// </summary>
        public object Invoke(int what, Func<Message, object> action)
        {
            object result;
            Message temp = pool.Create();
            Message msg = pool.Create(what, action);
            msg.Result = temp;
            lock (temp)
            {
                send(msg);
                Monitor.Wait(temp);
            }
            result = temp.Obj;
            pool.Recycle(temp);
            return result;
        }

        public object Invoke(int what, Func<Message, object> action, int arg1)
        {
            object result;
            Message temp = pool.Create();
            Message msg = pool.Create(what, action, arg1);
            msg.Result = temp;
            lock (temp)
            {
                send(msg);
                Monitor.Wait(temp);
            }
            result = temp.Obj;
            pool.Recycle(temp);
            return result;
        }

        public object Invoke(int what, Func<Message, object> action, int arg1, int arg2)
        {
            object result;
            Message temp = pool.Create();
            Message msg = pool.Create(what, action, arg1, arg2);
            msg.Result = temp;
            lock (temp)
            {
                send(msg);
                Monitor.Wait(temp);
            }
            result = temp.Obj;
            pool.Recycle(temp);
            return result;
        }

        public object Invoke(int what, Func<Message, object> action, int arg1, int arg2, object obj)
        {
            object result;
            Message temp = pool.Create();
            Message msg = pool.Create(what, action, arg1, arg2, obj);
            msg.Result = temp;
            lock (temp)
            {
                send(msg);
                Monitor.Wait(temp);
            }
            result = temp.Obj;
            pool.Recycle(temp);
            return result;
        }

        public object Invoke(int what, Func<Message, object> action, object obj)
        {
            object result;
            Message temp = pool.Create();
            Message msg = pool.Create(what, action, obj);
            msg.Result = temp;
            lock (temp)
            {
                send(msg);
                Monitor.Wait(temp);
            }
            result = temp.Obj;
            pool.Recycle(temp);
            return result;
        }


        /// <summary>
        /// Without a what argument the message keeps What = 0, so Remove(0) and IsWaiting(0) match
        /// it.
        /// </summary>
        public object Invoke(Func<Message, object> action)
        {
            object result;
            Message temp = pool.Create();
            Message msg = pool.Create(action);
            msg.Result = temp;
            lock (temp)
            {
                send(msg);
                Monitor.Wait(temp);
            }
            result = temp.Obj;
            pool.Recycle(temp);
            return result;
        }

        public object Invoke(Func<Message, object> action, int arg1)
        {
            object result;
            Message temp = pool.Create();
            Message msg = pool.Create(action, arg1);
            msg.Result = temp;
            lock (temp)
            {
                send(msg);
                Monitor.Wait(temp);
            }
            result = temp.Obj;
            pool.Recycle(temp);
            return result;
        }

        public object Invoke(Func<Message, object> action, int arg1, int arg2)
        {
            object result;
            Message temp = pool.Create();
            Message msg = pool.Create(action, arg1, arg2);
            msg.Result = temp;
            lock (temp)
            {
                send(msg);
                Monitor.Wait(temp);
            }
            result = temp.Obj;
            pool.Recycle(temp);
            return result;
        }

        public object Invoke(Func<Message, object> action, int arg1, int arg2, object obj)
        {
            object result;
            Message temp = pool.Create();
            Message msg = pool.Create(action, arg1, arg2, obj);
            msg.Result = temp;
            lock (temp)
            {
                send(msg);
                Monitor.Wait(temp);
            }
            result = temp.Obj;
            pool.Recycle(temp);
            return result;
        }

        public object Invoke(Func<Message, object> action, object obj)
        {
            object result;
            Message temp = pool.Create();
            Message msg = pool.Create(action, obj);
            msg.Result = temp;
            lock (temp)
            {
                send(msg);
                Monitor.Wait(temp);
            }
            result = temp.Obj;
            pool.Recycle(temp);
            return result;
        }

        #endregion Message invoking

        #region Message removing

        /// <summary>
        /// Recycles a removed message; an Invoke caller waiting for it gets a null result.
        /// </summary>
        private void recycleRemoved(Message msg)
        {
            Message msg_result = msg.Result;
            if (msg_result != null)
            {
                // Removal runs with the handler's lock held. The waiter's temp is locked only to
                // pulse it, and its Obj stays null.
                lock (msg_result)
                {
                    Monitor.Pulse(msg_result);
                }
            }
            pool.Recycle(msg);
        }

        /// <summary>
        /// Unlinks and recycles every queued message with this What, from both lists, under the
        /// lock. Each list is handled in two steps. First, a run of matching messages at the head
        /// is dropped so the head pointer can be reset. Then the rest is walked with msg_prev one
        /// step behind, so matches can be unlinked. A message that ProcessMessages has already
        /// taken off a list is not found.
        /// </summary>
        public void Remove(int what)
        {
            lock (this)
            {
                Message msg, msg_prev = firstMessage;
                while (msg_prev != null && msg_prev.What == what)
                {
                    msg = msg_prev;
                    msg_prev = msg_prev.Next;
                    recycleRemoved(msg);
                }
                // Example: for a queue A(1), B(1), C(2) and what = 1, A and B are removed here and
                // C is left as both head and tail.
                firstMessage = msg_prev;
                if (msg_prev == null)
                {
                    lastMessage = null;
                }
                else
                {
                    // A single survivor is the tail. This also repairs lastMessage if the old tail
                    // was removed in the head run.
                    if (msg_prev.Next == null)
                    {
                        lastMessage = msg_prev;
                    }
                    else
                    {
                        while (msg_prev.Next != null)
                        {
                            if (msg_prev.Next.What == what)
                            {
                                msg = msg_prev.Next;
                                msg_prev.Next = msg_prev.Next.Next;
                                // Unlinking the last element moves the tail back to msg_prev.
                                // msg_prev is not advanced after an unlink, so consecutive matches
                                // are all caught.
                                if (msg_prev.Next == null) lastMessage = msg_prev;
                                recycleRemoved(msg);
                            }
                            else
                            {
                                msg_prev = msg_prev.Next;
                            }
                        }
                    }
                }

                msg_prev = firstTimeMessage;
                if (msg_prev != null)
                {
                    while (msg_prev != null && msg_prev.What == what)
                    {
                        msg = msg_prev;
                        msg_prev = msg_prev.Next;
                        recycleRemoved(msg);
                    }
                    // The subclass is told only when the head changed and the list is still
                    // non-empty. Removing later timed messages does not change the earliest due
                    // time.
                    if (msg_prev != firstTimeMessage)
                    {
                        firstTimeMessage = msg_prev;
                        if (msg_prev != null) changeWaitTime(msg_prev.ElapsedTime);
                    }
                    if (msg_prev != null)
                    {
                        while (msg_prev.Next != null)
                        {
                            if (msg_prev.Next.What == what)
                            {
                                msg = msg_prev.Next;
                                msg_prev.Next = msg_prev.Next.Next;
                                recycleRemoved(msg);
                            }
                            else
                            {
                                msg_prev = msg_prev.Next;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Predicate for Remove and IsWaiting. It is called with the handler's lock held, so it
        /// should not block on this handler or call Invoke on it.
        /// </summary>
        public delegate bool MessageComparator(Message msg);

        /// <summary>
        /// Same two-step removal over both lists as Remove(int what), with compare deciding each
        /// message.
        /// </summary>
        public void Remove(MessageComparator compare)
        {
            lock(this)
            {
                Message msg, msg_prev = firstMessage;
                while (msg_prev != null && compare(msg_prev))
                {
                    msg = msg_prev;
                    msg_prev = msg_prev.Next;
                    recycleRemoved(msg);
                }
                firstMessage = msg_prev;
                if (msg_prev == null)
                {
                    lastMessage = null;
                }
                else
                {
                    if (msg_prev.Next == null)
                    {
                        lastMessage = msg_prev;
                    }
                    else
                    {
                        while (msg_prev.Next != null)
                        {
                            if (compare(msg_prev.Next))
                            {
                                msg = msg_prev.Next;
                                msg_prev.Next = msg_prev.Next.Next;
                                if (msg_prev.Next == null) lastMessage = msg_prev;
                                recycleRemoved(msg);
                            }
                            else
                            {
                                msg_prev = msg_prev.Next;
                            }
                        }
                    }
                }

                msg_prev = firstTimeMessage;
                if (msg_prev != null)
                {
                    while (msg_prev != null && compare(msg_prev))
                    {
                        msg = msg_prev;
                        msg_prev = msg_prev.Next;
                        recycleRemoved(msg);
                    }
                    if (msg_prev != firstTimeMessage)
                    {
                        firstTimeMessage = msg_prev;
                        if (msg_prev != null) changeWaitTime(msg_prev.ElapsedTime);
                    }
                    if (msg_prev != null)
                    {
                        while (msg_prev.Next != null)
                        {
                            if (compare(msg_prev.Next))
                            {
                                msg = msg_prev.Next;
                                msg_prev.Next = msg_prev.Next.Next;
                                recycleRemoved(msg);
                            }
                            else
                            {
                                msg_prev = msg_prev.Next;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// == on object compares references, so a boxed int or an equal but separate string
        /// instance will not match.
        /// </summary>
        public void Remove(object obj) // uses the default equals operator
        {
            Remove(delegate (Message message)
            {
                return message.Obj == obj;
            });
        }

        #endregion Message removing

        #region Message querying

        /// <summary>
        /// True if a message with this What is still queued in either list. The lock is released on
        /// return, so the answer can already be out of date. A message that is running is no longer
        /// in a list and is not counted.
        /// </summary>
        public bool IsWaiting(int what)
        {
            lock (this)
            {
                Message message = firstMessage;
                while(message != null)
                {
                    if (message.What == what) return true;
                    message = message.Next;
                }
                message = firstTimeMessage;
                while (message != null)
                {
                    if (message.What == what) return true;
                    message = message.Next;
                }
            }
            return false;
        }

        public bool IsWaiting(MessageComparator compare)
        {
            lock (this)
            {
                Message message = firstMessage;
                while(message != null)
                {
                    if (compare(message)) return true;
                    message = message.Next;
                }
                message = firstTimeMessage;
                while (message != null)
                {
                    if (compare(message)) return true;
                    message = message.Next;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares Obj by reference, as Remove(object) does.
        /// </summary>
        public bool IsWaiting(object obj)
        {
            return IsWaiting ((Message message) => message.Obj == obj);
        }

        #endregion Message querying

        /// <summary>
        /// Milliseconds until the earliest timed message is due, for a subclass to wait on. With no
        /// timed messages it is Timeout.Infinite (-1). If the head is overdue or due within a
        /// millisecond it is 0, since the division truncates (9,999 ticks left gives 0). Otherwise
        /// it is the whole milliseconds left: 25,000,000 ticks gives 2500. A gap of Int32.MaxValue
        /// ms or more leaves Infinite.
        /// </summary>
        protected int NextTimeout
        {
            get
            {
                int result = Timeout.Infinite;
                lock (this)
                {
                    if (firstTimeMessage != null) // Wait until the next message time
                    {
                        long now = DateTime.Now.Ticks;
                        long ms = (firstTimeMessage.ElapsedTime - now) / MILLISECOND_TICKS;
                        if (ms < 1) result = 0; else if (ms < Int32.MaxValue) result = (int)ms;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Runs one message that has already been unlinked. The caller must hold the handler's
        /// lock. The lock is released while the action runs, so other threads can send, remove and
        /// query meanwhile, and the finally block re-enters it whether or not the action threw.
        /// RunAction takes precedence over MessageEvent, and with neither set the result is null.
        /// </summary>
        private void DoMessage(Message msg)
        {
            object result = null;
            // Rejects a message that this handler did not queue. The mark is cleared before the
            // lock is released.
            if (msg.PendingHandler != this) throw MessageNotPendingException();
            msg.PendingHandler = null;
            Monitor.Exit(this);
            try
            {
                try
                {
                    if (msg.RunAction != null)
                        result = msg.RunAction(msg);
                    else
                    {
                        if (MessageEvent != null) result = MessageEvent(msg);
                    }
                }
                catch (ThreadAbortException e)
                {
                    // Thread aborts and HandlerException propagate instead of reaching
                    // ExceptionEvent.
                    throw e;    
                }
                catch (HandlerException e)
                {
                    throw e;
                }
                catch (Exception e)
                {
                    // When ExceptionEvent handles the exception, the result stays null, and that
                    // null is what an Invoke caller receives. Without a handler the exception
                    // leaves DoMessage and ends the ProcessMessages pass.
                    if (ExceptionEvent != null)
                    {
                        ExceptionEvent(e, msg);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            finally
            {
                // Runs on every exit from the try, so an Invoke caller is woken even when the
                // action threw. The handler's lock is not held here, so the handler lock and the
                // result monitor are never held together on this path.
                Message msg_result = msg.Result;
                if(msg_result != null)
                {
                    lock (msg_result)
                    {
                        msg_result.Obj = result;
                        Monitor.Pulse(msg_result);
                    }
                }
                // After recycling, msg must not be used, because its fields are cleared and its
                // Next links into the pool's free list.
                pool.Recycle(msg);
                // Re-enters the lock so the caller's list walk and its final Monitor.Exit stay
                // balanced.
                Monitor.Enter(this);
            }
        }
        
        /// <summary>
        /// Drains the queues once. Timed messages already due when the pass starts run first, in
        /// time order. Then immediate messages run until the FIFO is empty, including any sent
        /// during this pass. Each message is unlinked before DoMessage releases the lock, so Remove
        /// and IsWaiting never see a running message. An exception from a message stops the pass,
        /// and the remaining messages stay queued.
        /// </summary>
        protected void ProcessMessages()
        {
            Monitor.Enter(this);
            try
            {
                bool changed = false;
                if (firstTimeMessage != null) // Do messages outside the lock (time-containing)
                {
                    // now is read once, so a timed message that becomes due during the pass waits
                    // for the next pass.
                    long now = DateTime.Now.Ticks;
                    while (firstTimeMessage != null && firstTimeMessage.ElapsedTime <= now)
                    {
                        Message msg = firstTimeMessage;
                        firstTimeMessage = msg.Next;
                        DoMessage(msg);
                        changed = true;
                    }
                    // Reports the new earliest due time, or 0 when the timed list is now empty.
                    if (changed) changeWaitTime(firstTimeMessage != null ? firstTimeMessage.ElapsedTime : 0);
                }
                while (firstMessage != null) // Do messages outside the lock (time-free)
                {
                    Message msg = firstMessage;
                    firstMessage = msg.Next;
                    // Taking the tail clears lastMessage, so the next send starts a new list.
                    if (msg.Next == null) lastMessage = null;
                    DoMessage(msg);
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
    }
}
