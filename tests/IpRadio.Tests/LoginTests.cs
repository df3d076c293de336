// Log in on LoginPage against the stand-in configuration server (issue 7): provisioning, token, wrong password, lock-out.
using System;
using System.Linq;
using System.Net;
using Xamarin.Forms;
using Xunit;

using IpRadio.Dispatcher;
using IpRadio.Views;
using Res = IpRadio.Properties.Resources;

namespace IpRadio.Tests
{
    [Collection("App")]
    public class LoginTests
    {
        readonly AppFixture fx;
        public LoginTests(AppFixture fx) { this.fx = fx; }

        /// <summary>
        /// The app's one login page, kept across tests, so its state such as the failure count
        /// carries over.
        /// </summary>
        LoginPage Page => fx.App.loginPage;

        // ログアウトした状態の LoginPage でパスワードを入れてログインを押す
        void TryLogin(string password)
        {
            // Logs out first when the main page is not the login page, so the click acts as a
            // fresh login.
            if (!(fx.Ui(() => fx.App.MainPage) is LoginPage)) fx.Logout();
            // The entries are filled and the button clicked on the UI thread, through fx.Ui.
            fx.Ui(() =>
            {
                Page.FindByName<Entry>("serveraddr").Text = fx.ConfigAddress;
                Page.FindByName<Entry>("username").Text = "radio1";
                Page.FindByName<Entry>("password").Text = password;
                Page.FindByName<Button>("loginButton").SendClicked();
            });
        }

        [Fact]
        public void LoginAppliesTheProvisioningAndSavesTheToken()
        {
            if (!(fx.Ui(() => fx.App.MainPage) is LoginPage)) fx.Logout();
            fx.LoginAs("radio1", "pass1");

            // Login put the provisioned config in the dispatcher and copied its uid and the
            // server's radio port into the settings.
            var config = App.cDispatcher.GetProvConfig();
            Assert.Equal("radio1", config.GetStr(CProvConfig.Name.name));
            Assert.Equal("101", App.Settings.Get(CSettings.Name.src_id));
            Assert.Equal(fx.Server.RadioPort.ToString(), App.Settings.Get(CSettings.Name.src_port));
            Assert.Contains(App.DispatcherCtrl.GetIDLists(CCallInfo.CallTypes.Group), i => i.Name == "TeamA" && i.DstID == 1000);
            Assert.Contains(App.DispatcherCtrl.GetIDLists(CCallInfo.CallTypes.Individual), i => i.Name == "radio2" && i.DstID == 102);
            // The send label shows the provisioned group TeamA.
            Assert.Equal("TeamA", fx.Ui(() => fx.App.startPage.FindByName<Label>("displaySend").Text));
            Assert.Equal(fx.ConfigAddress, App.Settings.Get(CSettings.Name.auth_server));

            // A new CCfgClient reads the token back from storage, so a non-empty token shows that
            // the login saved it.
            var saved = new CCfgClient();
            saved.RestoreToken().Wait();
            Assert.NotEqual("", saved.authToken);
        }

        [Fact]
        public void WrongPasswordReportsTheServersStatusAndLeavesNoToken()
        {
            // LoginFailCount keeps counting across tests; from the fifth failure the alert carries
            // the restriction message instead, so the message is only checked below four earlier
            // failures.
            int failures = Page.LoginFailCount;
            HttpStatusCode? status = null;
            // Captures the HTTP status the dispatcher reports with the failure.
            EventHandler<CCfgLoginParams> onFailure = (s, e) => status = e.status;
            App.cDispatcher.OnLoginFailure += onFailure;
            try
            {
                TryLogin("wrong");
                var alert = fx.WaitAlert(30);
                alert.Answer(false);
                Assert.Equal(HttpStatusCode.Unauthorized, status);
                Assert.True(App.cDispatcher.IsTokenFailed);
                if (failures < 4) Assert.Equal(Res.IDS_STRING_TOKEN_ERROR_MESSAGE, alert.Message);
            }
            finally
            {
                App.cDispatcher.OnLoginFailure -= onFailure;
                // Setting the restriction time to DateTime.MinValue lifts any lock-out, so the
                // login below is not refused.
                App.Settings.Set(CSettings.Name.login_restriction, DateTime.MinValue.ToString(), false);
            }
            // Logs back in so the other tests find the app connected.
            fx.LoginAs("radio1", "pass1");
        }

        [Fact]
        public void FifthAnsweredFailureLocksLoginOut()
        {
            try
            {
                // 5 回目の失敗 (それまでの回数は LoginPage が数えている) で制限の知らせ
                for (int i = Page.LoginFailCount; i < 5; i++)
                {
                    TryLogin("wrong");
                    var alert = fx.WaitAlert(30);
                    Assert.Equal(i == 4 ? Res.IDS_STRING_LOGIN_RESTRICTION_MESSAGE : Res.IDS_STRING_TOKEN_ERROR_MESSAGE, alert.Message);
                    alert.Answer(false);
                    // The next try waits until the login button takes input again.
                    AppFixture.WaitFor(() => fx.Ui(() => Page.FindByName<Button>("loginButton").InputTransparent) == false, 30);
                }
                // The saved restriction time lies more than nine minutes ahead.
                Assert.True(DateTime.Parse((string)App.Settings.Get(CSettings.Name.login_restriction, false)) > DateTime.UtcNow.AddMinutes(9));

                // 次の試みはサーバーへ行かずに断られる
                int requests = fx.ServerLog.Count(l => l.Contains("/api/login"));
                TryLogin("pass1");
                var refused = fx.WaitAlert(30);
                Assert.Equal(Res.IDS_STRING_LOGIN_RESTRICTION_MESSAGE, refused.Message);
                refused.Answer(false);
                Assert.Equal(requests, fx.ServerLog.Count(l => l.Contains("/api/login")));
                Assert.True(App.cDispatcher.IsTokenFailed);
            }
            finally
            {
                App.Settings.Set(CSettings.Name.login_restriction, DateTime.MinValue.ToString(), false);
            }
            fx.LoginAs("radio1", "pass1");
        }
    }
}
