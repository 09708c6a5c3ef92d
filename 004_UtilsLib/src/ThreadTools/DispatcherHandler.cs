using System;
using System.Windows.Threading;

namespace UtilsLib.ThreadTools
{
    /// <summary>
    /// Handler whose messages, timed ones included, run on the thread of a Dispatcher, e.g. a
    /// window's, with the given priority. The timer of ThreadPoolHandler wakes it for timed
    /// messages.
    /// </summary>
    public class DispatcherHandler : ThreadPoolHandler
    {
        private readonly Dispatcher dispatcher;
        private readonly DispatcherPriority priority;

        public DispatcherHandler(Dispatcher dispatcher, DispatcherPriority priority)
        {
            this.dispatcher = dispatcher;
            this.priority = priority;
        }

        protected override void sendEvent()
        {
            dispatcher.BeginInvoke(priority, new Action(ProcessMessages));
        }

        /// <summary>
        /// The dispatcher's thread belongs to its owner and is not stopped: shutdown reports true
        /// once the messages sent before it have run.
        /// </summary>
        public override void BeginShutdown(Action<bool> shutdown_action, int timeout)
        {
            Send((Message msg) =>
            {
                shutdown_action(true);
                return null;
            });
        }
    }
}
