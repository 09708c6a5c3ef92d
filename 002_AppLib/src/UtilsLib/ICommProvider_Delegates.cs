/*
 * Declares two nested delegate signatures: a byte buffer with count and state object, and an
 * ICommProvider callback returning bool.
 */
namespace UtilsLib
{
    public class ICommProvider_Delegates
    {
        public delegate void AsyncReceiveDelegate(byte[] buffer, int count, object state);

        public delegate bool ServerAcceptDelegate(ICommProvider comm_interface);
    }
}
