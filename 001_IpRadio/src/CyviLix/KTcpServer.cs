using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security.Authentication;


namespace CyviLix
{
    /// <summary>
    /// Listens on srcPort, does a TLS handshake with each accepted client, keeps at most one
    /// connection, and raises OnReceive with every block read from it. When that client
    /// disconnects, the next accept is posted.
    /// </summary>
    public class KTcpServer
    {

        // Incoming data from the client.

        public class StateObject
        {
            // Client socket.
            public Socket workSocket = null;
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
        /// Raised on the socket callback thread. Each call gets its own array sized to the bytes
        /// read, so handlers may keep it.
        /// </summary>
        public event EventHandler<byte[]> OnReceive;

        // Signal to the main thread that the receive ended
        static ManualResetEvent receiveDone = new ManualResetEvent(false);

        private Socket? tcpServerSocket;       // Listener socket
        private Socket? tcpClientSocket;       // TCP connection socket

        // ManualResetEvent instances signal completion.
        private static ManualResetEvent connectDone = new ManualResetEvent(false);

        /// <summary>
        /// Static, so all KTcpServer instances share one certificate and each Open replaces it.
        /// </summary>
        static X509Certificate serverCertificate = null;

        // Certificate file of the server (with its private key), loaded by Open
        public string CertificateFile;

        // Receive buffer for messages from the client
        private byte[] recvBuffer;




        /// <summary>
        /// These Display methods only write handshake details to the console and change no state.
        /// </summary>
        static void DisplaySecurityLevel(SslStream stream)
        {
            Console.WriteLine("Cipher: {0} strength {1}", stream.CipherAlgorithm, stream.CipherStrength);
            Console.WriteLine("Hash: {0} strength {1}", stream.HashAlgorithm, stream.HashStrength);
            Console.WriteLine("Key exchange: {0} strength {1}", stream.KeyExchangeAlgorithm, stream.KeyExchangeStrength);
            Console.WriteLine("Protocol: {0}", stream.SslProtocol);
        }
        static void DisplaySecurityServices(SslStream stream)
        {
            Console.WriteLine("Is authenticated: {0} as server? {1}", stream.IsAuthenticated, stream.IsServer);
            Console.WriteLine("IsSigned: {0}", stream.IsSigned);
            Console.WriteLine("Is Encrypted: {0}", stream.IsEncrypted);
        }
        static void DisplayStreamProperties(SslStream stream)
        {
            Console.WriteLine("Can read: {0}, write {1}", stream.CanRead, stream.CanWrite);
            Console.WriteLine("Can timeout: {0}", stream.CanTimeout);
        }
        static void DisplayCertificateInformation(SslStream stream)
        {
            Console.WriteLine("Certificate revocation list checked: {0}", stream.CheckCertRevocationStatus);

            X509Certificate localCertificate = stream.LocalCertificate;
            if (stream.LocalCertificate != null)
            {
                Console.WriteLine("Local cert was issued to {0} and is valid from {1} until {2}.",
                    localCertificate.Subject,
                    localCertificate.GetEffectiveDateString(),
                    localCertificate.GetExpirationDateString());
            }
            else
            {
                Console.WriteLine("Local certificate is null.");
            }
            // Display the properties of the client's certificate.
            X509Certificate remoteCertificate = stream.RemoteCertificate;
            // The handshake does not require a client certificate, so this may be null.
            if (stream.RemoteCertificate != null)
            {
                Console.WriteLine("Remote cert was issued to {0} and is valid from {1} until {2}.",
                    remoteCertificate.Subject,
                    remoteCertificate.GetEffectiveDateString(),
                    remoteCertificate.GetExpirationDateString());
            }
            else
            {
                Console.WriteLine("Remote certificate is null.");
            }
        }

        /// <summary>
        /// Ends the process with exit code 1 and never returns.
        /// </summary>
        static void DisplayUsage()
        {
            Console.WriteLine("To start the server specify:");
            Console.WriteLine("serverSync certificateFile.cer");
            Environment.Exit(1);
        }

        public bool Open(IPAddress SrcIp, int srcPort, IPAddress DestIp, int DestPort)
        {
            bool Result = true;
            IPEndPoint localEndPoint = new IPEndPoint(SrcIp, srcPort);

            // Create a receive buffer
            recvBuffer = new byte[recvBuffSize];

            // The listener binds every local interface; only srcPort is taken from the arguments.
            TcpListener listener = new TcpListener(IPAddress.Any,  srcPort);

            try
            {
                // Loaded before Start, so a missing or unreadable file makes Open return false
                // without opening the port.
                serverCertificate = X509Certificate.CreateFromCertFile(CertificateFile);

                listener.Start();
                // The listener socket is kept so Close can close it and onReceive can post a new
                // accept on it.
                tcpServerSocket = listener.Server;
                DBG.MSG("Waiting for a connection...\n");
                // Open returns once the accept is posted; the connection arrives later in
                // AcceptCallback.
                tcpServerSocket.BeginAccept(new AsyncCallback(AcceptCallback), tcpServerSocket);
            }
            catch (Exception       ex)
            {
                DBG.MSG("KTcpServer.Open - Exception, {0}\n", ex.Message);
                Result = false;
            }

            return Result;
        }
        /// <summary>
        /// Closes the client before the listener. Closing the listener makes a pending EndAccept
        /// throw, which AcceptCallback logs before returning. Always returns true.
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
        /// <summary>
        /// Runs on a callback thread. The TLS handshake below is synchronous and blocks this thread
        /// until it finishes or fails.
        /// </summary>
        private void AcceptCallback(IAsyncResult ar)
        {
            // Get the socket that handles the client request.
            Socket listener = (Socket)ar.AsyncState;
            Socket handler;
            try
            {
                handler = listener.EndAccept(ar);
            }
            catch (Exception ex)
            {
                // The listener was closed
                DBG.MSG("KTcpServer.AcceptCallback - Exception, {0}\n", ex.Message);
                return;
            }

            // Get the TCP client of the accepted socket.
            TcpClient client = new TcpClient { Client = handler };

            // Create a SslStream object.
            SslStream sslStream = new SslStream(client.GetStream(), false);

            try
            {
                // Authenticate the server but don't require the client to authenticate.
                sslStream.AuthenticateAsServer(serverCertificate, clientCertificateRequired: false, SslProtocols.None, checkCertificateRevocation: true);

                // Display the security settings.
                DisplaySecurityLevel(sslStream);
                DisplaySecurityServices(sslStream);
                DisplayCertificateInformation(sslStream);
                DisplayStreamProperties(sslStream);

                // Set timeouts for the read and write to 5 seconds.
                sslStream.ReadTimeout = 5000;
                sslStream.WriteTimeout = 5000;
                Console.WriteLine("Waiting for client message...");

                // Encode a test message into a byte array.
                byte[] messsage = Encoding.UTF8.GetBytes("Hello from the server.<EOF>");

                // Send hello message to the client.
                Console.WriteLine("Sending hello message.");
                // Written once per connection, before the socket is stored. A failed write falls
                // into the general catch, which closes the client.
                sslStream.Write(messsage);
            }
            catch (AuthenticationException ex)
            {
                // Log any authentication errors.
                Console.WriteLine("Exception: {0}", ex.Message);
                if (ex.InnerException != null)
                {
                    // When present, the inner exception holds the lower-level cause.
                    Console.WriteLine("Inner exception: {0}", ex.InnerException.Message);
                }
                Console.WriteLine("Authentication failed - closing the connection.");

                // Close the SSL stream and the client.
                sslStream.Close();
                // The stream was made with leaveInnerStreamOpen false, so closing it also closes
                // the network stream underneath.
                client.Close();
                return;
            }
            catch (Exception ex)
            {
                // Any other failure also closes the connection; a connection that succeeds stays open.
                DBG.MSG("KTcpServer.AcceptCallback - Exception, {0}\n", ex.Message);
                sslStream.Close();
                client.Close();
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
        /// Before a client connects, or after it disconnects, tcpClientSocket is null. The
        /// resulting exception is caught and only logged. The send completes in SendCallback.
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
                DBG.MSG("KTcpServer.Send - Exception, {0}\n", ex.Message);
            }

            return Result;
        }
        /// <summary>
        /// A failed send is only logged here; the connection is left as it is.
        /// </summary>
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
                DBG.MSG("KTcpServer.Send - SendCallback, {0}\n", ex.Message);
            }
        }
        /// <summary>
        /// Only one receive is outstanding at a time, and every receive uses recvBuffer.
        /// </summary>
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

                // OnReceive runs before the next receive is posted, so a slow handler delays
                // further reads. Zero bytes means the client closed the connection.
                if (bytesRead > 0)
                {
                    // Copy the data
                    byte[] evData = new byte[bytesRead];
                    // The copy is needed because the next BeginReceive overwrites recvBuffer. For
                    // example, 300 bytes read gives a 300-byte array.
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
                    // Clearing connectDone marks that no client is connected.
                    KTcpServer.connectDone.Reset();

                    // Close the connection Socket
                    tcpClientSocket.Close();
                    // This must be null before the new accept, or AcceptCallback's check would not
                    // store the next client.
                    tcpClientSocket = null;

                    // Allow another client to connect
                    DBG.MSG("Waiting for a connection...\n");
                    tcpServerSocket.BeginAccept(new AsyncCallback(AcceptCallback), tcpServerSocket);
                }
            }
            catch (Exception ex)
            {
                // Also reached when Close disposes the socket during a pending receive; the
                // exception is only logged.
                DBG.MSG("KTcpServer.Send - onReceive, {0}\n", ex.Message);
            }
        }
    }
}
