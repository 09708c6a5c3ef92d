/*
 * Imitates a device on a loopback TCP port for the protocol tests. The constructor starts
 * listening and starts a background thread that accepts one client. That thread collects each
 * request by reading until the socket stays quiet, counts it, and writes back whatever the answer
 * delegate returns. Tests use Port or the ready provider string, may push bytes nobody asked for
 * with Send, and read Requests to count exchanges.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// A device answering on 127.0.0.1: each request (the bytes that arrive until the line is
    /// quiet for a moment) goes to Answer, and what it returns, if anything, is sent back.
    /// </summary>
    class Responder : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<byte[], byte[]> answer;
        private NetworkStream stream;
        /// <summary>
        /// The reader thread increments this with Interlocked, and tests read it after their
        /// exchanges.
        /// </summary>
        public int Requests;

        public Responder(Func<byte[], byte[]> answer)
        {
            this.answer = answer;
            listener.Start();
            new Thread(Run) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public string Config { get { return "provider=TCP_CLIENT;host=127.0.0.1;port=" + Port; } }

        /// <summary>Sends bytes the device was not asked for.</summary>
        public void Send(byte[] data)
        {
            while (stream == null) Thread.Sleep(10);
            // Run sets stream once it has accepted the client; the loop above waits for that.
            stream.Write(data, 0, data.Length);
        }

        private void Run()
        {
            // Any failure, including the client closing or Dispose stopping the listener, ends the
            // thread without a report.
            try
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    stream = client.GetStream();
                    byte[] buffer = new byte[4096];
                    while (true)
                    {
                        var request = new MemoryStream();
                        int n = stream.Read(buffer, 0, buffer.Length);
                        if (n <= 0) return;
                        request.Write(buffer, 0, n);
                        // Waiting before checking Available lets a request that arrives in pieces
                        // be collected as one.
                        Thread.Sleep(30);
                        while (client.Available > 0)
                        {
                            n = stream.Read(buffer, 0, buffer.Length);
                            request.Write(buffer, 0, n);
                            Thread.Sleep(10);
                        }
                        Interlocked.Increment(ref Requests);
                        byte[] reply = answer(request.ToArray());
                        if (reply != null) stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
