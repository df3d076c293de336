/*
 * Hosts the Xamarin.Forms app as the launcher activity and runs the startup checks. OnCreate keeps
 * one live instance in ThisActivity, initializes Essentials, Forms and Material, and then loads
 * App, and later pause and resume calls are forwarded to the App's main page. On each resume,
 * DoRequestPermissions first asks for an exemption from battery optimization, and then
 * checkPermissions requests any missing runtime permissions. The results come back through
 * OnActivityResult and OnRequestPermissionsResult, which show alerts that either loop back into
 * these steps or open system settings. OnDestroy stops the dispatcher service.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content.PM;
using Android.Content;
using Android.OS;
using Android.Runtime;

using AndroidX.Media.Session;
using AndroidX.Core.Content;
using AndroidX.Core.App;

using IpRadio.Services;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Uri = Android.Net.Uri;
using Android.Views;

namespace IpRadio.Droid
{
    /// <summary>
    /// The listed configuration changes reach the activity without recreating it, and portrait is
    /// fixed, so rotation does not rerun OnCreate and its single-instance check.
    /// </summary>
    [Activity(Label = "IP500APP", Icon = "@mipmap/ip500app", Theme = "@style/splashscreen"
        , MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, ResizeableActivity = false
        , ScreenOrientation = ScreenOrientation.Portrait, NoHistory = false)]
    public class MainActivity : FormsAppCompatActivity, ActivityCompat.IOnRequestPermissionsResultCallback
    {
        /// <summary>
        /// Holds the live instance. OnCreate treats a non-null value as another instance still
        /// running, and OnDestroy clears it only when it is itself.
        /// </summary>
        public static MainActivity ThisActivity { get; set; }

        /// <summary>
        /// True while the battery and permission chain is in progress. DoRequestPermissions sets
        /// it, and it is cleared only before leaving for system settings, so the next OnResume
        /// after returning runs the checks again.
        /// </summary>
        bool isRequestPermissions = false;

        /// <summary>
        /// Request codes whose values 0 and 1 tell the battery dialog result apart from the
        /// permission request result.
        /// </summary>
        private enum ActivityRequest
        {
            IgnoreBatteryOptimization,
            RequestPermissions,
        }

        /// <summary>
        /// Forwards each received intent to OnKeyEvent subscribers with the context as sender, in
        /// place of the base class handling.
        /// </summary>
        public class MediaReceiver : MediaButtonReceiver
        {
            public event EventHandler<Intent?> OnKeyEvent;

            public override void OnReceive(Android.Content.Context? context, Intent? intent)
            {
                OnKeyEvent?.Invoke(context, intent);
            }
        }


        protected override void OnCreate(Bundle savedInstanceState)
        {
            // A second launch while an instance exists starts MainActivity again through an intent
            // and finishes this one. base.OnCreate still has to run before Finish because Android
            // requires the super call.
            if (ThisActivity != null)
            {
                StartActivity(new Intent(this, typeof(MainActivity)));
                base.OnCreate(savedInstanceState);
                Finish();
                return;
            }
            ThisActivity = this;

            // The layout resources and the action bar feature are set before base.OnCreate, and
            // SetTheme replaces the splash theme given in the attribute.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            Window.RequestFeature(WindowFeatures.ActionBar);

            SetTheme(Resource.Style.MainTheme);

            base.OnCreate(savedInstanceState);

            // Forms must be initialized before LoadApplication creates the App.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Xamarin.Forms.Forms.Init(this, savedInstanceState);
            Xamarin.Forms.FormsMaterial.Init(this, savedInstanceState);
            LoadApplication(new App());
        }

        protected override void OnDestroy()
        {
            // 次の起動がこのアクティビティを生きているものと見ないように
            if (ThisActivity == this)
            {
                ThisActivity = null;
            }
            // Sends the stop action to the foreground service when a dispatcher service is
            // registered, and the null-conditional skips the call otherwise.
            DependencyService.Get<IDispatcherService>()?.Stop();
            base.OnDestroy();
        }

        protected override void OnPause()
        {
            base.OnPause();

            // Application.Current is null until LoadApplication has run, so a pause that comes
            // earlier skips the page call.
            if (Xamarin.Forms.Application.Current != null) App.PauseMainPage();
        }

        protected override void OnResume()
        {
            base.OnResume();

            if (Xamarin.Forms.Application.Current != null) App.ResumeMainPage();

            // Each resume re-enters the permission chain, and the flag makes repeat resumes during
            // the chain return at once.
            DoRequestPermissions();
        }

        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent? e)
        {
            return base.OnKeyDown(keyCode, e);
        }

        public override bool OnKeyUp([GeneratedEnum] Keycode keyCode, KeyEvent? e)
        {
            return base.OnKeyUp(keyCode, e);
        }

        private void OpenLocationServiceSettings()
        {
            // 手動で位置情報を有効にするダイアログを表示する

            Intent intent = new Intent(Android.Provider.Settings.ActionLocationSourceSettings);
            intent.AddFlags(ActivityFlags.NewTask);
            StartActivity(intent);
            // Cleared so that when the user comes back from settings, OnResume runs the whole
            // check again.
            isRequestPermissions = false;
        }

        private void OpenAppSettings()
        {
            // 手動で、アプリケーションの設定を開く

            Intent intent = new Intent(Android.Provider.Settings.ActionApplicationDetailsSettings, Uri.Parse("package:" + this.PackageName));
            intent.AddFlags(ActivityFlags.NewTask);
            StartActivity(intent);
            // Same reset as for the location settings, so returning from app settings re-checks
            // the permissions.
            isRequestPermissions = false;
        }

        private void OpenDisableDozeDialog()
        {
            // バックグラウンド動作の制限を無視するためのダイアログを開く

            Intent intent = new Intent(Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations);
            intent.SetData(Uri.Parse("package:" + PackageName));
            // The result arrives in OnActivityResult under the IgnoreBatteryOptimization code.
            StartActivityForResult(intent, (int)ActivityRequest.IgnoreBatteryOptimization);
        }

        private void DoRequestPermissions()
        {
            if (isRequestPermissions) return;

            // DozeモードとAppStandbyをOFFにする

            isRequestPermissions = true;

            PowerManager powerManager = (PowerManager)GetSystemService(PowerService);
            // The battery exemption comes first, and runtime permissions are requested only once
            // it holds, either from here or from OnActivityResult.
            if (!powerManager.IsIgnoringBatteryOptimizations(PackageName))
            {
                OpenDisableDozeDialog();
                return;
            }

            checkPermissions(true);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent? data)
        {
            if (requestCode == (int)ActivityRequest.IgnoreBatteryOptimization)
            {
                PowerManager powerManager = (PowerManager)GetSystemService(PowerService);
                // Only a refusal that leaves the app still optimized shows the alert. Both its
                // button and cancelling it reopen the system dialog, so the user is asked until
                // they allow it, and any other outcome moves on to runtime permissions.
                if (!powerManager.IsIgnoringBatteryOptimizations(PackageName) && resultCode == Result.Canceled)
                {
                    // ダイアログで拒否した場合に、メッセージを表示して再度設定するように伝える

                    var dialog = new AlertDialog.Builder(this);
                    dialog.SetTitle(Properties.Resources.IDS_STRING_IGNORE_BATTERY_OPTIMIZE_TITLE);
                    dialog.SetMessage(Properties.Resources.IDS_STRING_IGNORE_BATTERY_OPTIMIZE_MESSAGE);
                    dialog.SetPositiveButton(Properties.Resources.IDS_STRING_IGNORE_BATTERY_OPTIMIZE_BUTTON, (sender, args) =>
                    {
                        OpenDisableDozeDialog();
                    });
                    var alert = dialog.Create();
                    alert.CancelEvent += (sender, e) =>
                    {
                        OpenDisableDozeDialog();
                    };
                    alert.Show();
                }
                else checkPermissions(true);
            }
            base.OnActivityResult(requestCode, resultCode, data);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            bool doNotShowNextTime;

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // Handles only results for this activity's own request that carry a non-empty list,
            // since Android reports an interrupted request with empty arrays.
            if (requestCode == (int)ActivityRequest.RequestPermissions && permissions.Length > 0)
            {
                doNotShowNextTime = false;
                var list = new List<string>();
                for (int i = 0; i < grantResults.Length; i++)
                {
                    if (grantResults[i] == Permission.Denied)
                    {
                        // Denied location permissions are skipped here, so refusing location alone
                        // never triggers the alert.
                        if (permissions[i] == Android.Manifest.Permission.AccessCoarseLocation || permissions[i] == Android.Manifest.Permission.AccessFineLocation) continue;
                        list.Add(permissions[i]);
                        // After a denial, a false rationale result is taken to mean the system
                        // will not prompt again. In that case the alert sends the user to app
                        // settings instead of asking again.
                        if (!ShouldShowRequestPermissionRationale(permissions[i])) doNotShowNextTime = true;
                    }
                    else
                    {
                        // A granted notification permission immediately posts a notification
                        // through INotificationService, with the app's non-localized label as the
                        // message.
                        if (permissions[i] == Android.Manifest.Permission.PostNotifications)
                        {
                            var info = Android.App.Application.Context.ApplicationInfo;
                            INotificationService notificationService = DependencyService.Get<INotificationService>();
                            notificationService.Notification(title: "", message: info.NonLocalizedLabel.ToString());
                        }
                    }
                }

                if (list.Count > 0)
                {
                    // 点けて貰っていない権限があるので、メッセージを表示して再度設定するように伝える

                    string sep = " ";

                    // Maps each denied permission to a display label, preferring its group's label
                    // so that related permissions collapse into one entry after Distinct. For
                    // example, RecordAudio reporting an UNDEFINED group is looked up as the
                    // microphone group through the table below. A failed permission lookup yields
                    // an empty label.
                    string[] names = list.Select(x =>
                            {
                                PermissionInfo info;
                                try
                                {
                                    info = PackageManager.GetPermissionInfo(x, 0);
                                }
                                catch
                                {
                                    return "";
                                }

                                if (info != null)
                                {
                                    string group = info.Group;

                                    if (group == "android.permission-group.UNDEFINED")
                                    {
                                        var replace = new Dictionary<string, string>
                                        {
                                            { Android.Manifest.Permission.RecordAudio , "android.permission-group.MICROPHONE" },
                                            { Android.Manifest.Permission.AccessCoarseLocation , "android.permission-group.LOCATION" },
                                            { Android.Manifest.Permission.AccessFineLocation , "android.permission-group.LOCATION" },
                                            { Android.Manifest.Permission.ReadPhoneState , "android.permission-group.PHONE" },
                                            { Android.Manifest.Permission.PostNotifications , "android.permission-group.NOTIFICATIONS" }
                                        };

                                        if (replace.ContainsKey(info.Name))
                                        {
                                            group = replace[info.Name];
                                        }
                                    }

                                    PermissionGroupInfo groupInfo = PackageManager.GetPermissionGroupInfo(group, 0);

                                    if (groupInfo != null)
                                    {
                                        // If even the resolved group is UNDEFINED, the
                                        // permission's own label is used and all names are joined
                                        // by new lines instead of spaces, because sep is shared by
                                        // every entry.
                                        if (groupInfo.Name != "android.permission-group.UNDEFINED") return groupInfo.LoadLabel(PackageManager) ?? "";
                                        else sep = System.Environment.NewLine;
                                    }

                                    return info.LoadLabel(PackageManager) ?? "";
                                }
                                else return "";
                            })
                        .Distinct().ToArray();

                    var dialog = new AlertDialog.Builder(this);
                    dialog.SetTitle(Properties.Resources.IDS_STRING_PERMISSION_NEEDED_TITLE);
                    // The message is the fixed text, a blank line, and then the labels, so two
                    // denied permissions from different groups show their two group labels
                    // separated by one space.
                    dialog.SetMessage(Properties.Resources.IDS_STRING_PERMISSION_NEEDED_MESSAGE + System.Environment.NewLine + System.Environment.NewLine + string.Join(sep, names));
                    // The button and cancelling the alert take the same path: app settings when
                    // the system will not ask again, and otherwise a fresh request through
                    // checkPermissions.
                    dialog.SetPositiveButton(Properties.Resources.IDS_STRING_PERMISSION_NEEDED_BUTTON, (sender, args) =>
                    {
                        if (doNotShowNextTime)
                        {
                            // 設定アプリケーションを開いて、有効にするように伝える

                            OpenAppSettings();
                        }
                        else checkPermissions(true);
                    });
                    var alert = dialog.Create();
                    alert.CancelEvent += (sender, e) =>
                    {
                        if (doNotShowNextTime)
                        {
                            // 設定アプリケーションを開いて、有効にするように伝える

                            OpenAppSettings();
                        }
                        else checkPermissions(true);
                    };
                    alert.Show();
                }
            }
        }

        /// <summary>
        /// Returns true only when every listed permission is granted. When request is true, it asks
        /// for all missing permissions in one call whose result lands in
        /// OnRequestPermissionsResult.
        /// </summary>
        private bool checkPermissions(bool request)
        {
            var permissions = new string[]
            {
                Android.Manifest.Permission.RecordAudio ,
                Android.Manifest.Permission.ModifyAudioSettings ,
                Android.Manifest.Permission.Internet ,
                Android.Manifest.Permission.Vibrate ,
                Android.Manifest.Permission.AccessCoarseLocation,
                Android.Manifest.Permission.AccessFineLocation,
                Android.Manifest.Permission.Bluetooth,
                Android.Manifest.Permission.WakeLock,
                Android.Manifest.Permission.ReadPhoneState,
                Android.Manifest.Permission.PostNotifications
            };

            List<string> list = new List<string>();
            foreach (var p in permissions)
            {
                // PostNotifications is a runtime permission only from API 33 (Tiramisu), so it is
                // left out below that level.
                if (p == Android.Manifest.Permission.PostNotifications && Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.Tiramisu) continue;
                if (ContextCompat.CheckSelfPermission(this, p) != Permission.Granted) list.Add(p);
            }

            if (list.Count > 0)
            {
                // 全ての権限が認められていないので、権限をリクエストする

                if (request) ActivityCompat.RequestPermissions(this, list.ToArray(), (int)ActivityRequest.RequestPermissions);
            }

            if (list.Count != 0) return false;

            return true;
        }

    }

}
