using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Text;

namespace CyviLix
{
    /// <summary>
    /// Plain TCP server. It binds SrcIp:srcPort, keeps at most one client, and raises OnReceive
    /// with each block read from it.
    /// </summary>
    public class KTcpServerSocket
    {

        // State object for reading client data asynchronously
        public class StateObject
        {
            // Client socket.
            public Socket? workSocket = null;
            // Size of receive buffer.
            public const int BufferSize = 1024;
            // Receive buffer.
            public byte[] buffer = new byte[BufferSize];
            // Received data string.
            public StringBuilder sb = new StringBuilder();
        }

        // The maximum size of the data buffer to use with the asynchronous socket methods
        int recvBuffSize = 16 * 1024;

        /// <summary>
        /// Raised on the socket callback thread, with a fresh array per block.
        /// </summary>
        public event EventHandler<byte[]> OnReceive;

        // Signal to the main thread that the receive ended
        static ManualResetEvent receiveDone =
            new ManualResetEvent(false);

        private Socket? tcpServerSocket;       // Listener socket
        private Socket? tcpClientSocket;       // TCP connection socket

        // ManualResetEvent instances signal completion.
        private static ManualResetEvent connectDone =
            new ManualResetEvent(false);

        // Receive buffer for messages from the client
        private byte[] recvBuffer;



        public bool Open(IPAddress SrcIp, int srcPort, IPAddress DestIp, int DestPort)
        {
            bool Result = true;

            IPEndPoint localEndPoint = new IPEndPoint(SrcIp, srcPort);

            // Create a receive buffer
            recvBuffer = new byte[recvBuffSize];

            // Create a listener socket
            tcpServerSocket = new Socket(SrcIp.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                // Bind fails when the port is already in use, and Open then returns false.
                tcpServerSocket.Bind(localEndPoint);
                // Up to 100 pending connections can queue while one client is being served.
                tcpServerSocket.Listen(100);

                DBG.MSG("Waiting for a connection...\n");
                // One accept is pending at a time; onReceive posts the next one when the client
                // disconnects.
                tcpServerSocket.BeginAccept(new AsyncCallback(AcceptCallback), tcpServerSocket);
            }
            catch (Exception         ex)
            {
                DBG.MSG("KTcpServerSocket.Open - Exception, {0}\n", ex.Message);
                Result = false;
            }

            return Result;
        }
        /// <summary>
        /// Closing the listener makes a pending EndAccept throw, which AcceptCallback logs. Always
        /// returns true.
        /// </summary>
        public bool Close()
        {
            bool Result = true;

            // Close connection socket
            if(tcpClientSocket != null)
            {
                tcpClientSocket.Close();
                tcpClientSocket = null;
            }

            // Close listener
            if(tcpServerSocket != null)
            {
                tcpServerSocket.Close();
            }

            return Result;
        }
        private void AcceptCallback(IAsyncResult ar)
        {
            // Get the socket that handles the client request.
            Socket? listener = (Socket?)ar.AsyncState;
            Socket? handler;
            try
            {
                handler = listener.EndAccept(ar);
            }
            catch (Exception ex)
            {
                // The listener was closed
                DBG.MSG("KTcpServerSocket.AcceptCallback - Exception, {0}\n", ex.Message);
                return;
            }

            // Only keep the new connection if none is active.
            if (tcpClientSocket == null)
            {
                // Save the connection socket
                tcpClientSocket = handler;

                // Enable keep alive for the socket
                KTcpSocket.SetKeepAlive(this.tcpClientSocket, true, 30);

                // Start receiving
                tcpClientSocket.BeginReceive(recvBuffer, 0, recvBuffSize, 0, new AsyncCallback(onReceive), tcpClientSocket);

                // Signal that a connection event has completed
                connectDone.Set();
            }
        }

        /// <summary>
        /// While no client is connected, tcpClientSocket is null. The exception is caught and only
        /// logged.
        /// </summary>
        public int Send(byte[] bytes, int len)
        {
            int Result = 0;

            try
            {
                // Begin sending the data to the remote device.
                tcpClientSocket.BeginSend(bytes, 0, bytes.Length, 0, new AsyncCallback(SendCallback), tcpClientSocket);
            }
            catch (Exception         ex)
            {
                DBG.MSG("KTcpServerSocket.Send - Exception, {0}\n", ex.Message);
            }

            return Result;
        }
        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket client = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.
                int bytesSent = client.EndSend(ar);
                DBG.MSG("Sent {0} bytes to client.\n", bytesSent);
            }
            catch (Exception         ex)
            {
                DBG.MSG("KTcpServerSocket.Send - SendCallback, {0}\n", ex.Message);
            }
        }
        private void onReceive(IAsyncResult ar)
        {
            DBG.MSG("onReceive \n");

            // Get the socket from the IAsyncResult object and read the data
            // block sent by the client.
            try
            {
                // Fetch the socket and data
                Socket? socket = (Socket?) ar.AsyncState;

                // Get the number bytes received (0 when the client closed or reset the connection)
                int bytesRead = socket.EndReceive(ar, out SocketError error);
                DBG.MSG("onReceive - {0} {1}\n", bytesRead, error);

                if (bytesRead > 0)
                {
                    // Copy the data
                    byte[] evData = new byte[bytesRead];
                    // The next receive reuses recvBuffer, so the data is copied out first.
                    Buffer.BlockCopy(recvBuffer, 0, evData, 0, bytesRead);

                    // Throw an event with the new data
                    OnReceive?.Invoke(this, evData);

                    // Wait for more data
                    socket.BeginReceive(recvBuffer, 0, recvBuffSize, 0, new AsyncCallback(onReceive), socket);
                }
                else
                {
                    // Signal END OF RECEIVE
                    receiveDone.Set();
                    KTcpServerSocket.connectDone.Reset();

                    // Close the connection Socket
                    tcpClientSocket.Close();
                    // Cleared before the new accept so AcceptCallback stores the next client.
                    tcpClientSocket = null;

                    // Allow another client to connect
                    DBG.MSG("Waiting for a connection...\n");
                    // Re-arms the listener so another client can connect.
                    tcpServerSocket.BeginAccept(new AsyncCallback(AcceptCallback), tcpServerSocket);
                }
            }
            catch (Exception ex)
            {
                DBG.MSG("KTcpServerSocket.Send - onReceive, {0}\n", ex.Message);
            }
        }
    }
}
