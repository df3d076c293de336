/*
 * Tests KTimer, KTcpClient, KTcpServer and KTcpServerSocket against real loopback sockets. Each
 * test starts its own listener or server on a port the OS picked, and checks behavior from the
 * other end with plain .NET sockets and TLS streams. Cross-thread results are passed through
 * Interlocked, captured locals polled with WaitFor, or a BlockingCollection with timeouts.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using CyviLix;
using Xunit;

namespace IpRadio.Tests.Core
{
    // The CyviLix helpers the dispatcher's links rest on: a timer and the TCP/TLS sockets, on loopback.
    public class CyviLixTests
    {
        /// <summary>
        /// Binding port 0 lets the OS choose a free port. The port is read and then released for
        /// the test to reuse.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void DisposedTimerStops()
        {
            int ticks = 0;
            // The tick count is incremented with Interlocked because the callback runs on the
            // timer's thread.
            var timer = new KTimer("test", TimeSpan.FromMilliseconds(20), () => { Interlocked.Increment(ref ticks); return true; });
            timer.Start();
            AppFixture.WaitFor(() => ticks > 0);
            timer.Dispose();
            // The first wait lets a tick already in flight land. The 300 ms after that span 15
            // periods of 20 ms with no tick allowed.
            Thread.Sleep(100);
            int after = ticks;
            Thread.Sleep(300);
            Assert.Equal(after, ticks);
        }

        [Fact]
        public void ClientIsConnectedInItsConnectHandlerAndDisposeEndsReconnecting()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new KTcpClient();
            bool connected = false;
            int sent = -1;
            // IsConnected and Send are checked from inside the connect handler itself. The test
            // expects Send to return 0.
            client.connectHandler += (s, e) => { connected = client.IsConnected(); sent = client.Send(Encoding.ASCII.GetBytes("hi")); };
            Assert.True(client.Open("", 0, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
            using (var server = listener.AcceptTcpClient())
            {
                server.ReceiveTimeout = 5000;
                var buffer = new byte[2];
                // With the 5 second ReceiveTimeout, a missing "hi" fails the test instead of
                // hanging it.
                server.GetStream().ReadExactly(buffer);
                Assert.Equal("hi", Encoding.ASCII.GetString(buffer));
                Assert.True(connected);
                AppFixture.WaitFor(() => sent != -1); // "hi" can arrive before Send returns
                Assert.Equal(0, sent);

                // 閉じずに捨てる: 10 秒後の再接続は無い
                client.Dispose();
                // A read of 0 bytes means the peer closed the connection.
                Assert.Equal(0, server.GetStream().Read(buffer));
            }
            var next = listener.AcceptTcpClientAsync();
            // Waiting 11 seconds covers the 10 second reconnect delay with margin.
            Assert.False(next.Wait(11000));
            listener.Stop();
        }

        [Fact]
        public void TlsServerAcceptsWithoutBlockingKeepsTheConnectionAcceptsTheNextAndReleasesItsPort()
        {
            var server = new KTcpServer();
            int port = FreePort();
            // Without a CertificateFile, Open reports failure.
            Assert.False(server.Open(IPAddress.Loopback, port, IPAddress.Loopback, 0));

            string pfx = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pfx");
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The self-signed certificate is valid from a day ago to a day ahead, so clock
                // skew does not matter.
                using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx));
            }
            try
            {
                server.CertificateFile = pfx;
                Assert.True(server.Open(IPAddress.Loopback, port, IPAddress.Loopback, 0));
                for (int i = 0; i < 2; i++)
                {
                    using var tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 };
                    // The callback accepts any certificate, because the self-signed one would fail
                    // normal validation.
                    using var ssl = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => true);
                    ssl.AuthenticateAsClient("localhost");
                    // 27 is the byte length of the expected greeting.
                    var hello = new byte[27];
                    ssl.ReadExactly(hello);
                    Assert.Equal("Hello from the server.<EOF>", Encoding.UTF8.GetString(hello));
                    // 接続はそのまま (閉じられていない)
                    Assert.False(tcp.Client.Poll(300000, SelectMode.SelectRead));
                }
                Thread.Sleep(300);
                server.Close();
                // If Close did not free the port, Start throws here.
                var again = new TcpListener(IPAddress.Any, port);
                again.Start();
                again.Stop();
            }
            finally
            {
                File.Delete(pfx);
            }
        }

        [Fact]
        public void ServerSocketReportsABusyPortAndAcceptsTheNextClientAfterAReset()
        {
            var busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            // Open returns false when another listener already holds the port.
            Assert.False(new KTcpServerSocket().Open(IPAddress.Loopback, ((IPEndPoint)busy.LocalEndpoint).Port, IPAddress.Loopback, 0));
            busy.Stop();

            var server = new KTcpServerSocket();
            var received = new System.Collections.Concurrent.BlockingCollection<string>();
            server.OnReceive += (s, bytes) => received.Add(Encoding.ASCII.GetString(bytes));
            int port = FreePort();
            Assert.True(server.Open(IPAddress.Loopback, port, IPAddress.Loopback, 0));
            try
            {
                var first = new TcpClient("127.0.0.1", port);
                first.GetStream().Write(Encoding.ASCII.GetBytes("one"));
                // The bytes travel from the server's receive thread through the
                // BlockingCollection, waiting at most 5 seconds.
                Assert.True(received.TryTake(out var text, 5000));
                Assert.Equal("one", text);
                // 接続をリセットする
                first.Client.LingerState = new LingerOption(true, 0);
                first.Client.Close();

                // The server must still accept and read a new client after handling the reset.
                using var second = new TcpClient("127.0.0.1", port);
                second.GetStream().Write(Encoding.ASCII.GetBytes("two"));
                Assert.True(received.TryTake(out text, 5000));
                Assert.Equal("two", text);
            }
            finally
            {
                server.Close();
            }
        }
    }
}
