extern alias acq;
using System;
using System.Diagnostics;
using System.IO;
using acq::PrismPPC;
using Xunit;

namespace Tests
{
	public class GpsTests
	{
		static MainForm Main()
		{
			MainForm mf = (MainForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainForm));
			mf.GPSLogging = false;
			return mf;
		}

		[Fact]
		public void BuiltInGpsPositionReachesMainForm()
		{
			string file = Path.GetTempFileName() + ".nmea";
			File.WriteAllText(file, "$GPGGA,101500.00,3345.12000,S,15112.60000,E,1,07,1.1,20.5,M,21.0,M,,*00\r\n");
			Environment.SetEnvironmentVariable("GPSID_NMEA_SOURCE", file);
			MainForm mf = Main();
			mf.GPSID = true;
			TGPSThread g = new TGPSThread("", 4800, mf);
			g.Start();
			Assert.True(Gui.Wait(delegate { return mf.GPSLatNum != 0; }, 10));
			g.RequestStop();
			g.Stop();
			// Degrees and minutes as the serial path keeps them, south and west negative.
			Assert.Equal(-3345.12, mf.GPSLatNum, 3);
			Assert.Equal(15112.6, mf.GPSLonNum, 3);
			Assert.Equal(7, mf.GPS_Quality);
			Assert.Equal(20.5, mf.GPS_Z, 3);
			Assert.Equal(21.0, mf.GPS_Zgeoid, 3);
		}

		[Fact]
		public void NoFixSentenceShowsNoPosition()
		{
			string file = Path.GetTempFileName() + ".nmea";
			File.WriteAllText(file, "$GPGGA,101500.00,,,,,0,00,,,M,,M,,*00\r\n");
			Environment.SetEnvironmentVariable("GPSID_NMEA_SOURCE", file);
			MainForm mf = Main();
			mf.GPSID = true;
			TGPSThread g = new TGPSThread("", 4800, mf);
			g.Start();
			Assert.True(Gui.Wait(delegate { return mf.GPSShortString != null; }, 10));
			g.RequestStop();
			g.Stop();
			Assert.Equal("No Fix - Logging Paused", mf.GPSShortString);
		}

		[Fact]
		public void DegreesMinutesFormats()
		{
			TGPSThread g = new TGPSThread("", 4800, Main());
			Assert.Equal("55.30500°", g.GPSLatLonToShortStr("5530.5000"));
			Assert.Equal("55°30'30.00''", g.GPSLatLonToStr("5530.5000"));
		}
	}
}
