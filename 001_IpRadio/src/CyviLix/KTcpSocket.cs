using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace CyviLix
{
    /// <summary>
    /// TCP client that keeps reconnecting to DestIp:DestPort from a background task and raises
    /// OnReceive with each block read.
    /// </summary>
    public class KTcpSocket
    {
        // The maximum size of the data buffer to use with the asynchronous socket methods
        int recvBuffSize = 16 * 1024;
        private IPEndPoint destEndPoint;
        private IPEndPoint srcEndPoint;
        private EndPoint tcpEndPoint;

        /// <summary>
        /// Raised on the socket callback thread; each array holds only the bytes read.
        /// </summary>
        public event EventHandler<byte[]> OnReceive;

        // ManualResetEvent instances signal completion.
        private static ManualResetEvent connectDone =
            new ManualResetEvent(false);

        private static ManualResetEvent sendDone =
            new ManualResetEvent(false);

        private static ManualResetEvent receiveDone =
            new ManualResetEvent(false);


        private Socket? tcpClientSocket;       // TCP connection socket

        // Receive buffer for messages from the client
        private byte[] recvBuffer;
        // Cancellation token is required to force close the connect task
        CancellationTokenSource? ConnectTaskToken = null;

        // macOS TCP option numbers (TCP_KEEPALIVE shares its value with SocketOptionName.DontRoute)
        private const SocketOptionName TcpKeepInterval = (SocketOptionName)0x101;
        private const SocketOptionName TcpKeepCount = (SocketOptionName)0x102;


        // https://stackoverflow.com/questions/19055985/how-do-i-use-setsockopt-in-c-sharp
        [DllImport("c", EntryPoint = "setsockopt")]
        static extern int setsockopt(IntPtr s, SocketOptionLevel level, SocketOptionName optname, ref int optval, int optlen = 4);

        public bool Open(IPAddress SrcIp, int srcPort, IPAddress DestIp, int DestPort)
        {
            bool Result = false;

            try
            {
                srcEndPoint = new IPEndPoint(SrcIp, srcPort);
                destEndPoint = new IPEndPoint(DestIp, DestPort);

                // Create a receive buffer
                recvBuffer = new byte[recvBuffSize];

                // Passed by ref to BeginReceiveFrom. The socket is never bound to srcEndPoint.
                tcpEndPoint = (EndPoint)srcEndPoint;


                // Create a background task that keeps our
                // TCP stream alive by periodically attempting
                // connects, as our stream doesn't have a lot
                // of activity and sometimes the connection gets dropped.
                ConnectTaskToken = new CancellationTokenSource();
                CancellationToken token = ConnectTaskToken.Token;
                // Open returns true once the task is started; ConnectTask makes the connection
                // later.
                Task.Run(() =>
                {
                    ConnectTask(token);
                }, token);

                Result = true;
            }
            catch(Exception ex)
            {
                DBG.MSG("KTcpSocket.Open - Exception, {0}\n", ex.Message);
            }

            return Result;
        }

        private void ConnectTask(CancellationToken token)
        {
            // connectDone is static, so every KTcpSocket shares this one connected flag.
            WaitHandle[] waitHandle = { connectDone };

            while (!token.IsCancellationRequested)
            {
                // A zero timeout only polls. WaitAny returns 0 when connectDone is set and
                // WaitTimeout otherwise, so this block runs only while not connected.
                if(WaitHandle.WaitAny(waitHandle, 0) != 0)
                {
                    // Close active connection
                    if(tcpClientSocket != null)
                    {
                        // The old socket is closed only here, after a drop has cleared
                        // connectDone.
                        tcpClientSocket.Close();
                    }

                    // Create a new socket
                    tcpClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    // Enable keep alive for the socket
                    SetKeepAlive(this.tcpClientSocket, true, 30);

                    // Attempt a connect
                    tcpClientSocket.BeginConnect(destEndPoint, new AsyncCallback(ConnectCallback), this);

                    DBG.MSG("KTcpSocket.ConnectTask - retry\n");
                }

                // The check runs every 10 s, so a lost connection is retried within about 10 s.
                // Cancellation is only seen after the sleep, so the task can outlive Close by up
                // to 10 s.
                Thread.Sleep(10000);
            }
        }
        private void onConnect()
        {
            // Start reading the IP stream
            try
            {
                // The first read uses BeginReceiveFrom; onReceive continues with BeginReceive.
                tcpClientSocket.BeginReceiveFrom(recvBuffer, 0, recvBuffSize, SocketFlags.None, ref tcpEndPoint, new AsyncCallback(onReceive), tcpClientSocket);
                // Set only after the read is posted. If posting throws, the flag stays clear and
                // ConnectTask reconnects.
                connectDone.Set();                
            }
            catch (Exception         ex)
            {
                DBG.MSG("KTcpSocket.onConnect - Exception, {0}\n", ex.Message);
            }
        }
        /// <summary>
        /// The state is the KTcpSocket itself, so the callback can reach its socket and onConnect.
        /// A refused or timed-out connect leaves connectDone clear, and ConnectTask retries on its
        /// next pass.
        /// </summary>
        private static void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                KTcpSocket tcpSocket = (KTcpSocket)ar.AsyncState;

                // Complete the connection.
                tcpSocket.tcpClientSocket.EndConnect(ar);

                DBG.MSG("Socket connected to {0}\n", tcpSocket.tcpClientSocket.RemoteEndPoint.ToString());

                tcpSocket.onConnect();
            }
            catch(Exception ex)
            {
                DBG.MSG("KTcpSocket.ConnectCallback - Exception, {0}\n", ex.Message);
            }
        }
        /// <summary>
        /// Stops the reconnect task before closing the socket. Always returns true.
        /// </summary>
        public bool Close()
        {
            bool Result = true;

            if(ConnectTaskToken != null)
            {
                ConnectTaskToken.Cancel();
                ConnectTaskToken.Dispose();
                ConnectTaskToken = null;
            }

            if(tcpClientSocket != null)
            {
                tcpClientSocket.Close();
                tcpClientSocket = null;
            }

            // Cleared so that a later Open starts as not connected.
            connectDone.Reset();
            sendDone.Reset();
            receiveDone.Reset();


            return Result;
        }

        /// <summary>
        /// tcpClientSocket is null before the first connect and after Close. The exception is then
        /// caught and only logged.
        /// </summary>
        public int Send(byte[] bytes, int len)
        {
            int Result = 0;

            try
            {
                // Begin sending the data to the remote device.
                tcpClientSocket.BeginSend(bytes, 0, bytes.Length, 0, new AsyncCallback(SendCallback), tcpClientSocket);
            }
            catch (Exception ex)
            {
                DBG.MSG("KTcpSocket.Send - Exception, {0}\n", ex.Message);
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
                DBG.MSG("Sent {0} bytes to server.\n", bytesSent);

                sendDone.Set();
            }
            catch(Exception ex)
            {
                DBG.MSG("KTcpSocket.SendCallback - Exception, {0}\n", ex.Message);
                // A failed send marks the link as down, and ConnectTask replaces the socket on its
                // next pass.
                connectDone.Reset();
            }
        }
        private void onReceive(IAsyncResult ar)
        {
            // Get the socket from the IAsyncResult object and read the data
            // block sent by the server.
            try
            {
                // Fetch the socket and data
                Socket? socket = (Socket?)ar.AsyncState;

                // Get the number bytes received
                int bytesRead = socket.EndReceive(ar);
                if(bytesRead > 0)
                {
                    // Copy the data
                    byte[] evData = new byte[bytesRead];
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
                    // Zero bytes means the server closed the connection. Clearing connectDone
                    // makes ConnectTask reconnect, and no further receive is posted.
                    KTcpSocket.connectDone.Reset();
                }
            }
            catch(Exception ex)
            {
                DBG.MSG("KTcpSocket.onReceive - Exception, {0}\n", ex.Message);
                // Any receive error is treated as a dropped connection.
                connectDone.Reset();
            }
        }


        // https://stackoverflow.com/questions/34103242/registering-for-keep-alive-callback-in-c-sharp-mono
        // settings keep alive for a Mono socket (.NET Core) crashes on MacOS - it does not support the SocketOptionName.NoDelay option
        // I believe this issue pertains specifically to .NET Core running on MacOS:
        // https://stackoverflow.com/questions/48394094/net-core-for-os-x-with-tcpclient-setsocketoption
        // https://stackoverflow.com/questions/48394094/net-core-for-os-x-with-tcpclient-setsocketoption/49269784#49269784
        public static void SetKeepAlive(Socket tcpSocket, bool enable = true, int interval = 30)
        {
            // enable only switches keep-alive on or off; the timing options below are set either
            // way.
            tcpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, enable);

            // Setting keep-alive interval
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Idle seconds before the first probe.
                int keepalive_time = interval; // Set idle interval (seconds)
                int result = setsockopt(tcpSocket.Handle, SocketOptionLevel.Tcp, SocketOptionName.DontRoute, ref keepalive_time);
                if (result != 0)
                {
                    DBG.MSG("Error: setsockopt(TCP_KEEPALIVE, {0}) = {1}\n", keepalive_time, result);
                }

                int keepalive_intvl = interval;
                result = setsockopt(tcpSocket.Handle, SocketOptionLevel.Tcp, TcpKeepInterval, ref keepalive_intvl);  // Overloads conflict with another (mono) - use a new value            
                if (result != 0)
                {
                    DBG.MSG("Error: setsockopt(TCP_KEEPINTVL, {0}) = {1}\n", keepalive_intvl, result);
                }
                
                // With interval 30, a silent peer is given up after about 30 + 4 × 30 = 150 s.
                int keepalive_probes = 4;
                result = setsockopt(tcpSocket.Handle, SocketOptionLevel.Tcp, TcpKeepCount, ref keepalive_probes);  // Overloads conflict with another (mono) - use a new value            
                if (result != 0)
                {
                    DBG.MSG("Error: setsockopt(TCP_KEEPCNT, {0}) = {1}\n", keepalive_probes, result);
                }
            }
            else
            {
                List<byte> keepAlive = new List<byte>();
                keepAlive.AddRange(BitConverter.GetBytes((enable ? 1 : 0)));
                keepAlive.AddRange(BitConverter.GetBytes((interval * 1000)));
                keepAlive.AddRange(BitConverter.GetBytes((1000)));

                // Both options take seconds. With interval 30, the first probe follows 30 s of
                // idle time and later probes come 1 s apart.
                tcpSocket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, interval);
                tcpSocket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 1);
            }
        }
    }
}
