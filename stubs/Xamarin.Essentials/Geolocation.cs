// Stand-in for Xamarin.Essentials.Geolocation: the position comes from Geolocation.Source (set by the Android stand-in).
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum GeolocationAccuracy { Default, Lowest, Low, Medium, High, Best }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy) { DesiredAccuracy = accuracy; }
        public GeolocationAccuracy DesiredAccuracy { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public class Location
    {
        public Location(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; Timestamp = DateTimeOffset.UtcNow; }
        public Location(Location point) { Latitude = point.Latitude; Longitude = point.Longitude; Speed = point.Speed; Timestamp = point.Timestamp; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Speed { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    public static class Geolocation
    {
        // 位置の供給元 (null なら位置なし)
        public static Func<Location> Source { get; set; }

        /// <summary>
        /// The request's accuracy and timeout are ignored here; Xamarin.Essentials uses them to
        /// query the device.
        /// </summary>
        public static Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();
            return Task.FromResult(Source?.Invoke());
        }
    }
}
