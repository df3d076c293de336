/*
 * Reads the device position through Xamarin.Essentials Geolocation and turns each fix into an NMEA
 * $GPRMC sentence ending in CR LF. The object keeps the previous fix and the last sentence it
 * produced. The previous fix feeds the bearing field, and the last sentence is what getLocator
 * returns when no new fix can be read. The bearing comes from CalculateBearing, which uses
 * GetMeridionalPartLatRad and the degree and radian helpers.
 */
using Xamarin.Essentials;
using System;
using System.Collections.Generic;
using System.Globalization;

using System.Threading.Tasks;
using CyviLix;

namespace IpRadio.Dispatcher
{
    public class CGps
    {
        public enum Type
        {
            Normal, Ptt, Emergency
        }

        private Location prevLocation;
        private DateTime LastUpdate = DateTime.Now;
        private string prevNmeaMessage = string.Empty;

        public CGps()
        {
        }
        private static string getChecksum(string sentence)
        {
            // XOR of every character after '$' and before '*', printed as two upper-case hex
            // digits. For "$AB*" it is 0x41 ^ 0x42 = 0x03, giving "03".
            int checksum = System.Convert.ToByte(sentence[sentence.IndexOf('$') + 1]);


            for (int i = sentence.IndexOf('$') + 2; i < sentence.IndexOf('*'); i++)
            {
                checksum ^= System.Convert.ToByte(sentence[i]);
            }

            return checksum.ToString("X2");
        }
        private static bool CmpZeroD(double value)
        {
            bool ret = false;
            // Values strictly between -0.000001 and 0.000001 count as zero. The bearing code uses
            // this in place of exact equality for its differences.
            if (-0.000001 < value && value < 0.000001)
            {
                ret = true;
            }
            return ret;
        }
        public static double ToRadian(double degree)
        {
            return degree * Math.PI / 180;
        }
        public static double ToDegree(double radian)
        {
            return (radian * 180) / Math.PI;
        }
        public static double GetMeridionalPartLatRad(double latDeg, double latRad)
        {
            double ret = 0;
            // A latitude of -90 gets a fixed value because the tangent term below would be tan(0)
            // = 0 there, and its logarithm would be undefined.
            if (CmpZeroD(latDeg - (-(90))))
            {
                ret = -1666.6666666666667;
            }
            else
            {
                double m5556 = 7915.70450;
                double a60 = 22.94480;
                ret = (m5556 * Math.Log10(Math.Tan(Math.PI / 4 + latRad / 2)) - a60 * Math.Sin(latRad)) / 60.0;
            }
            return ret;
        }
        private static double CalculateBearing(Location startLocation, Location endLocation)
        {
            double latitude1 = startLocation.Latitude;
            double longitude1 = startLocation.Longitude;
            double latitude2 = endLocation.Latitude;
            double longitude2 = endLocation.Longitude;
            double bear = 0;
            double slat = latitude1;
            double dlat = latitude2;
            double latDiff = Math.Abs(latitude2 - latitude1);
            double dlon = longitude2 - longitude1;
            // dlon is wrapped into -180..180 so the bearing follows the shorter way round. From
            // longitude 170 to -170 the difference is -340, which becomes +20, eastward.
            if (dlon > 180)
            {
                dlon = dlon - 360;
            }
            else if (dlon < -180)
            {
                dlon = dlon + 360;
            }
            // Identical points give 0. Points on the same latitude give 90 heading east or 270
            // heading west, so the arctangent below is only reached with a nonzero latitude
            // difference.
            if (CmpZeroD(latDiff) && CmpZeroD(dlon))
            {
                bear = 0;
            }
            else if (CmpZeroD(latDiff))
            {
                if (CmpZeroD(dlon) || dlon > 0)
                {
                    bear = 90;
                }
                else
                {
                    bear = 270;
                }
            }
            else
            {
                double mw = GetMeridionalPartLatRad(slat, ToRadian(slat));

                double mp = GetMeridionalPartLatRad(dlat, ToRadian(dlat));
                double meridionalDiff = mp - mw;
                double thx = ToDegree(Math.Atan(ToRadian(dlon) / ToRadian(meridionalDiff)));

                // The arctangent only yields -90..90, so the quadrant is rebuilt from the signs.
                // North-east keeps |thx|, north-west uses 360-|thx|, south-east uses 180-|thx| and
                // south-west uses 180+|thx|.
                if ((meridionalDiff > 0 || CmpZeroD(meridionalDiff)) && (dlon > 0 || CmpZeroD(dlon)))
                {
                    bear = Math.Abs(thx);
                }
                else if ((meridionalDiff > 0 || CmpZeroD(meridionalDiff)) && dlon < 0)
                {
                    bear = 360.0 - Math.Abs(thx);
                }
                else if (meridionalDiff < 0 && (dlon > 0 || CmpZeroD(dlon)))
                {
                    bear = 180.0 - Math.Abs(thx);
                }
                else if (meridionalDiff < 0 && dlon < 0)
                {
                    bear = 180.0 + Math.Abs(thx);
                }
            }
            return bear;
        }

        public async Task<string> getLocator(int minutes, int seconds, int maxIntervalSeconds, System.Threading.CancellationToken cancellationToken)
        {
            string nmeaMessage = null;
            {
                try
                {
                    var request = new GeolocationRequest(GeolocationAccuracy.High);
                    // The TimeSpan arguments are days, hours, minutes, seconds and milliseconds,
                    // so minutes 1 and seconds 30 allow ninety seconds for the fix.
                    request.Timeout = new TimeSpan(0, 0, minutes, seconds, 0);

                    Location location = await Geolocation.GetLocationAsync(request, cancellationToken);
                    if (location == null)
                    {
                        // With no fix, the previous sentence is returned unchanged; this is an
                        // empty string until a first sentence has been built.
                        return prevNmeaMessage;
                    }

                    // Set Previous LOc
                    if (prevLocation == null)
                    {
                        // On the first fix the previous location equals the current one, so the
                        // bearing works out to 0.
                        prevLocation = new Location(location);
                    }

                    List<string> sentenceElements = new List<string>(13);
                    //check GPS
                    sentenceElements.Add("$GPRMC");
                    // time
                    DateTimeOffset utcTime = location.Timestamp;
                    sentenceElements.Add(utcTime.ToString("HHmmss.00"));
                    // data status
                    sentenceElements.Add("A");

                    // lat
                    double latitudeDegree = Math.Floor(Math.Abs(location.Latitude));
                    double latitudeMinutes = (Math.Abs(location.Latitude) - latitudeDegree) * 60;
                    // Written as degrees and decimal minutes: latitude 35.5 becomes 35 and 30.0,
                    // giving "3530.000000" followed by "N". Longitude uses three degree digits.
                    sentenceElements.Add(latitudeDegree.ToString("00") + latitudeMinutes.ToString("00.000000", CultureInfo.InvariantCulture));
                    sentenceElements.Add(location.Latitude < 0 ? "S" : "N");
                    // lon
                    double longitudeDegree = Math.Floor(Math.Abs(location.Longitude));
                    double longitudeMinutes = (Math.Abs(location.Longitude) - longitudeDegree) * 60;
                    sentenceElements.Add(longitudeDegree.ToString("000") + longitudeMinutes.ToString("00.000000", CultureInfo.InvariantCulture));
                    sentenceElements.Add(location.Longitude < 0 ? "W" : "E");

                    // speed
                    double speed;
                    // Speed is in metres per second, taken as 0 when unknown, and converted to
                    // knots. For example, 5 m/s gives 18000/1852 ≈ 9.72, written "009.7".
                    double knotSpeed = (location.Speed ?? 0) * 3600 / 1852;
                    if (knotSpeed < 0)
                    {
                        speed = 0.0;
                        sentenceElements.Add(speed.ToString("000.0", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        speed = knotSpeed;
                        sentenceElements.Add(speed.ToString("000.0", CultureInfo.InvariantCulture));
                    }

                    // bearing
                    double bearing = CalculateBearing(prevLocation, location);
                    sentenceElements.Add(bearing.ToString("000.0", CultureInfo.InvariantCulture));

                    // date
                    sentenceElements.Add(utcTime.ToString("ddMMyy"));

                    // auto positioning ind
                    sentenceElements.Add("");        // mode 
                    // The empty fields and the trailing "A*" leave '*' as the last character.
                    // getChecksum therefore covers the whole joined string, and its hex digits
                    // follow the '*' directly.
                    sentenceElements.Add("");    // terminator
                    sentenceElements.Add("A*");
                    nmeaMessage = string.Join(",", sentenceElements);
                    nmeaMessage = nmeaMessage + getChecksum(nmeaMessage);
                    nmeaMessage += "\r\n";

                    prevNmeaMessage = nmeaMessage;

                    // preserve current location
                    prevLocation = location;
                }
                catch (FeatureNotSupportedException fnsEx)
                {
                    // Every failure, whether the feature is unsupported, disabled or denied, or
                    // any other exception occurs, is logged and answered with the previous
                    // sentence instead of rethrowing.
                    DBG.MSG("{0}\n", fnsEx.Message);
                    nmeaMessage = prevNmeaMessage;
                }
                catch (FeatureNotEnabledException fneEx)
                {
                    DBG.MSG("{0}\n", fneEx.Message);
                    nmeaMessage = prevNmeaMessage;
                }
                catch (PermissionException pEx)
                {
                    DBG.MSG("{0}\n", pEx.Message);
                    nmeaMessage = prevNmeaMessage;
                }
                catch (Exception ex)
                {
                    DBG.MSG("{0}\n", ex.Message);
                    nmeaMessage = prevNmeaMessage;
                }
            }

            return nmeaMessage;
        }
    }
}
