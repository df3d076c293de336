/*
 * Checks that a CCfgClient token survives SaveToken and RestoreToken, that a failed login keeps
 * the token, and that setting ScrambleToken to empty clears the token both in memory and in saved
 * state.
 */
using System.Net;
using System.Net.Sockets;
using IpRadio.Dispatcher;
using Xunit;

namespace IpRadio.Tests.Core
{
    public class CfgClientTests : Tmp
    {
        [Fact]
        public async System.Threading.Tasks.Task TokenIsKeptAcrossRestoreAndClearedByAnEmptyScrambleToken()
        {
            var client = new CCfgClient { authToken = "tok-radio1" };
            // The scrambled form differs from the raw token.
            Assert.NotEqual("tok-radio1", client.ScrambleToken);
            await client.SaveToken();

            var restored = new CCfgClient();
            await restored.RestoreToken();
            Assert.Equal("tok-radio1", restored.authToken);

            // a server that does not answer: status 0, the token stays
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener frees the port again, so the login attempt finds nothing
            // listening.
            listener.Stop();
            CCfgLoginParams failure = null;
            restored.OnLoginFailure += (s, e) => failure = e;
            Assert.False(await restored.LoginAsync("https://127.0.0.1:" + port, "radio1"));
            // Without any response, both the failure event and loginStatus report status 0.
            Assert.Equal((HttpStatusCode)0, failure.status);
            Assert.Equal((HttpStatusCode)0, restored.loginStatus);
            Assert.Equal("tok-radio1", restored.authToken);

            // An empty ScrambleToken empties authToken, and that empty value is what gets saved
            // and restored.
            restored.ScrambleToken = "";
            Assert.Equal("", restored.authToken);
            await restored.SaveToken();
            var cleared = new CCfgClient();
            await cleared.RestoreToken();
            Assert.Equal("", cleared.authToken);
        }
    }
}
