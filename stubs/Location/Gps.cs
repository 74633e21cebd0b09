// Stand-in for Microsoft.WindowsMobile.Samples.Location, the wrapper of the Windows Mobile GPS
// Intermediate Driver. Only the members the acquisition program calls. Positions come from NMEA
// GGA sentences read line by line from the terminal or file named by the environment variable
// GPSID_NMEA_SOURCE.
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Microsoft.WindowsMobile.Samples.Location
{
    public delegate void LocationChangedEventHandler(object sender, LocationChangedEventArgs args);
    public delegate void DeviceStateChangedEventHandler(object sender, DeviceStateChangedEventArgs args);

    public class LocationChangedEventArgs : EventArgs
    {
        public LocationChangedEventArgs(GpsPosition p) { Position = p; }
        public GpsPosition Position;
    }

    public class DeviceStateChangedEventArgs : EventArgs
    {
        public DeviceStateChangedEventArgs(GpsDeviceState s) { DeviceState = s; }
        public GpsDeviceState DeviceState;
    }

    public class GpsDeviceState
    {
        /// <summary>
        /// The library fills FriendlyName with the driver's device name; this stub stores the NMEA
        /// source path instead, which is null when the variable is unset.
        /// </summary>
        public GpsDeviceState(string source) { FriendlyName = source; }
        public string FriendlyName;
    }

    public class GpsPosition
    {
        public DateTime Time;
        public double Latitude, Longitude;
        public int SatelliteCount;
        public float HorizontalDilutionOfPrecision, SeaLevelAltitude, EllipsoidAltitude;
        public bool TimeValid, LatitudeValid, LongitudeValid, SatellitesInSolutionValid, SatellitesInViewValid,
            SatelliteCountValid, HorizontalDilutionOfPrecisionValid, SeaLevelAltitudeValid, EllipsoidAltitudeValid;

        // GGA: $xxGGA,hhmmss.ss,ddmm.mmmm,N,dddmm.mmmm,E,quality,sats,hdop,alt,M,geoid,M,...
        public static GpsPosition FromGga(string line)
        {
            string[] w = line.Split('*')[0].Split(',');
            if (w.Length < 12 || !w[0].EndsWith("GGA")) return null;
            GpsPosition p = new GpsPosition();
            IFormatProvider inv = CultureInfo.InvariantCulture;
            p.TimeValid = DateTime.TryParseExact(w[1].Split('.')[0], "HHmmss", inv, DateTimeStyles.AssumeUniversal, out p.Time);
            bool fix = w[6] != "" && w[6] != "0";
            p.LatitudeValid = fix && Degrees(w[2], w[3] == "S", out p.Latitude);
            p.LongitudeValid = fix && Degrees(w[4], w[5] == "W", out p.Longitude);
            // The library sets these three flags from separate driver fields; this stub sets all
            // three from the one GGA satellite count.
            p.SatelliteCountValid = p.SatellitesInViewValid = p.SatellitesInSolutionValid = int.TryParse(w[7], out p.SatelliteCount);
            p.HorizontalDilutionOfPrecisionValid = float.TryParse(w[8], NumberStyles.Float, inv, out p.HorizontalDilutionOfPrecision);
            p.SeaLevelAltitudeValid = float.TryParse(w[9], NumberStyles.Float, inv, out p.SeaLevelAltitude);
            float geoid;
            p.EllipsoidAltitudeValid = p.SeaLevelAltitudeValid && float.TryParse(w[11], NumberStyles.Float, inv, out geoid);
            if (p.EllipsoidAltitudeValid) p.EllipsoidAltitude = p.SeaLevelAltitude + float.Parse(w[11], inv);
            return p;
        }

        // ddmm.mmmm to signed decimal degrees.
        static bool Degrees(string s, bool negative, out double deg)
        {
            double v;
            deg = 0;
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return false;
            deg = (int)(v / 100) + (v - 100 * (int)(v / 100)) / 60;
            if (negative) deg = -deg;
            return true;
        }
    }

    public class Gps
    {
        public event LocationChangedEventHandler LocationChanged;
        public event DeviceStateChangedEventHandler DeviceStateChanged;
        private volatile bool opened;
        private Thread reader;

        public bool Opened { get { return opened; } }

        public void Open()
        {
            string source = Environment.GetEnvironmentVariable("GPSID_NMEA_SOURCE");
            opened = true;
            if (DeviceStateChanged != null) DeviceStateChanged(this, new DeviceStateChangedEventArgs(new GpsDeviceState(source)));
            if (string.IsNullOrEmpty(source)) return;
            reader = new Thread(delegate () { Read(source); });
            reader.IsBackground = true;
            reader.Start();
        }

        public void Close()
        {
            // In the library, Close also stops its thread and releases the driver; here it only
            // clears the flag, and the reader ends after its current line or pause.
            opened = false;
        }

        private void Read(string source)
        {
            try
            {
                using (StreamReader sr = new StreamReader(new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    while (opened)
                    {
                        string line = sr.ReadLine();
                        if (line == null) { Thread.Sleep(100); continue; }
                        GpsPosition p = GpsPosition.FromGga(line.Trim());
                        if (p != null && opened && LocationChanged != null) LocationChanged(this, new LocationChangedEventArgs(p));
                    }
            }
            catch (IOException)
            {
            }
        }
    }
}
