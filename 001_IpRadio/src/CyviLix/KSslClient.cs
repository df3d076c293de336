/*
 * Adds TLS on top of the reconnecting TCP client. Once the base class reports a connected socket
 * through onConnect, the raw stream is wrapped in an SslStream and the client handshake runs
 * before reads start and connect handlers fire. The server certificate passes if the platform
 * reports no policy error, or if its chain ends in a CA certificate loaded from an embedded
 * resource. GetStream hands out the SslStream only after authentication, so the inherited
 * IsConnected and Send work on the encrypted stream. Close, onDisconnect and Dispose each close
 * the SslStream before passing control to the base class.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace CyviLix
{
    class KSslClient : KTcpClient
    {
        /// <summary>
        /// Created for each connection in onConnect and set back to null on every disconnect, close
        /// or dispose, so null means there is no TLS session.
        /// </summary>
        SslStream sslStream;

        public override Stream GetStream()
        {
            // IsAuthenticated is still false during the handshake, so Send returns -1 and
            // IsConnected reports false until AuthenticateAsClient has finished.
            if (sslStream?.IsAuthenticated == true)
            {
                return sslStream;
            }

            return null;
        }

        /// <summary>
        /// 사설인증서 검증
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        internal static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            try
            {
                using (X509Chain customChain = new X509Chain())
                {
                    //x509를 통해서 인증서 검사 - x509.cert헤더검사
                    byte[] cert = KResource.Load(typeof(IpRadio.App), "IpRadio.Resource.Certificate.ca.crt");

                    X509Certificate2 caCert = new X509Certificate2(cert);
                    customChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck; // This could be used for self-signed certificates
                    // Putting the bundled CA in ExtraStore lets Build link the server certificate
                    // to it even though the system store does not hold it.
                    customChain.ChainPolicy.ExtraStore.Add(caCert);
                    // The boolean from Build is ignored; acceptance is decided below from the last
                    // chain element and from each element's status flags.
                    customChain.Build(new X509Certificate2(certificate));

                    // The chain must end in the bundled CA certificate
                    if (customChain.ChainElements.Count == 0)
                    {
                        throw new Exception("server certificate verify fail. (empty chain)");
                    }

                    // Comparing the raw bytes of the last element with the bundled CA rejects any
                    // chain that ends in a different root, even one the system trusts.
                    var rootElement = customChain.ChainElements[customChain.ChainElements.Count - 1];
                    if (!caCert.RawData.SequenceEqual(rootElement.Certificate.RawData))
                    {
                        throw new Exception($"server certificate verify fail. (Subject: {rootElement.Certificate.Subject}, Error: unknown root)");
                    }

                    // Check each certificate in the chain
                    var chainElementEnumerator = customChain.ChainElements.GetEnumerator();
                    while (chainElementEnumerator.MoveNext())
                    {
                        var element = chainElementEnumerator.Current;
                        // UntrustedRoot is filtered out because a root known only through
                        // ExtraStore carries that flag; any other flag on any element rejects the
                        // certificate.
                        var errors = element.ChainElementStatus.Where(x => x.Status != X509ChainStatusFlags.UntrustedRoot).ToArray();

                        if (errors.Length > 0)
                        {
                            string status = string.Format("Subject: {0}, Error: {1}", element.Certificate.Subject, string.Join(", ", errors.Select(x => x.Status.ToString())));
                            throw new Exception($"server certificate verify fail. ({status})");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure ends here, including a failed resource load or certificate parse,
                // and returning false makes the handshake fail.
                DBG.INFO($"KSslClient.ValidateServerCertificate - error: {sslPolicyErrors} / {ex.Message}");
                return false;
            }
            return true;
        }

        protected override void onConnect(Stream stream)
        {
            DBG.MSG("KSslClient.onConnect\n");
            // Setting this before the handshake ends ConnectTask's 10-second connect wait as soon
            // as TCP connects, so handshake time does not count against it.
            connectEvent.Set();

            try
            {
                sslStream = new SslStream(stream, false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null);
                sslStream.AuthenticateAsClient("appsvr");

                DBG.INFO("KSslClient.onConnect - ssl handshake done.");

                // Reading starts only after the handshake and goes through the SslStream, so the
                // inherited onReceive loop delivers decrypted bytes.
                sslStream.BeginRead(recvBuffer, 0, recvBuffSize, new AsyncCallback(onReceive), sslStream);

                InvokeConnectHandler();
            }
            catch (AuthenticationException e)
            {
                DBG.INFO("KSslClient.onConnect - Exception: " + e.Message);
                if (e.InnerException != null)
                {
                    DBG.INFO("KSslClient.onConnect - Inner exception: " + e.InnerException.Message);
                }
                // The rethrown exception leaves onConnect and reaches the catch in the base
                // ConnectCallback, which calls onDisconnect and so leads to a reconnect.
                throw new Exception("Authentication failed - closing the connection.");
            }
            catch (Exception e)
            {
                DBG.INFO("KSslClient.onConnect - Exception: " + e.Message);
                if (e.InnerException != null)
                {
                    DBG.INFO("KSslClient.onConnect - Inner exception: " + e.InnerException.Message);
                }
                onDisconnect();
            }
        }

        protected override void onDisconnect()
        {
            try
            {
                // The TLS stream is closed before base.onDisconnect wakes ConnectTask, which then
                // closes the socket underneath it.
                sslStream?.Close();
                sslStream = null;
            }
            catch (Exception e)
            {
                DBG.INFO("KSslClient.onDisconnect - Exception: " + e.Message);
            }

            base.onDisconnect();
        }

        public override bool Close()
        {
            try
            {
                // SSL이 살아있어도 세션이 살아있기 때문에 아래와 같이 연결이 바로 된다.
                // 이에 따라서 SSL Shutdown이 무한히 이루어짐
                // SSL 문제로 close 할때는 먼저 SSL Stream 정리를 한다.
                sslStream?.Close();
                sslStream = null;
            }
            catch (Exception e)
            {
                DBG.INFO("KSslClient.Close - Exception: " + e.Message);
            }

            return base.Close();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                sslStream?.Close();
                sslStream = null;
            }
            catch (Exception e)
            {
                DBG.INFO("KSslClient.Dispose - Exception: " + e.Message);
            }
            // base.Dispose calls Close, which on this class finds sslStream already null.
            base.Dispose(disposing);
        }


    }
}
