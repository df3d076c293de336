// The Android host's part for IpRadio.Droid.MainActivity: sets up the application context and data folder, launches the
// activity, and plays the user with typed commands (from a terminal or a piped file), printing the screen as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Telephony;
using IpRadio.Droid;
using Xamarin.Essentials;
using Xamarin.Forms;
using Application = Xamarin.Forms.Application;

namespace AndroidHost
{
    static class Program
    {
        const string Usage = "usage: AndroidHost [--data DIR] [--mic FILE.wav] [--speaker FILE.wav]";
        const string Help = "commands: show | tap <name|text> | type <name> <text> | select <name> <index|text> | toggle <name> | press <name> | release <name>"
            + " | slide <name> <value> | back | alert yes|no | key down|up | call ring|offhook|idle | headset on|off | proximity <cm> | location <lat> <lon> | pause | resume | destroy | launch | wait <seconds> | quit";

        static Activity activity;
        static int shownActivities;
        static string shownGranted = "";
        static Dictionary<Element, string> fieldNames = new Dictionary<Element, string>();

        static int Main(string[] args)
        {
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IpRadio"), mic = null, speaker = null;
            // Arguments come in option and value pairs: "--data D --mic" leaves "--mic" with no
            // value, so the usage text prints and the exit code is 2.
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (value == null || !new[] { "--data", "--mic", "--speaker" }.Contains(args[i])) { Console.Error.WriteLine(Usage); return 2; }
                if (args[i] == "--data") data = value; else if (args[i] == "--mic") mic = value; else speaker = value;
            }

            // Below the minimum, the pool starts new threads on demand without waiting, so the
            // long tasks do not hold back other queued work.
            ThreadPool.SetMinThreads(32, 32); // CDispatcher.Open は長く走るタスクを幾つもスレッドプールに置く
            Host.DataFolder = Path.GetFullPath(data);
            if (speaker != null) Host.SpeakerWav = Path.GetFullPath(speaker);
            if (mic != null) Host.MicWav = Path.GetFullPath(mic);
            _ = Android.App.Application.Context;
            Console.WriteLine("data folder: " + Host.DataFolder);
            Console.WriteLine(Help);

            activity = Host.Launch(typeof(MainActivity));
            // Gives startup work a second before the first screen dump.
            Thread.Sleep(1000);
            Show();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                // When commands come from a file, each one is echoed so the transcript shows which
                // command produced each screen.
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                if (line == "quit") break;
                // A failing command only prints its message and the loop goes on; the inner
                // exception is preferred because reflection calls in Invoke wrap the real error.
                try { Command(line); }
                catch (Exception e) { Console.WriteLine("error: " + (e.InnerException ?? e).Message); }
                // Waits 300 ms so work posted by the command can run before the screen is printed
                // again.
                Thread.Sleep(300);
                Show();
            }

            // 終了: OnPause、OnDestroy (IDispatcherService.Stop でフォアグラウンドサービスが止まる)
            activity.PerformPause();
            activity.PerformDestroy();
            for (int i = 0; i < 3; i++) Ui(() => { }); // サービスの停止と StopSelf → OnDestroy を流す
            Show();
            // Whether the service stopped is judged only by whether notification key 1000 is still
            // present.
            Console.WriteLine("foreground service " + (Host.Notifications.ContainsKey(1000) ? "still running" : "stopped"));
            return 0;
        }

        // UI スレッドで実行して待つ
        static void Ui(Action action) => MainThread.InvokeOnMainThreadAsync(action).GetAwaiter().GetResult();

        static void Command(string line)
        {
            // Splits into at most three parts, so the last part keeps its spaces: "type name hello
            // world" gives cmd "type", arg "name", rest "hello world".
            var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string cmd = words[0], arg = words.Length > 1 ? words[1] : null, rest = words.Length > 2 ? words[2] : null;
            switch (cmd)
            {
                case "show": break;
                case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture))); break;
                // Any argument other than "down" counts as a key release; "call" below treats
                // anything other than ring or offhook as idle.
                case "key": Host.PttKey(arg == "down"); break;
                case "headset": Host.WiredHeadset = arg == "on"; break;
                case "proximity": Host.Proximity = float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture); break;
                case "location": Host.Location(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture), double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)); break;
                case "call": Host.PhoneCall(arg == "ring" ? CallState.Ringing : arg == "offhook" ? CallState.Offhook : CallState.Idle); break;
                case "pause": activity.PerformPause(); break;
                case "resume": activity.PerformResume(); break;
                case "destroy": activity.PerformPause(); activity.PerformDestroy(); break;
                // A launched activity that finishes itself is not kept, so later commands keep
                // using the previous activity.
                case "launch": var launched = Host.Launch(typeof(MainActivity)); if (launched.IsFinishing) Console.WriteLine("(the new activity finished itself)"); else activity = launched; break;
                case "alert": Answer(arg == "yes"); break;
                case "back": Ui(() => { if (!Application.Current.MainPage.SendBackButtonPressed()) Console.WriteLine("(the page did not handle back)"); }); break;
                // Joins every word after the command again, so a name or text with spaces can be
                // tapped.
                case "tap": arg = string.Join(" ", words.Skip(1)); Ui(() => Tap(Find(arg))); break;
                // A missing text sets the entry to empty, and SendCompleted then raises Completed
                // as pressing enter would.
                case "type": Ui(() => { var entry = (Entry)Find(arg); entry.Text = rest ?? ""; entry.SendCompleted(); }); break;
                case "toggle": Ui(() => { var sw = (Switch)Find(arg); sw.IsToggled = !sw.IsToggled; }); break;
                case "press": Ui(() => Invoke(Find(arg), "SendPressed")); break;
                case "release": Ui(() => Invoke(Find(arg), "SendReleased")); break;
                case "select": Ui(() => Select(Find(arg), rest)); break;
                case "slide": Ui(() => { var slider = (Slider)Find(arg); slider.Value = double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture); slider.SendDragCompleted(); }); break;
                default: Console.WriteLine(Help); break;
            }
        }

        // Android のダイアログを先に、次に DisplayAlert
        static void Answer(bool yes)
        {
            AlertDialog dialog;
            // Takes the same lock that Show uses when it lists the dialogs.
            lock (Host.Dialogs) dialog = Host.Dialogs.FirstOrDefault();
            // "yes" clicks the positive button; "no" cancels the dialog.
            if (dialog != null) { if (yes) dialog.ClickPositive(); else dialog.Cancel(); return; }
            var alert = Application.PendingAlerts.FirstOrDefault() ?? throw new InvalidOperationException("no alert");
            // An alert without an Accept button is always answered false, even for "yes".
            alert.Answer(yes && alert.Accept != null);
        }

        /// <summary>
        /// Looks up a public method with no parameters by name and throws when the element's type
        /// has none.
        /// </summary>
        static void Invoke(Element element, string method) =>
            (element.GetType().GetMethod(method, Type.EmptyTypes) ?? throw new InvalidOperationException(method + " not on " + element.GetType().Name)).Invoke(element, null);

        // ボタンはクリック、他はタップを受ける一番近い親へ
        static void Tap(Element element)
        {
            // Disabled or input-transparent elements are refused, as a user's touch would be.
            if (element is VisualElement v && (!v.IsEnabled || v.InputTransparent)) throw new InvalidOperationException("disabled");
            if (element is Button || element is ImageButton) { Invoke(element, "SendClicked"); return; }
            // Walks up from the element to the first view with a tap recognizer: "tap IdlistText"
            // reaches the label, which has none, and then idlistLayout, whose handler is
            // OndestinationButtonClicked.
            for (var e = element; e != null; e = e.Parent)
            {
                if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap) { tap.SendTapped(view); return; }
            }
            throw new InvalidOperationException("nothing to tap");
        }

        static void Select(Element element, string value)
        {
            // A value that parses as an integer is always taken as an index, so an item whose text
            // is a number cannot be chosen by text.
            bool isIndex = int.TryParse(value, out int index);
            if (element is Picker picker)
            {
                // Text that matches no item gives -1, which clears the picker's selection.
                picker.SelectedIndex = isIndex ? index : picker.ItemsSource.Cast<object>().Select(Text).ToList().IndexOf(value);
            }
            else if (element is ListView list)
            {
                var items = list.ItemsSource.Cast<object>().ToList();
                var cells = list.LogicalChildren.ToList();
                // A text is matched against the cell lines that Show prints; if it matches no
                // cell, the index is -1 and the list indexer throws, which the command loop
                // reports.
                list.SelectedItem = isIndex ? items[index] : items[cells.FindIndex(c => Lines(c).Any(l => l.Contains(value)))];
            }
            else throw new InvalidOperationException("not a picker or list");
        }

        // x:Name、ページのフィールド名、または文字で探す
        static Element Find(string key)
        {
            var page = Application.Current.MainPage;
            // Field names are collected again on every search because the main page may have
            // changed since the last command.
            NameFields(page);
            var all = Walk(page).ToList();
            // A name match wins over a text match, and the first match in tree order wins among
            // duplicates.
            return all.FirstOrDefault(e => Name(e) == key) ?? all.FirstOrDefault(e => Text(e) == key)
                ?? throw new InvalidOperationException("not on the screen: " + key);
        }

        static IEnumerable<Element> Walk(Element element)
        {
            // An invisible element hides its whole subtree, so nothing inside it can be found or
            // tapped.
            if (element is VisualElement v && !v.IsVisible) yield break;
            yield return element;
            foreach (var child in element.LogicalChildren) foreach (var e in Walk(child)) yield return e;
        }

        // 手で組んだページ (MessagePage など) は x:Name の代わりにフィールド名
        static void NameFields(Page page)
        {
            // Only non-null Element fields are kept; when two fields point to one element, the
            // first field's name is used.
            fieldNames = page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Select(f => (f.Name, Value: f.GetValue(page) as Element)).Where(f => f.Value != null)
                .GroupBy(f => f.Value).ToDictionary(g => g.Key, g => g.First().Name);
        }

        /// <summary>
        /// StyleId takes priority over the field name.
        /// </summary>
        static string Name(Element e) => e.StyleId ?? (fieldNames.TryGetValue(e, out var name) ? name : null);

        /// <summary>
        /// A picker shows its selected item's text, and a null object gives null.
        /// </summary>
        static string Text(object o) => o switch
        {
            Label l => l.Text?.Trim(), Button b => b.Text, Entry en => en.Text,
            Picker p => p.SelectedItem == null ? null : Text(p.SelectedItem),
            _ => o?.ToString()
        };

        // 一行ずつの画面の文字 (ホストが見せるもの)。タップを受けるものには (tap)
        static IEnumerable<string> Lines(Element e)
        {
            if (e is VisualElement v && !v.IsVisible) yield break;
            // The name, when present, follows the kind word, so a list cell's line can drop the
            // kind by cutting at the first space.
            string name = Name(e), n = name == null ? "" : name + " ";
            bool tap = e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
            string line = e switch
            {
                Label l when !string.IsNullOrWhiteSpace(l.Text) => "label " + n + "\"" + l.Text.Trim() + "\"",
                Entry en => "entry " + n + "[" + (en.IsPassword && !string.IsNullOrEmpty(en.Text) ? "****" : en.Text) + "] (" + en.Placeholder + ")",
                Button b => "button " + n + "\"" + b.Text + "\"" + (b.IsEnabled && !b.InputTransparent ? "" : " (disabled)"),
                ImageButton ib => "button " + n + "(" + ib.Source + ")",
                Picker p => "picker " + n + (p.Title == null ? "" : "\"" + p.Title + "\" ") + "= " + p.SelectedIndex + " of [" + string.Join(" | ", (p.ItemsSource ?? Array.Empty<object>()).Cast<object>().Select(Text)) + "]",
                Switch s => "switch " + n + (s.IsToggled ? "on" : "off"),
                Slider sl => "slider " + n + sl.Value,
                Image i when name != null || tap => "image " + n + "(" + i.Source + ")",
                ListView lv => "list " + n + (lv.SelectedItem == null ? "" : "(selected " + Text(lv.SelectedItem) + ")"),
                _ when tap => "tappable " + (name ?? Walk(e).Skip(1).Select(c => Name(c) ?? (c is Label ? Text(c) : null)).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))),
                _ => null
            };
            // Elements that take taps get "(tap)", except "tappable" lines, which already say so.
            if (line != null) yield return line + (tap && !line.StartsWith("tappable") ? " (tap)" : "");
            if (e is ListView list)
            {
                int index = 0;
                // Cells are numbered as the select command indexes them: a cell with the label
                // "Alice" prints as `0: "Alice"`.
                foreach (var cell in list.LogicalChildren) yield return "  " + index++ + ": " + string.Join(" | ", Lines(cell).Select(s => s.Substring(s.IndexOf(' ') + 1)));
                // A list's children are shown only through the cell lines above, not walked again.
                yield break;
            }
            foreach (var child in e.LogicalChildren) foreach (var l in Lines(child)) yield return l;
        }

        static void Show()
        {
            // The page tree is read on the UI thread, and the rest runs on the command thread.
            Ui(() =>
            {
                var page = Application.Current?.MainPage;
                Console.WriteLine("=== " + (page?.GetType().Name ?? "(no page)"));
                if (page != null)
                {
                    NameFields(page);
                    foreach (var line in Lines(page)) Console.WriteLine("  " + line);
                }
            });
            lock (Host.StartedActivities)
            {
                // Prints only activities started since the last dump, with the host's grant
                // setting.
                foreach (var intent in Host.StartedActivities.Skip(shownActivities)) Console.WriteLine("system dialog (" + (Host.GrantPermissions ? "allowed" : "denied") + "): " + intent);
                shownActivities = Host.StartedActivities.Count;
            }
            // Checks every permission constant against the activity and prints the granted set
            // only when it differs from the last one printed.
            var granted = string.Join(", ", typeof(Android.Manifest.Permission).GetFields().Select(f => (string)f.GetValue(null))
                .Where(p => AndroidX.Core.Content.ContextCompat.CheckSelfPermission(activity, p) == Android.Content.PM.Permission.Granted));
            if (granted != shownGranted) Console.WriteLine("permission dialog, granted: " + (shownGranted = granted));
            // Each dialog and alert line ends with the command that answers it.
            lock (Host.Dialogs) foreach (var d in Host.Dialogs) Console.WriteLine("DIALOG \"" + d.Title + "\" " + d.Message?.Replace(Environment.NewLine, " ") + " [" + d.PositiveButton + "] (alert yes|no)");
            foreach (var a in Application.PendingAlerts) Console.WriteLine("ALERT \"" + a.Title + "\" " + a.Message + " [" + a.Accept + "] [" + a.Cancel + "] (alert yes|no)");
            foreach (var n in Host.Notifications) Console.WriteLine("notification " + n.Key + ": " + n.Value);
            if (!Host.ScreenOn) Console.WriteLine("screen off (proximity)");
        }
    }
}
