/*
 * Defines the purge modes and the communication provider contract: a connectable endpoint
 * configured from ConfigParams, with timeouts, a ready count, byte receive and transmit, purging
 * and optional asynchronous receive.
 */
using System;
using AppLib.Lib.Comm;

namespace UtilsLib
{
    public enum PurgMode
    {
        /// <summary>
        /// Each member is a distinct bit, so modes can be combined.
        /// </summary>
        Transmit        = 0x01,
        Receive         = 0x02,
        BeforeTransmit  = 0x04,
        AfterTransmit   = 0x08,
        BeforeReceive   = 0x10,
        AfterReceive    = 0x20,
        /// <summary>Only the bytes that Communication holds back from a read (ReceiveByte).</summary>
        ReceiveBuffer   = 0x40
    }

	public interface ICommProvider : IConnectable
	{
		CommTimeout Timeouts { get; set; }
		ICommProvider Interface { get; } 
		bool SetParameters(UtilsLib.StringUtils.ConfigParams cfg_par);
		int Ready { get; } 
		byte[] Receive(double timeout);
		void Transmit(byte[] buffer, int size, double timeout);
		void Purge(PurgMode mode);
		/// <summary>
		/// AsyncReceiveSupport reports the capability, AsyncReceive is the settable switch, and
		/// SetAsyncReceiveHandler supplies the callback together with a state object.
		/// </summary>
		bool AsyncReceiveSupport { get; }
		bool AsyncReceive { get; set; }
		void SetAsyncReceiveHandler(ICommProvider_Delegates.AsyncReceiveDelegate handler, Object state);
		String[] LogNames { get; }
    }
}
