/*
 * Answers permission and location queries for the app. IsLocationEnabled is true only when the GPS
 * provider is on and fine location is granted. Permissions returns an empty list, and Check always
 * resolves to true.
 */
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Android.Locations;
using IpRadio.Droid;
using IpRadio.Services;
using System.Threading.Tasks;


[assembly: Xamarin.Forms.Dependency(typeof(Dalbeza.Droid.PermissionUtils))]
namespace Dalbeza.Droid
{
    class PermissionUtils : IPermissionUtils
    {
        static Context context = global::Android.App.Application.Context;
        public string[] Permissions()
            {
            return new string[0];
            }

        public bool IsLocationEnabled()
        {
            bool isPermission = false;
            LocationManager lm = (LocationManager)context.GetSystemService(Context.LocationService);
            // A device with only network location switched on reports false, because only the GPS
            // provider is checked.
            if(lm.IsProviderEnabled (LocationManager.GpsProvider))
            {
                // The permission is checked only once GPS is on, so both conditions must hold for
                // true.
                var result = ContextCompat.CheckSelfPermission(context, global::Android.Manifest.Permission.AccessFineLocation);
                if (result == Android.Content.PM.Permission.Granted)
                {
                    isPermission = true;
                }
            }

                return isPermission;
            }

        public Task<bool> Check(string permission)
            {
            return Task.FromResult(true);
            }
        }
}
