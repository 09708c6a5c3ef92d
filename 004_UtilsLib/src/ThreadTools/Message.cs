/*
 * A mutable message record and the pool that reuses it. Create takes an instance from a singly
 * linked free list, or allocates one, and fills the given fields; Recycle clears a message and
 * pushes it back. Only a WeakReference to the free list's head holds the list, so the garbage
 * collector may drop the pooled messages, and Create then allocates again. The same Next field
 * links a message into a handler's queue or into the free list.
 */
using System;

namespace UtilsLib.ThreadTools
{
    public sealed class Message
    {
        /// <summary>
        /// What identifies the message kind for MessageEvent, Remove(int) and IsWaiting(int). Arg1,
        /// Arg2 and Obj are payload, and Obj is what Remove(object) matches by reference.
        /// </summary>
        public int What = 0;
        public int Arg1 = 0;
        public int Arg2 = 0;
        public object Obj = null;
        /// <summary>
        /// When set, it runs instead of the handler's MessageEvent, and its return value is the
        /// Invoke result.
        /// </summary>
        public Func<Message, object> RunAction = null;
        /// <summary>
        /// Due time in absolute DateTime ticks, set by sendAtTime. Clear leaves it as is, and it
        /// only matters while the message is in a timed list.
        /// </summary>
        public long ElapsedTime = 0;
        /// <summary>
        /// The handler whose list holds the message. It is non-null while the message is queued,
        /// which makes a second send throw.
        /// </summary>
        public Handler PendingHandler = null;
        public Message Next = null;
        /// <summary>
        /// For an Invoke, the caller's result message. Its monitor is pulsed when this message runs
        /// or is removed, and its Obj receives the return value.
        /// </summary>
        public Message Result = null;

        /// <summary>
        /// Resets every field except ElapsedTime; Recycle then overwrites Next.
        /// </summary>
        public void Clear()
        {
            What = 0;
            Arg1 = 0;
            Arg2 = 0;
            Obj = null;
            RunAction = null;
            Next = null;
            PendingHandler = null;
            Result = null;
        }

        public static MessagePool CreatePool()
        {
            return new MessagePool();
        }
        
        public sealed class MessagePool
        {
            /// <summary>
            /// Weak reference to the free list's head; the rest of the list hangs off the head's
            /// Next links.
            /// </summary>
            private WeakReference messages;

            public MessagePool() { messages = new WeakReference(null); }

            /// <summary>
            /// Pops the free list's head under the pool lock, or allocates a new message when the
            /// list is empty or has been collected. Apart from Next and ElapsedTime, which send and
            /// sendAtTime set themselves, the returned message has default field values.
            /// </summary>
            public Message Create()
            {
                Message msg;
                lock (this)
                {
                    msg = messages.Target as Message;
                    if (msg == null)
                    {
                        msg = new Message();
                    }
                    else
                    {
                        messages.Target = msg.Next;
                    }
                }
                return msg;
            }
            
            /// <summary>
            /// Each overload starts from Create() and sets only the fields it is given.
            /// </summary>
            public Message Create(int what)
            {
                Message msg = Create();
                msg.What = what;
                return msg;
            }

            public Message Create(int what, int arg1)
            {
                Message msg = Create();
                msg.What = what;
                msg.Arg1 = arg1;
                return msg;
            }

            public Message Create(int what, int arg1, int arg2)
            {
                Message msg = Create();
                msg.What = what;
                msg.Arg1 = arg1;
                msg.Arg2 = arg2;
                return msg;
            }

            public Message Create(int what, int arg1, int arg2, object obj)
            {
                Message msg = Create();
                msg.What = what;
                msg.Arg1 = arg1;
                msg.Arg2 = arg2;
                msg.Obj = obj;
                return msg;
            }

            public Message Create(int what, object obj)
            {
                Message msg = Create();
                msg.What = what;
                msg.Obj = obj;
                return msg;
            }

            public Message Create(Func<Message, object> run_action)
            {
                Message msg = Create();
                msg.RunAction = run_action;
                return msg;
            }

            public Message Create(Func<Message, object> run_action, int arg1)
            {
                Message msg = Create();
                msg.RunAction = run_action;
                msg.Arg1 = arg1;
                return msg;
            }

            public Message Create(Func<Message, object> run_action, int arg1, int arg2)
            {
                Message msg = Create();
                msg.RunAction = run_action;
                msg.Arg1 = arg1;
                msg.Arg2 = arg2;
                return msg;
            }

            public Message Create(Func<Message, object> run_action, int arg1, int arg2, object obj)
            {
                Message msg = Create();
                msg.RunAction = run_action;
                msg.Arg1 = arg1;
                msg.Arg2 = arg2;
                msg.Obj = obj;
                return msg;
            }

            public Message Create(Func<Message, object> run_action, object obj)
            {
                Message msg = Create();
                msg.RunAction = run_action;
                msg.Obj = obj;
                return msg;
            }

            public Message Create(int what, Func<Message, object> run_action)
            {
                Message msg = Create();
                msg.What = what;
                msg.RunAction = run_action;
                return msg;
            }

            public Message Create(int what, Func<Message, object> run_action, int arg1)
            {
                Message msg = Create();
                msg.What = what;
                msg.RunAction = run_action;
                msg.Arg1 = arg1;
                return msg;
            }

            public Message Create(int what, Func<Message, object> run_action, int arg1, int arg2)
            {
                Message msg = Create();
                msg.What = what;
                msg.RunAction = run_action;
                msg.Arg1 = arg1;
                msg.Arg2 = arg2;
                return msg;
            }

            public Message Create(int what, Func<Message, object> run_action, int arg1, int arg2, object obj)
            {
                Message msg = Create();
                msg.What = what;
                msg.RunAction = run_action;
                msg.Arg1 = arg1;
                msg.Arg2 = arg2;
                msg.Obj = obj;
                return msg;
            }

            public Message Create(int what, Func<Message, object> run_action, object obj)
            {
                Message msg = Create();
                msg.What = what;
                msg.RunAction = run_action;
                msg.Obj = obj;
                return msg;
            }

            /// <summary>
            /// Clears msg and pushes it as the new head. msg must no longer be in any handler list
            /// or be used by the caller, because its Next is overwritten.
            /// </summary>
            public void Recycle(Message msg)
            {
                lock (this)
                {
                    msg.Clear();
                    Message message = messages.Target as Message;
                    msg.Next = message;
                    messages.Target = msg;
                }
            }
        }
    }
}
