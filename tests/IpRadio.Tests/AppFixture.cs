// The one App of the test process, started as the phone starts it (Android stand-in: MainActivity on an empty data folder),
// with the stand-in servers in-process and, on demand, a second radio as a child process of examples/AndroidHost.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Android.App;
using IpRadio.Dispatcher;
using IpRadio.Droid;
using IpRadio.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace IpRadio.Tests
{
    /// <summary>
    /// Test classes marked [Collection("App")] share one AppFixture instance: xUnit builds it once,
    /// before the first of those classes runs, and disposes it after the last one finishes.
    /// </summary>
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture> { }

    /// <summary>
    /// The constructor does all startup work, so the public fields record what the first launch
    /// showed. Tests then drive the one App through Ui, Tap, LoginAs and Logout.
    /// </summary>
    public class AppFixture : IDisposable
    {
        /// <summary>
        /// The config port is read back only after Start, so it is the port the running server
        /// actually uses.
        /// </summary>
        public readonly IpRadioServer.Server Server;
        public readonly string ConfigAddress;
        /// <summary>
        /// The server's Log delegate enqueues into this queue. It is a concurrent queue because
        /// server threads add lines while tests read them.
        /// </summary>
        public readonly ConcurrentQueue<string> ServerLog = new ConcurrentQueue<string>();
        /// <summary>
        /// This is one fresh temporary directory per fixture. It holds the server's copied data
        /// under "server" and the app's data under "radio1", and Dispose deletes it recursively.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("ipradio-app").FullName;
        public readonly Android.App.Activity Activity;
        // 空のデータフォルダでの初回起動で見えたこと
        public readonly PendingAlert StartAlert;
        public readonly Page PageAfterStartAlert;
        /// <summary>
        /// Both flags are read once, right after the login page appears, so they describe the state
        /// at the end of startup.
        /// </summary>
        public readonly bool ServiceStarted, DispatcherInitialized;
        /// <summary>
        /// Only the keys are consulted. An alert enters this map when WaitAlert returns it, so no
        /// alert is handed out twice.
        /// </summary>
        readonly ConcurrentDictionary<PendingAlert, bool> seenAlerts = new ConcurrentDictionary<PendingAlert, bool>();
        /// <summary>
        /// Created on the first read of Other, then reused.
        /// </summary>
        Radio2 other;

        /// <summary>
        /// This cast is valid only after Host.Launch has made the App current.
        /// </summary>
        public App App => (App)Xamarin.Forms.Application.Current;

        public AppFixture()
        {
            var data = Path.Combine(Folder, "server");
            Directory.CreateDirectory(data);
            // The server works on a copy of each file from the test output's data folder, so the
            // originals stay unchanged between runs.
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data"))) File.Copy(file, Path.Combine(data, Path.GetFileName(file)));
            Server = new IpRadioServer.Server(data, 0, 0) { Log = ServerLog.Enqueue };
            Server.Start();
            // The address is in host:port form, the same text LoginAs types into the serveraddr
            // entry.
            ConfigAddress = "127.0.0.1:" + Server.ConfigPort;

            ThreadPool.SetMinThreads(32, 32); // CDispatcher.Open は長く走るタスクを幾つもスレッドプールに置く
            // This must be set before Host.Launch so the app writes under radio1 and not into the
            // server's copy.
            Host.DataFolder = Path.Combine(Folder, "radio1");
            _ = typeof(Dalbeza.Droid.PttEventService).Assembly; // 002_Droid の [assembly: Dependency] を見つけられるように
            Activity = Host.Launch(typeof(MainActivity));

            // トークンが無い: 初期化が済むと InitPage が知らせ、答えるとログイン画面へ
            StartAlert = WaitAlert(60);
            // The first unseen alert must be this start alert. Answering false is what moves the
            // app on.
            StartAlert.Answer(false);
            // Each poll reads MainPage through Ui because the page is owned by the main thread.
            WaitFor(() => Ui(() => App.MainPage) is LoginPage, 30);
            PageAfterStartAlert = Ui(() => App.MainPage);
            // This records whether Host.Notifications holds key 1000 at this moment.
            ServiceStarted = Host.Notifications.ContainsKey(1000);
            DispatcherInitialized = App.cDispatcher.IsInitialized;
        }

        /// <summary>
        /// Wrapping the action in a Func that returns true lets both overloads share one
        /// main-thread path.
        /// </summary>
        public void Ui(Action a) => Ui<bool>(() => { a(); return true; });

        /// <summary>
        /// Runs f on the main thread and blocks the caller until it finishes, for at most 60
        /// seconds. The result comes back through the captured local. If f throws, Task.Wait
        /// rethrows the error as an AggregateException.
        /// </summary>
        public T Ui<T>(Func<T> f)
        {
            T result = default;
            var task = MainThread.InvokeOnMainThreadAsync(() => { result = f(); });
            Assert.True(task.Wait(TimeSpan.FromSeconds(60)), "UI thread busy");
            return result;
        }

        /// <summary>
        /// Polls every 20 ms. The condition is checked before the deadline, so a condition that is
        /// already true returns at once. The first false check after the deadline fails with the
        /// message in what. For example, 10 seconds gives about 500 polls.
        /// </summary>
        public static void WaitFor(Func<bool> cond, int seconds = 10, string what = null)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!cond())
            {
                Assert.True(DateTime.UtcNow < until, "timed out waiting for " + (what ?? "the condition"));
                Thread.Sleep(20);
            }
        }

        // まだ返していない DisplayAlert の最初のもの
        public PendingAlert WaitAlert(int seconds = 10)
        {
            PendingAlert alert = null;
            // The lambda assigns the match to the outer local, so the alert found in the last poll
            // is the one returned.
            WaitFor(() => (alert = Xamarin.Forms.Application.PendingAlerts.FirstOrDefault(a => !seenAlerts.ContainsKey(a))) != null, seconds, "an alert");
            // Marking the alert before anyone answers it means the next call returns the next
            // alert, even while this one is still pending.
            seenAlerts[alert] = true;
            return alert;
        }

        /// <summary>
        /// This acts on the current MainPage. If the named view has no TapGestureRecognizer, First
        /// throws, and Ui's Wait surfaces that error.
        /// </summary>
        public void Tap(string name) => Ui(() =>
        {
            var view = App.MainPage.FindByName<View>(name);
            view.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(view);
        });

        /// <summary>
        /// All four conditions must hold: the token has not failed, the stored username equals
        /// user, MainPage is not a LoginPage, and the dispatcher is registered. Only the page read
        /// goes through the main thread.
        /// </summary>
        bool LoggedInAs(string user) => !App.cDispatcher.IsTokenFailed && (string)App.Settings.Get(CSettings.Name.auth_username, false) == user
            && Ui(() => App.MainPage) is not LoginPage && App.cDispatcher.IsRegist();

        // LoginPage で入力してログインし、成功のダイアログに答えて、MainPage と登録を待つ
        public void LoginAs(string user, string password)
        {
            // Repeated logins as the same user skip the form and only return to the start page.
            if (LoggedInAs(user))
            {
                Ui(() => App.SetMainPage(App.startPage));
                return;
            }
            // Going to the login page first makes the method work from any page.
            Ui(() => App.GotoLoginPage());
            // Filling all three entries and clicking inside one main-thread call means the click
            // always sees the complete form.
            Ui(() =>
            {
                var page = App.loginPage;
                page.FindByName<Entry>("serveraddr").Text = ConfigAddress;
                page.FindByName<Entry>("username").Text = user;
                page.FindByName<Entry>("password").Text = password;
                page.FindByName<Button>("loginButton").SendClicked();
            });
            var alert = WaitAlert(30);
            // On failure, the message includes the alert's title and text, which shows the
            // server's reason.
            Assert.True(alert.Message == IpRadio.Properties.Resources.IDS_STRING_LOGIN_SUCCESS, "login failed: " + alert.Title + " " + alert.Message);
            alert.Answer(true);
            // Answering yes must lead back to startPage. Registration is then awaited separately,
            // for up to 60 seconds.
            WaitFor(() => Ui(() => App.MainPage) == App.startPage, 10, "MainPage");
            WaitFor(() => App.cDispatcher.IsRegist(), 60, "registration");
        }

        // メニュー -> ログアウト -> 確認 -> LoginPage
        public void Logout()
        {
            // Starting from startPage guarantees that ReturnButton is on screen.
            Ui(() => App.SetMainPage(App.startPage));
            Tap("ReturnButton");
            // The menu must already show when Tap's main-thread call returns; nothing waits here.
            Assert.Same(App.menuPage, Ui(() => App.MainPage));
            Tap("LogoutItem");
            // This is the logout confirmation, answered yes.
            WaitAlert().Answer(true);
            WaitFor(() => Ui(() => App.MainPage) is LoginPage, 30, "LoginPage");
        }

        /// <summary>
        /// The first read starts a child process and logs it in, which can take minutes. Later
        /// reads reuse that instance.
        /// </summary>
        public Radio2 Other => other ??= new Radio2(this);

        public void Dispose()
        {
            // The order is: the child radio, then the activity (errors ignored), then the server,
            // then the folder.
            other?.Dispose();
            try { Activity.PerformDestroy(); } catch (Exception) { }
            Server.Stop();
            // 止まりかけのアプリがまだ書くので、少し待ってもう一度消す
            for (int i = 0; i < 2; i++, Thread.Sleep(1000)) try { Directory.Delete(Folder, true); } catch (Exception) { }
        }
    }

    // 2 台目の無線機: examples/AndroidHost の子プロセス、radio2 でログイン済み
    public class Radio2 : IDisposable
    {
        readonly AppFixture fx;
        /// <summary>
        /// Passed as --data. Restart reuses it, so the child's saved state survives a restart.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("ipradio-radio2").FullName;
        /// <summary>
        /// Passed as --speaker on every start.
        /// </summary>
        public string SpeakerWav => Path.Combine(Folder, "speaker.wav");
        /// <summary>
        /// Holds all stdout since the latest Start. It is locked because the reader thread appends
        /// while tests read Output.
        /// </summary>
        readonly StringBuilder output = new StringBuilder();
        Process host;
        /// <summary>
        /// ReadUntil consumes lines from this queue. Every Start replaces it.
        /// </summary>
        BlockingCollection<string> lines;

        public Radio2(AppFixture fx, string micWav = null)
        {
            this.fx = fx;
            Start(micWav);
            // Either a startup alert or the login page can show first, and "alert no" is sent in
            // either case.
            WaitScreen(s => s.Contains("ALERT") || s.Contains("=== LoginPage"), 60);
            Send("alert no");
            Send("type serveraddr " + fx.ConfigAddress);
            Send("type username radio2");
            Send("type password pass2");
            Send("tap loginButton");
            // The success text must appear in the alert screen before it is accepted.
            Assert.Contains("Login succeeded", WaitScreen(s => s.Contains("ALERT"), 60));
            Send("alert yes");
            WaitRegistered();
        }

        void Start(string micWav)
        {
            // Uses the dotnet executable named in DOTNET_HOST_PATH, or falls back to dotnet on
            // PATH.
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            // ArgumentList quotes each path on its own, so temporary paths with spaces pass
            // intact.
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "AndroidHost.dll"), "--data", Folder, "--speaker", SpeakerWav }) psi.ArgumentList.Add(arg);
            if (micWav != null) { psi.ArgumentList.Add("--mic"); psi.ArgumentList.Add(micWav); }
            // Clearing here makes Output cover only the process about to start.
            lock (output) output.Clear();
            host = Process.Start(psi);
            // The reader thread captures its own queue. After Restart, the old thread finishes
            // into the old queue and never touches the new one.
            var queue = lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                for (string line; (line = host.StandardOutput.ReadLine()) != null;)
                {
                    lock (output) output.AppendLine(line);
                    queue.Add(line);
                }
                // At end of output, TryTake on the completed, empty queue returns false at once.
                // ReadUntil then fails quickly instead of waiting out its timeout.
                queue.CompleteAdding();
            }) { IsBackground = true }.Start();
        }

        // 起動してからの出力
        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>
        /// Polls the server's list for an entry that starts with "radio2/" and contains
        /// "registered=True".
        /// </summary>
        public void WaitRegistered() => AppFixture.WaitFor(() => fx.Server.List().Any(l => l.StartsWith("radio2/") && l.Contains("registered=True")), 60, "radio2 registration");

        /// <summary>
        /// Consumes lines until one equals line exactly, and returns the lines before it. The
        /// matching line itself is dropped. With "a", "b", "&gt; wait 0" queued, ReadUntil("&gt;
        /// wait 0") returns "a\nb\n". One deadline covers all lines, and on timeout the whole
        /// Output goes into the exception.
        /// </summary>
        string ReadUntil(string line, int seconds)
        {
            var text = new StringBuilder();
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var left = until - DateTime.UtcNow;
                if (left < TimeSpan.Zero || !lines.TryTake(out var l, left)) throw new Exception("radio2 did not print '" + line + "':\n" + Output);
                if (l == line) return text.ToString();
                text.AppendLine(l);
            }
        }

        // コマンドを書き、その後に表示された画面を返す
        public string Send(string command, int seconds = 60)
        {
            // The lock keeps the echoes of concurrent commands from interleaving.
            lock (this)
            {
                host.StandardInput.WriteLine(command);
                // The trailing "wait 0" gives a known echo that marks where this command's output
                // ends.
                host.StandardInput.WriteLine("wait 0");
                // Discards everything up to the echo of this command, including leftovers from
                // earlier commands. The timeout applies to each read separately, so one Send can
                // take up to twice seconds.
                ReadUntil("> " + command, seconds);
                return ReadUntil("> wait 0", seconds);
            }
        }

        public string Screen() => Send("show");

        /// <summary>
        /// Polls every 100 ms, and each poll is a full Send. The condition is checked before the
        /// deadline, so the exception carries the last screen seen.
        /// </summary>
        public string WaitScreen(Func<string, bool> cond, int seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            for (string screen; ; Thread.Sleep(100))
            {
                if (cond(screen = Screen())) return screen;
                if (DateTime.UtcNow > until) throw new Exception("radio2 screen not as expected:\n" + screen);
            }
        }

        // 終了 (OnDestroy) して同じデータフォルダで起動し直す。終了時の出力を返す
        public string Restart(string micWav = null)
        {
            string output;
            lock (this)
            {
                host.StandardInput.WriteLine("quit");
                ReadUntil("> quit", 60);
                // ReadUntil drops the marker line, so it is appended back to complete the returned
                // shutdown output.
                output = ReadUntil("foreground service stopped", 60) + "foreground service stopped";
                // The process must exit within 30 seconds before the restart reuses Folder.
                Assert.True(host.WaitForExit(30000));
            }
            Start(micWav);
            return output;
        }

        public void Dispose()
        {
            try
            {
                // Waits 15 seconds for a clean quit, then kills the process. Errors are ignored,
                // for example writing to a process that has already exited.
                host.StandardInput.WriteLine("quit");
                if (!host.WaitForExit(15000)) host.Kill();
            }
            catch (Exception) { }
            try { Directory.Delete(Folder, true); } catch (Exception) { }
        }
    }
}
