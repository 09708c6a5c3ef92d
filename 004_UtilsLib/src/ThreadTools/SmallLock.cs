/*
 * A spin lock over one int field, lockId, where 0 means free. Each attempt draws a token from an
 * incrementing counter with the sign bit set, so a token is never 0; the first caller gets 1 |
 * Int32.MinValue = -2147483647. The caller keeps the token in its own state variable, which must
 * be 0 on entry. Unlock succeeds only when passed the token that holds the lock.
 */
using System;
using System.Threading;

namespace UtilsLib.ThreadTools
{
    public class SmallLock
    {
        private int ownerId;
        private int lockId;

        private const int ID_MASK = Int32.MinValue;

        public SmallLock(bool locked = false)
        {
            ownerId = 0;
            lockId = 0;
        }

        private static ArgumentException StateException()
        {
            return new ArgumentException("The state must be 0");
        }

        /// <summary>
        /// state receives a token even when the lock is already taken, so the caller must reset it
        /// to 0 before trying again.
        /// </summary>
        public bool TryLock(ref int state)
        {
            if (state != 0) throw StateException();
            state = Interlocked.Increment(ref ownerId) | ID_MASK;
            return (Interlocked.CompareExchange(ref lockId, state, 0) == 0);
        }

        public void Lock(ref int state)
        {
            if (state != 0) throw StateException();
            state = Interlocked.Increment(ref ownerId) | ID_MASK;
            int spins = 0;
            while (Interlocked.CompareExchange(ref lockId, state, 0) != 0)
            {
                // Yields between attempts and sleeps 1 ms on every 20th failed one.
                if (++spins == 20)
                {
                    AbortableThread.Sleep(1);
                    spins = 0;
                }
                else
                {
                    Thread.Yield();
                }
            }
        }

        public bool Unlock(int state)
        {
            return Interlocked.CompareExchange(ref lockId, 0, state) == state;
        }
    }
}
