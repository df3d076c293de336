using System;
using System.Net.Sockets;
using System.Net;

namespace CyviLix
{
    public class KUdpSocket
    {

        // The maximum size of the data buffer to use with the asynchronous socket methods
        int recvBuffSize = 16 * 1024;

        private IPEndPoint destEndPoint;
        private IPEndPoint srcEndPoint;
        private EndPoint udpEndPoint;
        private Socket udpSocket;
        private byte[] recvBuffer;

        public event EventHandler<byte[]> OnReceive;

        /// <summary>
        /// Binds to SrcIp:srcPort, keeps DestIp:DestPort for Send and starts the receive loop. Any
        /// exception is logged and gives false.
        /// </summary>
        public bool Open(IPAddress SrcIp, int srcPort, IPAddress DestIp, int DestPort)
        {
            bool Result = false;

            try
            {
                srcEndPoint = new IPEndPoint(SrcIp, srcPort);
                destEndPoint = new IPEndPoint(DestIp, DestPort);

                // Create listener socket
                udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                // Create a receive buffer
                recvBuffer = new byte[recvBuffSize];

                // Passed by ref to every BeginReceiveFrom. onReceive reads the sender into its own
                // senderEP instead.
                udpEndPoint = (EndPoint)srcEndPoint;

                // Enable TTL for multicast addresses
                udpSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);

                // Bind to local port
                udpSocket.Bind(srcEndPoint);

                // Start receiving
                udpSocket.BeginReceiveFrom(recvBuffer, 0, recvBuffSize, 0, ref udpEndPoint, new AsyncCallback(onReceive), udpSocket);

                Result = true;
            }

            catch(Exception         ex)
            {
                DBG.MSG("UdpSocket.Open - Exception, {0}\n", ex.Message);
            }

            return Result;
        }

        public bool Close()
        {
            bool Result = true;

            if (udpSocket != null)
            {
                // A pending receive then completes with an exception that reaches the last catch
                // in onReceive, which posts no new receive.
                udpSocket.Close();
            }       

            return Result;
        }

        public int Send(byte[] bytes, int len)
        {
            int Result = 0;

            try
            {
                // Any exception, including a socket that was never opened, is logged and gives 0
                // bytes sent.
                Result = udpSocket.SendTo(bytes, len, 0, destEndPoint);
            }
            catch (Exception         ex)
            {
                DBG.MSG("UdpSocket.Send - Exception, {0}\n", ex.Message);
            }

            return Result;
        }

        private void onReceive(IAsyncResult ar)
        {
            // Need an endpoint for the ReceiveFrom (overlay different classes with same name)
            EndPoint senderEP = new IPEndPoint(System.Net.IPAddress.Any, 0);

            // Get the read socket and read buffer
            Socket? socket = (Socket?)ar.AsyncState;

            try
            {
                // Read the data
                int bytesRead = socket.EndReceiveFrom(ar, ref senderEP);

                // Copy the data
                byte[] evData = new byte[bytesRead];
                // The copy is required because the shared recvBuffer is refilled by the next
                // BeginReceiveFrom, started right after the event.
                Buffer.BlockCopy(recvBuffer, 0, evData, 0, bytesRead);

                // Throw an event with the new data
                OnReceive?.Invoke(this, evData);

                // Wait for more data
                socket.BeginReceiveFrom(recvBuffer, 0, recvBuffSize, 0, ref udpEndPoint, new AsyncCallback(onReceive), socket);

            }
            catch (SocketException ex) when (ex.SocketErrorCode != SocketError.OperationAborted)
            {
                // A transient error (e.g. a reset from an unreachable peer): keep receiving
                DBG.MSG("UdpSocket.onReceive - Exception, {0}\n", ex.Message);
                // Re-arm the receive so one error does not end the loop.
                socket.BeginReceiveFrom(recvBuffer, 0, recvBuffSize, 0, ref udpEndPoint, new AsyncCallback(onReceive), socket);
            }
            catch(Exception         ex)
            {
                // Any other exception, including OperationAborted after Close, ends the receive
                // loop.
                DBG.MSG("UdpSocket.onReceive - Exception, {0}\n", ex.Message);
            }
        }
    }
}
