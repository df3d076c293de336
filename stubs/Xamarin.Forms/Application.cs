// Stand-in for Xamarin.Forms.Application: MainPage (appearing/disappearing), Resources, Properties kept in a file, pending alerts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Xamarin.Forms
{
    public class Application : Element
    {
        // MainPage になったページの大きさ
        public const double ScreenWidth = 360, ScreenHeight = 640;

        static readonly List<PendingAlert> alerts = new List<PendingAlert>();
        Page mainPage;
        internal ResourceDictionary resources;

        public Application()
        {
            Current = this;
            Properties = new ConcurrentDictionary<string, object>();
            if (File.Exists(PropertiesPath))
            {
                foreach (var item in JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(PropertiesPath)))
                {
                    Properties[item.Key] = Convert.ChangeType(item.Value[1], Type.GetType(item.Value[0]), CultureInfo.InvariantCulture);
                }
            }
        }

        public static Application Current { get; set; }

        // DisplayAlert の応答待ち (ホストやテストが Answer で答える)
        public static PendingAlert[] PendingAlerts { get { lock (alerts) return alerts.ToArray(); } }

        internal static void AddAlert(PendingAlert alert) { lock (alerts) alerts.Add(alert); }
        internal static void RemoveAlert(PendingAlert alert) { lock (alerts) alerts.Remove(alert); }

        public IDictionary<string, object> Properties { get; private set; }

        public ResourceDictionary Resources { get { return resources ??= new ResourceDictionary(); } set { resources = value; } }

        public override IEnumerable<Element> LogicalChildren => mainPage == null ? Array.Empty<Element>() : new Element[] { mainPage };

        /// <summary>
        /// Setting it here raises Disappearing on the old page, then Appearing and a 360 by 640
        /// size on the new one; in Xamarin.Forms the platform does this when the page is shown or
        /// hidden.
        /// </summary>
        public Page MainPage
        {
            get { return mainPage; }
            set
            {
                if (mainPage == value) return;
                mainPage?.SendDisappearing();
                mainPage = value;
                if (value == null) return;
                SetChild(value);
                value.SendAppearing();
                value.SetSize(ScreenWidth, ScreenHeight);
            }
        }

        static string PropertiesPath => Path.Combine(FileSystem.AppDataDirectory, "PropertyStore.json");

        /// <summary>
        /// Writes synchronously; each value keeps its type name and invariant text, so only types
        /// Convert.ChangeType can rebuild are restored by the next constructor.
        /// </summary>
        public Task SavePropertiesAsync()
        {
            var store = Properties.Where(p => p.Value != null).ToDictionary(p => p.Key, p => new[] { p.Value.GetType().FullName, Convert.ToString(p.Value, CultureInfo.InvariantCulture) });
            lock (alerts)
            {
                File.WriteAllText(PropertiesPath, JsonSerializer.Serialize(store));
            }
            return Task.CompletedTask;
        }

        protected virtual void OnStart() { }
        protected virtual void OnSleep() { }
        protected virtual void OnResume() { }

        // プラットフォーム (Android の代役) から呼ぶ
        public void SendStart() => OnStart();
        public void SendSleep() => OnSleep();
        public void SendResume() => OnResume();
    }

    public class PendingAlert
    {
        readonly TaskCompletionSource<bool> answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal PendingAlert(Page page, string title, string message, string accept, string cancel)
        {
            Page = page; Title = title; Message = message; Accept = accept; Cancel = cancel;
        }

        public Page Page { get; private set; }
        public string Title { get; private set; }
        public string Message { get; private set; }
        public string Accept { get; private set; }
        public string Cancel { get; private set; }
        public Task<bool> Task => answer.Task;

        // true: Accept ボタン, false: Cancel ボタン
        public void Answer(bool accept)
        {
            Application.RemoveAlert(this);
            answer.TrySetResult(accept);
        }
    }
}
