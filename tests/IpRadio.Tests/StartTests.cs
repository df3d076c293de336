// The program's start: MainActivity launched on an empty data folder (recorded by AppFixture), and a restart of the second
// radio's host process (examples/AndroidHost), whose quit runs MainActivity.OnDestroy; a launch after Android destroyed the activity.
using Xamarin.Forms;
using Xunit;

using IpRadio.Views;

namespace IpRadio.Tests
{
    [Collection("App")]
    public class StartTests
    {
        readonly AppFixture fx;
        public StartTests(AppFixture fx) { this.fx = fx; }

        [Fact]
        public void FirstStartShowsTheInitPageAlertThenLoginPageWithTheServiceRunning()
        {
            // StartAlert and PageAfterStartAlert were recorded by the fixture at launch, so the
            // result does not depend on test order.
            Assert.IsType<InitPage>(fx.StartAlert.Page);
            Assert.Equal(IpRadio.Properties.Resources.IDS_STRING_TOKEN_ERROR_TITLE, fx.StartAlert.Title);
            Assert.IsType<LoginPage>(fx.PageAfterStartAlert);
            Assert.True(fx.ServiceStarted);
            Assert.True(fx.DispatcherInitialized);
        }

        [Fact]
        public void QuitStopsTheServiceAndTheNextStartLogsInWithTheSavedToken()
        {
            var other = fx.Other;
            var quit = other.Restart();
            // Only the output after the last screen marker is checked, so a notification shown
            // before the quit does not count.
            Assert.DoesNotContain("notification 1000", quit.Substring(quit.LastIndexOf("===")));

            // 保存したトークンでログインし、ログイン画面を出さずに MainPage へ
            var screen = other.WaitScreen(s => s.Contains("PttOffButton"), 60);
            Assert.Contains("=== MainPage", screen);
            Assert.DoesNotContain("LoginPage", other.Output);
            other.WaitRegistered();
        }

        [Fact]
        public void LaunchAfterAndroidDestroyedTheActivityCreatesANewOne()
        {
            var other = fx.Other;
            other.Send("destroy");
            Assert.DoesNotContain("finished itself", other.Send("launch"));
            // Restarted so that the tests that follow get a normally started host.
            other.Restart();
            other.WaitScreen(s => s.Contains("PttOffButton"), 60);
            other.WaitRegistered();
        }
    }
}
