/*
 * Feeds GPS position data into the main form from one of two sources chosen by MF.GPSID. In native
 * mode the Gps driver wrapper raises state and location events, which are marshalled onto this
 * never-shown form's thread and turned into a GGA-style sentence; in serial mode a background
 * thread reads NMEA lines from a COM port and parses GGA sentences. Both paths write the same MF
 * fields: latitude and longitude text, signed ddmm.mmmm numbers, fix quality, altitudes and a
 * short status string. While MF.GPSLogging is on and a log stream exists, each sentence with a fix
 * is also appended to that log. Start opens the chosen source, and RequestStop or Stop ends it.
 */
#define debug_path_log
using System;
using System.Windows.Forms;
using System.Threading;
using System.IO.Ports;

using System.Globalization;
using Microsoft.WindowsMobile.Samples.Location;

namespace PrismPPC
{
    public class TGPSThread : Form
    {
        // Отделяемый поток чтения данных
        // About Native GPS:  http://msdn.microsoft.com/en-us/library/aa510634.aspx
        public Thread GPSThrd = null;
        /// <summary>
        /// Static, so the port is shared by every instance; it is created on the first serial Start
        /// and reused afterwards, keeping the port name and baud rate it was created with.
        /// </summary>
        public static SerialPort SerialComPort;
        private static string ComPort;
        private static int BaudRate;
        private byte[] buffer = new byte[100];

        private MainForm MF;
        private EventHandler updateDataHandler;

        private GpsDeviceState device = null;
        private GpsPosition position = null;
        Gps gps;

        /// <summary>
        /// Static stop flag polled by Execute; Start clears it and RequestStop sets it.
        /// </summary>
        private static bool _terminated = false;
        // Делегат для обработки получения GPS-строки
        public delegate void DataReceivedEventHandler(string data, string Lat, string Lon);

        /// <summary>
        /// Last line read from the serial port, kept in a static field.
        /// </summary>
        public static string m_readed = "";

        string[] Words;
        /// <summary>
        /// Two format providers, provider for the serial reader and provider2 for UpdateData, each
        /// forcing '.' as the decimal separator so NMEA numbers parse and print the same under any
        /// device culture.
        /// </summary>
        NumberFormatInfo provider2 = new NumberFormatInfo();
        NumberFormatInfo provider = new NumberFormatInfo();

        public TGPSThread(string port, int baud,MainForm mf)
        {
            ComPort = port;
            BaudRate = baud;
            MF = mf;

            // The driver wrapper is created in both modes, but Start opens it only when MF.GPSID
            // is set.
            gps = new Gps();
            updateDataHandler = new EventHandler(UpdateData);

            // подписываемся на событие изменения состояния GPS
            gps.DeviceStateChanged += new DeviceStateChangedEventHandler(gps_DeviceStateChanged);
            // подписываемся на событие получения новой информации с GPS
            gps.LocationChanged += new LocationChangedEventHandler(gps_LocationChanged);
            // The form is never shown; its handle lets the driver's events Invoke onto this thread.
            CreateHandle();
        }

        protected void gps_LocationChanged(object sender, LocationChangedEventArgs args)
        {
            // The position is stored and UpdateData runs through Invoke, which blocks the driver's
            // event thread until the form's thread has built and logged the sentence.
            position = args.Position;
            Invoke(updateDataHandler);
        }

        private void gps_DeviceStateChanged(object sender, DeviceStateChangedEventArgs args)
        {
            // A state change also reruns UpdateData, which republishes the last stored position.
            device = args.DeviceState;
            Invoke(updateDataHandler);
        }

        private void UpdateData(object sender, EventArgs args)
        {
            provider2.NumberDecimalSeparator = ".";
            provider2.NumberGroupSeparator = " ";
            // Nothing is published until the driver is open and a first position has arrived.
            if (gps.Opened)
            {
                string gga = "$GPGGA,";
                string satellitesinview = "";
                bool nofix= false;
                if (position != null)
                {
                    // Without a valid fix time the UTC clock is used with tenths of a second
                    // appended, e.g. 12:34:56.789 gives 123456.7.
                    if (position.TimeValid)
                        gga += position.Time.ToString("HHmmss");
                    else
                        gga += DateTime.UtcNow.ToString("HHmmss.") + (DateTime.UtcNow.Millisecond / 100).ToString();
                    
                    gga += ",";
                            
                    float altitude;
                    double minutes,lat;
                    string coordinate;
                    string dir;
                    // If the latitude is not valid, MF.GPSLat and MF.GPSLatNum keep their previous
                    // values and only the no-fix flag is set; longitude below works the same way.
                    if (position.LatitudeValid)
                    {
                        lat = position.Latitude;
                        if (lat < 0)
                            dir = "S";
                        else
                            dir = "N";
                        lat = Math.Abs(lat);
                        // Decimal degrees become NMEA degrees and minutes: -33.5 gives dir S,
                        // minutes 30.0, coordinate "3330.00000000", MF.GPSLat "3330.00000000S" and
                        // MF.GPSLatNum -3330, the same signed ddmm.mmmm form the serial parser
                        // stores.
                        minutes = (lat - (int)(lat)) * 60;
                        coordinate = ((int)(lat)).ToString("00");
                        coordinate += minutes.ToString("00.00000000", provider2);
                        gga += coordinate + ","+ dir;
                        MF.GPSLat = coordinate+dir;
                        MF.GPSLatNum=(int)(lat)*100+minutes;
                        if (dir != "N")
                            MF.GPSLatNum *= -1;
                   }
                    else
                        nofix = true;

                    gga += ",";
                    if (position.LongitudeValid)
                    {
                        lat = position.Longitude;
                        if (lat < 0)
                            dir = "W";
                        else
                            dir = "E";
                        lat = Math.Abs(lat);
                        minutes = (lat - (int)(lat)) * 60;
                        // Longitude pads degrees to three digits, so 151.25 gives
                        // "15115.00000000", dir E and MF.GPSLonNum 15115.
                        coordinate = ((int)(lat)).ToString("000");
                        coordinate += minutes.ToString("00.00000000", provider2);
                        gga += coordinate + "," + dir; 
                        MF.GPSLon = coordinate + dir;
                        MF.GPSLonNum = (int)(lat) * 100 + minutes;
                        if (dir != "E")
                            MF.GPSLonNum *= -1;
                    }
                    else
                        nofix = true;
                    gga += ",";
                    // In this mode the fix quality is always 7, both in MF.GPS_Quality and in the
                    // sentence's quality field.
                    MF.GPS_Quality = 7; //cell phone GPS
                    gga += "7";
                    gga += ",";
 
                    // The satellite count is used only when all three satellite validity flags are
                    // set; otherwise "0" is written.
                    if (position.SatellitesInSolutionValid&& position.SatellitesInViewValid&& position.SatelliteCountValid)
                    {
                        satellitesinview = position.SatelliteCount.ToString();
                    }
                    else
                        satellitesinview = "0";
                    gga += satellitesinview;
                    gga += ",";
                    if (position.HorizontalDilutionOfPrecisionValid)
                    {
                        gga += position.HorizontalDilutionOfPrecision.ToString("0.0", provider2);
                    }
                    else
                        gga += "0.0";
                            gga += ",";
                    if (position.SeaLevelAltitudeValid)
                    {
                        altitude=position.SeaLevelAltitude;
                        MF.GPS_Z = altitude;
                        gga += altitude.ToString("0.0", provider2);
                    }
                    else
                    {
                        gga += "0.0";
                       MF.GPS_Z = 0;
                    }

                        // GPS_Zgeoid is the ellipsoid altitude minus GPS_Z, or 0 when the
                        // ellipsoid altitude is not valid; if only the ellipsoid height is valid,
                        // GPS_Z is 0 and the result is the whole ellipsoid height.
                        gga += ",M,";
                        if (position.EllipsoidAltitudeValid)
                       MF.GPS_Zgeoid = position.EllipsoidAltitude-MF.GPS_Z;
                       else
                       MF.GPS_Zgeoid = 0;
                    gga += MF.GPS_Zgeoid.ToString("0.0", provider2);
                    gga += ",M,";

                    // Empty age and station-ID fields follow, then the literal "*00" in the
                    // checksum position and a newline, after which WriteLine adds its own line
                    // ending.
                    gga += ",";
                    gga += ""; //ID
                    gga += "*00"; //Checksum

                    gga += "\n";

                    // Without a latitude or longitude fix nothing is logged and the status string
                    // reports the pause.
                    if (nofix)
                        MF.GPSShortString = "No Fix - Logging Paused";
                    else
                    {
                        MF.GPSShortString = MF.GPSLat+" " + MF.GPSLon+" -Sat("+ satellitesinview+")";
                        if (MF.GPSLogging && MF.GPSLogStream != null)
                        {
                            MF.GPSLogStream.WriteLine(gga);
                            MF.GPSLogStream.Flush();
                        }
                    }
                }
            }
        }

        public void Start()
        {
            _terminated = false;
            // Native mode only opens the driver; serial mode starts a reader thread unless one is
            // already alive, because a finished thread cannot be restarted.
            if (MF.GPSID)
            {
                if (!gps.Opened)
                    gps.Open();
            }
            else
            {
                // A new thread is created only when none runs; a thread that has already run
                // cannot be started again, so a finished one is replaced.
                if (GPSThrd == null || !GPSThrd.IsAlive)
                {
                    if (SerialComPort == null)
                    {
                        SerialComPort = new SerialPort(ComPort);
                        SerialComPort.BaudRate = BaudRate;
                        // A 50 ms read timeout makes ReadLine in Execute throw when no data
                        // arrives, so the loop regularly returns to check the stop flag.
                        SerialComPort.ReadTimeout = 50;
                    }

                    if (!SerialComPort.IsOpen)
                    {
                        try
                        {
                            SerialComPort.Open();
                        }
                        catch (Exception)
                        {
                            // When the port cannot be opened, the user is told, GPS is switched
                            // off in the main form and no thread is started.
                            MessageBox.Show("Can't establish a connection to the GPS receiver! Please check your serial port settings and try again.",
                                "PrismMobile", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                            MF.GPSEnabled = false;
                            return;
                        }
                    }

                    GPSThrd = new Thread(Execute);
                    // Runs at AboveNormal priority until Lower drops it to Lowest.
                    GPSThrd.Priority = ThreadPriority.AboveNormal;
                    GPSThrd.Start();
                }
            }
        }

        public void Lower()
        {
            if (GPSThrd != null)
                GPSThrd.Priority = ThreadPriority.Lowest;
        }

        public void RequestStop()
        {
            // Only sets the flag; the reader exits after its current read and sleep, and the port
            // stays open until Stop closes it.
            _terminated = true;
        }

        public void Stop()
        {
            if (MF.GPSID)
            {
                if (gps.Opened)
                    gps.Close();
            }
            else
            {
                if (GPSThrd != null)
                {
                    // Serial mode aborts the thread instead of waiting for the flag, then closes
                    // the shared port; a later Start reopens it.
                    GPSThrd.Abort();
                    GPSThrd = null;
                }
                SerialComPort.Close();
            }
        }

        public void Execute()
        {
            provider.NumberDecimalSeparator = ".";
            provider.NumberGroupSeparator = " ";

            while (!_terminated)
            {
                if (SerialComPort.IsOpen)
                {
                    try
                    {
                        m_readed = SerialComPort.ReadLine();
                        if (m_readed.Length > 0)
                        {
                            Words = m_readed.Split(',');
                            // Only GGA sentences from the GP, GN and GL talkers are parsed; every
                            // other line is ignored.
                            if ((Words[0] == "$GPGGA")||(Words[0] == "$GNGGA")||(Words[0] == "$GLGGA"))
                            {
                               MF.GPSString = m_readed;
                                // Fields 2 to 5 are latitude, N/S, longitude and E/W in ddmm.mmmm
                                // form, e.g. "4807.5,N" gives MF.GPSLat "48.07500°N" and
                                // MF.GPSLatNum 4807.5; an empty field sets that axis to "0" and 0.
                                if (Words.Length > 2 && Words[2] != null && Words[2] != "")
                                {
                                    MF.GPSLat = GPSLatLonToShortStr(Words[2])+Words[3];
                                    MF.GPSLatNum = Convert.ToDouble(Words[2],provider);
                                    if (Words[3] != "N")
                                        MF.GPSLatNum *= -1;
                                }
                                else
                                { MF.GPSLat = "0"; MF.GPSLatNum = 0; }
                                if (Words.Length > 4 &&  Words[4] != null && Words[4] != "")
                                {
                                    MF.GPSLon = GPSLatLonToShortStr(Words[4]) + Words[5];
                                    MF.GPSLonNum = Convert.ToDouble(Words[4],provider);
                                    if (Words[5] != "E")
                                        MF.GPSLonNum *= -1;
                                }
                                else
                                { MF.GPSLon = "0"; MF.GPSLonNum = 0; }

                                // Field 6 is fix quality, 9 altitude and 11 geoid separation;
                                // missing altitudes become 0, while a missing quality keeps its
                                // previous value.
                                if (Words.Length > 6 && Words[6] != null && Words[6] != "")
                                    MF.GPS_Quality = Convert.ToInt32(Words[6],provider);
                                if (Words.Length > 9 && Words[9] != null && Words[9] != "")
                                    MF.GPS_Z = Convert.ToDouble(Words[9], provider);
                                else
                                    MF.GPS_Z = 0;
                                if (Words.Length > 11 && Words[11] != null && Words[11] != "")
                                    MF.GPS_Zgeoid = Convert.ToDouble(Words[11], provider);
                                else
                                    MF.GPS_Zgeoid = 0;

                                // Quality "0" means no fix, so nothing is logged; any other value
                                // logs the raw line and shows field 7, the satellite count, in the
                                // status string.
                                if (Words.Length > 6 && Words[6] == "0")
                                    MF.GPSShortString = "No Fix - Logging Paused";
                                else
                                {
                                    MF.GPSShortString = MF.GPSLat + " " + MF.GPSLon + " Sat(" + Words[7] + ")";
                                    if (MF.GPSLogging && MF.GPSLogStream!=null )
                                   {
                                        MF.GPSLogStream.WriteLine(m_readed);
                                       MF.GPSLogStream.Flush();
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // Any exception from reading or parsing, including the read timeout, is
                    // swallowed by the catch above and the line is dropped; the loop then sleeps
                    // 50 ms before the next read.
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Converts an NMEA ddmm.mmmm value to degrees, minutes and seconds, taking seconds from
        /// the fractional minutes: "4807.038" gives 48°, 07' and 0.038*60 = 2.28, so
        /// "48°07'02.28''"; the sign is dropped.
        /// </summary>
        public string GPSLatLonToStr(string s)
        {
            double tmp;
            double lat = Math.Abs(Convert.ToDouble(s, provider));
            string tmpstr = "";
            if (lat / 100 < 10) tmpstr = "0";
            tmpstr += ((int)(lat / 100)).ToString() + "°";
            if (lat - 100 * (int)(lat / 100) < 10)
                tmpstr += "0";
            tmpstr += ((int)(lat - 100 * (int)(lat / 100))).ToString() + "'";
            tmp = (lat - (int)(lat)) * 60;
            if (tmp < 10)
                tmpstr += "0";
            tmpstr += tmp.ToString("F") + "''";
            return tmpstr;
        }

        /// <summary>
        /// Returns whole degrees, a dot, then the minutes times 1000, truncated and zero-padded to
        /// five digits, plus a degree sign: "4807.5" gives l = 7500 and "48.07500°", so the digits
        /// after the dot are minutes, not decimal degrees; the sign is dropped.
        /// </summary>
        public string GPSLatLonToShortStr(string s)
        {
            double lat;
            string tmpstr = "";
            lat = Math.Abs(Convert.ToDouble(s,provider));
            tmpstr += ((int)(lat / 100)).ToString()+ '.';
            long l = (long)(((lat - 100 * (int)(lat / 100)))*1000);
            if (l < 10000) tmpstr += "0";
            if (l < 1000) tmpstr += "0";
            if (l < 100) tmpstr += "0";
            if (l < 10) tmpstr += "0";
            tmpstr += l.ToString() + "°";
            return tmpstr;
        }
    
    }
}
