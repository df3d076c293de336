/*
 * Keeps one TCP connection to a destination alive. Open starts ConnectTask on the thread pool;
 * each attempt resolves addresses, starts an asynchronous connect and then blocks until the
 * connection ends or a stop is requested, pausing 10 seconds between attempts. The connect
 * callback stores the client, starts a chain of asynchronous reads and raises connectHandler. Each
 * read raises OnReceive with a copy of the bytes and queues the next read. Read, connect and
 * callback failures call onDisconnect, which only sets disconnectEvent to wake ConnectTask. Close
 * clears connectLoop, sets stopEvent and waits for the task to end.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CyviLix
{
    public class KTcpClient : IDisposable
    {
        /// <summary>
        /// Raised on the read callback thread with a new array for each read, so handlers may keep
        /// it; the next read starts only after every handler returns.
        /// </summary>
        public event EventHandler<byte[]> OnReceive;
        public event EventHandler connectHandler;
        /// <summary>
        /// Raised by ConnectTask after each attempt ends and once more when a stop ends the loop.
        /// </summary>
        public event EventHandler disconnectHandler;

        /// <summary>
        /// Size of recvBuffer: one read delivers at most 16384 bytes, so a larger message arrives
        /// split over several OnReceive calls.
        /// </summary>
        protected int recvBuffSize = 16384;
        protected ManualResetEvent connectEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set by onDisconnect from any thread. Because a ManualResetEvent stays set until
        /// ConnectTask resets it for the next attempt, a disconnect signalled before ConnectTask
        /// starts waiting is not lost.
        /// </summary>
        protected ManualResetEvent disconnectEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set only by Close and reset by Open, so calling Open after Close can start a new task.
        /// </summary>
        protected System.Threading.ManualResetEvent stopEvent = new System.Threading.ManualResetEvent(false);
        protected IPEndPoint destEndPoint;
        protected IPEndPoint srcEndPoint;
        /// <summary>
        /// Assigned in ConnectCallback once the socket is connected; cleared when an attempt ends,
        /// on Reset and on Close. GetStream and Send read it.
        /// </summary>
        protected TcpClient tcpClient;
        /// <summary>
        /// Shared by the whole read chain; only one read is outstanding at a time, and each
        /// callback copies its bytes out before queueing the next read.
        /// </summary>
        protected byte[] recvBuffer;
        private string srcIp = string.Empty;
        private string destIp = string.Empty;

        /// <summary>
        /// Its token only governs whether Task.Run starts ConnectTask; a running loop is stopped
        /// through connectLoop and stopEvent.
        /// </summary>
        protected CancellationTokenSource ConnectTaskToken;
        private Task task;

        /// <summary>
        /// Returns true as soon as the task is started, without waiting for a connection;
        /// connectHandler or IsConnected tells when the link is up. Host names are stored and
        /// resolved again on each attempt.
        /// </summary>
        public virtual bool Open(string SrcIp, int SrcPort, string DestIp, int DestPort)
        {
            bool ret = false;

            DBG.INFO($"KTcpClient.Open - START(src={SrcIp},{SrcPort}, dst={DestIp},{DestPort})");

            try
            {
                stopEvent.Reset();

                srcIp = SrcIp;
                this.srcPort = SrcPort;
                destIp = DestIp;
                this.destPort = DestPort;
                recvBuffer = new byte[recvBuffSize];

                connectLoop = true;

                ConnectTaskToken = new CancellationTokenSource();
                task = Task.Run(() => { ConnectTask(); }, ConnectTaskToken.Token);

                ret = true;
            }
            catch (Exception e)
            {
                DBG.INFO("KTcpClient.Open - Exception: " + e.Message);
            }

            DBG.INFO("KTcpClient.Open - END");
            return ret;
        }

        protected void InvokeConnectHandler()
        {
            connectHandler?.Invoke(this, null);
        }

        protected void InvokeDisconnectHandler()
        {
            disconnectHandler?.Invoke(this, null);
        }

        /// <summary>
        /// Goes through the virtual GetStream, so a subclass decides what counts as connected.
        /// </summary>
        public virtual bool IsConnected()
        {
            if (GetStream() == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 주소를 IPv4 IPAddress로 변경한다
        /// </summary>
        /// <param name="addr"></param>
        /// <returns></returns>
        private IPAddress GetIpV4Address(string addr)
        {
            // Null or empty input yields IPAddress.Any.
            IPAddress ip = IPAddress.Any;

            if (!string.IsNullOrEmpty(addr))
            {
                IPAddress[] address = Dns.GetHostAddresses(addr);

                if (address != null)
                {
                    foreach (IPAddress tmp in address)
                    {
                        if (tmp.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ip = tmp;
                            break;
                        }
                    }
                }
            }
            return ip;
        }

        /// <summary>
        /// Returns false if either lookup throws; ConnectTask then treats the attempt as failed and
        /// retries after the pause.
        /// </summary>
        private bool GetIpAddress(out IPAddress src, out IPAddress dst)
        {
            bool ret = false;
            src = IPAddress.Any;
            dst = IPAddress.Any;

            try
            {
                src = GetIpV4Address(srcIp);
                dst = GetIpV4Address(destIp);
                ret = true;
            }
            catch (Exception e)
            {
                DBG.INFO("KTcpClient.GetIpAddress - Exception: " + e.Message);
            }

            return ret;
        }

        private void ConnectTask()
        {
            // Index order matters: when several events are set, WaitAny reports the lowest index,
            // so stopEvent at index 0 wins.
            ManualResetEvent[] stopWaitEvent = new ManualResetEvent[2];
            ManualResetEvent[] connectWaitEvent = new ManualResetEvent[3];
            IPAddress srcIpAddress = IPAddress.Any;
            IPAddress destIpAddress = IPAddress.Any;

            DBG.INFO("KTcpClient.ConnectTask - START");

            stopWaitEvent[0] = stopEvent;
            stopWaitEvent[1] = disconnectEvent;
            connectWaitEvent[0] = stopEvent;
            connectWaitEvent[1] = connectEvent;
            connectWaitEvent[2] = disconnectEvent;

            try
            {
                while (connectLoop)
                {
                    // A new TcpClient for each attempt; the using block disposes it on every exit
                    // from the attempt.
                    using (TcpClient client = new TcpClient())
                    {
                        // Cleared before connecting so that signals left from the previous
                        // connection do not end this attempt at once.
                        disconnectEvent.Reset();
                        connectEvent.Reset();

                        try
                        {
                            if (!GetIpAddress(out srcIpAddress, out destIpAddress))
                            {
                                throw new Exception("GetIpAddress failed");
                            }
                            
                            srcEndPoint = new IPEndPoint(srcIpAddress, this.srcPort);
                            destEndPoint = new IPEndPoint(destIpAddress, this.destPort);

                            client.NoDelay = true;
                            ServicePointManager.SetTcpKeepAlive(true, 1000, 1000);

                            DBG.INFO($"KTcpClient.ConnectTask - BeginConnect: {destEndPoint}");
                            client.BeginConnect(destEndPoint.Address, destEndPoint.Port, new AsyncCallback(ConnectCallback), client);
                            DBG.INFO("KTcpClient.ConnectTask - Waiting for connection");

                            // Waits up to 10000 ms. If the connect fails, ConnectCallback sets
                            // disconnectEvent: this call returns 2 and the next wait returns 1 at
                            // once. On a timeout the exception leads to the retry pause.
                            var ret = WaitHandle.WaitAny(connectWaitEvent, 10000);
                            if (ret == WaitHandle.WaitTimeout)
                            {
                                throw new Exception($"Connection timeout, {destEndPoint.Address}, {destEndPoint.Port}");
                            }

                            DBG.INFO("KTcpClient.ConnectTask - Wait Disconnect Event");
                            // Blocks for the life of the connection: 0 means Close was called, 1
                            // means onDisconnect ran after a read, connect or handshake failure.
                            ret = WaitHandle.WaitAny(stopWaitEvent);

                            if (ret == 0)
                            {
                                DBG.INFO($"KTcpClient.ConnectTask - Stop Event");
                                InvokeDisconnectHandler();
                                // Breaking leaves the while loop, which skips the tcpClient reset
                                // and the retry pause below; Close clears tcpClient itself.
                                break;
                            }

                            DBG.INFO($"KTcpClient.ConnectTask - disconnected from {destEndPoint}");

                            client.Close();
                        }
                        catch (Exception e)
                        {
                            DBG.INFO($"KTcpClient.ConnectTask - Exception, " + e.Message);
                        }
                    }

                    // Cleared so that GetStream returns null and Send returns -1 while the client
                    // reconnects.
                    tcpClient = null;
                    InvokeDisconnectHandler();

                    // Retry after 10 seconds
                    DBG.INFO("KTcpClient.ConnectTask - retry after 10 seconds.");
                    // 100 sleeps of 100 ms make up the 10-second pause; connectLoop is checked
                    // between them, so Close waits at most about 100 ms here.
                    for (int i = 0; i < 100; i++)
                    {
                        if (!connectLoop)
                        {
                            break;
                        }
                        Thread.Sleep(100);
                    }
                }
            }
            catch (Exception e)
            {
                DBG.INFO("KTcpClient.ConnectTask - Exception: " + e.Message);
            }

            DBG.INFO("KTcpClient.ConnectTask - END");
        }

        protected virtual void onConnect(Stream stream)
        {
            DBG.INFO("KTcpClient.onConnect - START");

            // Signals ConnectTask before reading starts, so the 10-second wait ends once the
            // socket is usable.
            connectEvent.Set();

            try
            {
                // The stream is passed as the state, so onReceive ends and requeues the read on
                // the same object; KSslClient passes its SslStream instead.
                stream.BeginRead(recvBuffer, 0, recvBuffSize, new AsyncCallback(onReceive), stream);
                InvokeConnectHandler();
            }
            catch (Exception e)
            {
                DBG.INFO($"KTcpClient.onConnect - Exception: " + e.Message);
                onDisconnect();
            }

            DBG.INFO("KTcpClient.onConnect - END");
        }

        protected virtual void onDisconnect()
        {
            // Only signals. ConnectTask closes the socket, raises disconnectHandler and retries.
            // Repeated calls for one connection just leave the event set.
            disconnectEvent.Set();
        }

        private void ConnectCallback(IAsyncResult ar)
        {
            TcpClient client = (TcpClient)ar.AsyncState;
            Socket socket = client.Client;

            try
            {
                // EndConnect throws when the connect failed; the catch then calls onDisconnect, so
                // ConnectTask does not sit out the full 10-second timeout.
                client.EndConnect(ar);

                DBG.INFO($"Socket connected to {socket.RemoteEndPoint}");
                KTcpSocket.SetKeepAlive(socket, true, 30);

                // 접속 핸들러에서 IsConnected / Send 를 쓸 수 있도록 먼저 보관한다
                tcpClient = client;

                // Exceptions that escape onConnect, such as the one KSslClient throws on a failed
                // handshake, land in this catch.
                onConnect(client.GetStream());
            }
            catch (Exception e)
            {
                DBG.INFO("KTcpClient.ConnectCallback - Exception: " + e.Message);
                onDisconnect();
            }
        }

        public virtual Stream GetStream()
        {
            try
            {
                // A null client or a closed socket gives null; the NetworkStream is fetched from
                // the client on each call.
                if (tcpClient?.Connected == true)
                {
                    return tcpClient.GetStream();
                }
            }
            catch (Exception e)
            {
                DBG.INFO($"KTcpClient.GetStream - Exception: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Only closes and forgets the current client; connectLoop, the events and the task are
        /// left untouched.
        /// </summary>
        public virtual void Reset()
        {
            if (tcpClient != null)
            {
                DBG.INFO($"KTcpClient.Reset");
                try
                {
                    tcpClient.Close();
                }
                catch (Exception e)
                {
                    DBG.INFO($"KTcpClient.Reset - Exception: " + e.Message);
                }
                finally
                {
                    tcpClient = null;
                }
            }
        }

        private bool connectLoop;
        private int srcPort;
        private int destPort;

        public virtual bool Close()
        {
            bool ret = true;
            DBG.INFO($"KTcpClient.Close");
            // Cleared first so that the retry pause and the while condition end the task even when
            // it is between attempts.
            connectLoop = false;

            try
            {
                if (this.ConnectTaskToken != null)
                {
                    ConnectTaskToken.Cancel();
                }

                // Wakes whichever WaitAny ConnectTask is in; index 0 makes it raise
                // disconnectHandler and leave the loop.
                stopEvent.Set();
                
                if (tcpClient != null)
                {
                    tcpClient.Close();
                }

                if (task != null)
                {
                    // Blocks until ConnectTask returns, so Close must run outside that task, for
                    // example not from a disconnectHandler it raises.
                    task.Wait();
                }

                if(ConnectTaskToken != null)
                {
                    ConnectTaskToken.Dispose();
                }
               
             }
            catch (Exception e)
            {
                DBG.INFO($"KTcpClient.Close - Exception: " + e.Message);
            }

            ConnectTaskToken = null;
            tcpClient = null;
            task = null;
            return ret;
        }

        /// <summary>
        /// TCP 전송
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns>성공시: 0 반환, 에러시: -1 반환</returns>
        public virtual int Send(byte[] bytes)
        {
            // Writes all bytes synchronously. It returns 0 on success and -1 when there is no
            // stream or the write throws; an empty array writes nothing and returns 0.
            int res = 0;
            try
            {
                var stream = GetStream();
                if (stream != null)
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    res = -1;
                }
            }
            catch (Exception e)
            {
                DBG.INFO($"KTcpClient.Send - Exception: " + e.Message);
                res = -1;
            }

            return res;
        }

        protected void onReceive(IAsyncResult ar)
        {
            Stream readStream = (Stream)ar.AsyncState;

            try
            {
                int recvBytes = readStream.EndRead(ar);
                // A read of 0 bytes means the peer closed the stream; it is turned into an
                // exception so that the same catch calls onDisconnect.
                if (recvBytes > 0)
                {
                    byte[] recvData = new byte[recvBytes];
                    // The copy is needed because the next read overwrites recvBuffer; a 5-byte
                    // read yields a 5-byte array, not 16384.
                    Buffer.BlockCopy(recvBuffer, 0, recvData, 0, recvBytes);
                    OnReceive?.Invoke(this, recvData);

                    // Queued only after the handlers return, which keeps a single read outstanding
                    // on recvBuffer.
                    readStream.BeginRead(recvBuffer, 0, recvBuffSize, new AsyncCallback(onReceive), readStream);
                }
                else
                {
                    throw new Exception("end of the stream");
                }
            }
            catch (Exception e)
            {
                DBG.INFO($"KTcpClient.onReceive - Exception: " + e.Message);
                onDisconnect();
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Becomes true on the first call, so later calls do nothing.
        /// </summary>
        private bool disposedValue = false; // 중복 호출을 검색하려면

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // 접속 태스크를 멈춘 뒤 해제한다
                    Close();

                    try
                    {
                        if (this.ConnectTaskToken != null)
                        {
                            ConnectTaskToken.Cancel();
                            ConnectTaskToken.Dispose();
                        }
                    }
                    catch (Exception e)
                    {
                        DBG.INFO($"KTcpClient.Dispose - Exception: " + e.Message);
                    }
                    ConnectTaskToken = null;

                    try
                    {
                        if (tcpClient != null)
                        {
                            tcpClient.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        DBG.INFO($"KTcpClient.Dispose - Exception: " + e.Message);
                    }
                    tcpClient = null;
                }
                disposedValue = true;
            }
        }

        // 이 코드는 삭제 가능한 패턴을 올바르게 구현할 수 있도록 추가되었습니다.
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }

}
