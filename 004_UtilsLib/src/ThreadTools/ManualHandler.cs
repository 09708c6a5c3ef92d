/*
 * A handler with no thread of its own. Sends only queue messages, and the owner either runs them
 * by calling DoMessages or takes them one at a time with GetMessage. Shutdown reports success at
 * once.
 */
using System;

namespace UtilsLib.ThreadTools
{
    public class ManualHandler : Handler
    {
        protected override void changeWaitTime(long elapse) { }
        protected override void sendEvent() { }
        public override void BeginShutdown(Action<bool> shutdown_action, int timeout)
        {
            shutdown_action(true);
        }

        public ManualHandler() { }

        public void DoMessages()
        {
            ProcessMessages();
        }

        /// <summary>
        /// Pops the head of the timed list, whether or not it is due, or the head of the FIFO. The
        /// message is not run, recycled or unmarked, so its PendingHandler stays set.
        /// </summary>
        public Message GetMessage(bool time_message = true)
        {
            Message msg = null;
            lock (this)
            {
                if (time_message)
                {
                    msg = firstTimeMessage;
                    if (msg != null)
                    {
                        firstTimeMessage = msg.Next;
                    }
                }
                else
                {
                    msg = firstMessage;
                    if (msg != null)
                    {
                        firstMessage = msg.Next;
                        if (msg.Next == null) lastMessage = null;
                    }
                }
            }
            return msg;
        }
    }
}
