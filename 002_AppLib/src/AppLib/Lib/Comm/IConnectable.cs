/*
 * Declares the connect, disconnect, close and connection-state operations for disposable
 * communication endpoints.
 */
using System;

namespace AppLib.Lib.Comm
{
	public interface IConnectable : IDisposable
	{
		bool Connect();
		bool IsConnected { get; }
		bool Disconnect();
		bool Close();
	}
}
