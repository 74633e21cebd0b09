/*
 * Runs the acquisition program through short GPS surveys against a control-unit stub and a python
 * feeder that writes NMEA for a fixed position. Each survey runs twice: once with the receiver
 * named as a serial port, and once as the built-in receiver, whose stub reads the same output
 * through GPSID_NMEA_SOURCE. Each run checks the position readout, the coordinates in the last
 * trace header of the SEG-Y output and the GPS log. Smaller tests drive TGPSThread alone on a
 * MainForm built without its constructor.
 */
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

		// A short survey with GPS ticked in Setup, the feeder moving from 33°45' S 151°12.6' E: the
		// position shows, the trace headers carry it and the log holds the sentences.
		static void GpsSurvey(bool builtIn)
		{
			string dir = SurveyTests.NewFolder();
			string link = dir + (builtIn ? "gps.nmea" : "gps0");
			Process feeder = Process.Start(new ProcessStartInfo("python3", Path.GetDirectoryName(typeof(GpsTests).Assembly.Location) +
				"/../../../../stubs/gps/gps-feeder.py " + link + " -33.75 151.21") { UseShellExecute = false, RedirectStandardOutput = true });
			Environment.SetEnvironmentVariable("GPSID_NMEA_SOURCE", link);
			// The stub's reader ends silently if it cannot open the source, so the program starts
			// only once the feeder has created the file.
			Assert.True(Gui.Wait(delegate { return File.Exists(link); }, 10), "feeder");
			ControlUnitStub unit = new ControlUnitStub();
			int port = AcquisitionTests.FreePort();
			unit.Start(port);
			try
			{
				AcquisitionTests.Start(port, delegate (MainForm mf)
				{
					mf.DataDir = dir;
					mf.AskFileSave = false;
					mf.GPSLogDir = dir;
					mf.SetupDlg.LoadControls();
					mf.SetupDlg.WheelCBox.Checked = false;
					mf.SetupDlg.GPSCBox.Checked = true;
					mf.SetupDlg.GPSIDCBox.Checked = builtIn;
					mf.SetupDlg.PortEdit.Text = link;
					mf.SetupDlg.GPSLogCBox.Checked = true;
					Assert.True(AcquisitionTests.Connected(mf), "connected");
					// The built-in receiver's sentences keep their dots on a device with a decimal comma.
					System.Globalization.CultureInfo was = System.Threading.Thread.CurrentThread.CurrentCulture;
					if (builtIn) System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
					SurveyTests.Click(mf, "StartMenu");
					// A second Start leaves the running receiver as it is.
					mf.GPSThrdObj.Start();
					Assert.True(Gui.Wait(delegate { return mf.GPSLatNum != 0; }, 10), "position");
					// The short form keeps the minutes as digits after the degree dot, so
					// 151°12.6' reads 151.12600°, and with the dots removed it holds 15112.
					Assert.Contains("15112", mf.GPSShortString.Replace(".", ""));
					int n = mf.TracesArray.TracesQ;
					Assert.True(Gui.Wait(delegate { return mf.TracesArray.TracesQ > n + 10; }, 10), "traces");
					SurveyTests.Click(mf, "StopMenu");
					Assert.True(Gui.Wait(delegate { return mf.OutFS == null; }, 20), "file finished");
					System.Threading.Thread.CurrentThread.CurrentCulture = was;
					// Settings are saved on close; the next tests start without GPS.
					mf.SetupDlg.GPSCBox.Checked = false;
				});
			}
			finally
			{
				unit.Stop();
				feeder.Kill();
			}
			// The last trace's header: longitude and latitude in ddmm.mmmm, south negative.
			byte[] f = File.ReadAllBytes(dir + "DAT_0001.SGY");
			int samples = BitConverter.ToInt16(f, 3220);
			// Samples take 2 bytes and every trace has a 240-byte header, so with 512 samples the
			// last trace starts 1264 bytes before the end.
			int last = f.Length - 240 - 2 * samples;
			// 151.21° E is 151°12.6' and -33.75° is 33°45' S, so in ddmm.mmmm they give 15112.6
			// and -3345.0.
			Assert.InRange(BitConverter.ToDouble(f, last + 182), 15112.6, 15112.8);
			Assert.InRange(BitConverter.ToDouble(f, last + 190), -3345.1, -3344.9);
			Assert.Equal(builtIn ? 7 : 1, BitConverter.ToInt32(f, last + 80));
			string log = File.ReadAllText(Directory.GetFiles(dir, "PrismMobile_GPSLog_*")[0]);
			Assert.Contains(",3345.", log);
			Assert.Contains("Stopped", log);
		}

		[Fact]
		public void SerialReceiverSurvey()
		{
			GpsSurvey(false);
		}

		[Fact]
		public void BuiltInGpsSurvey()
		{
			GpsSurvey(true);
		}

		[Fact]
		public void NoFixSentenceShowsNoPosition()
		{
			string file = Path.GetTempFileName() + ".nmea";
			// Quality 0 in the seventh field means no fix, so the stub marks latitude and
			// longitude invalid.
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
			// 5530.5000 is 55° 30.5': the short form keeps the minutes as digits after the dot,
			// and the long form splits 30.5' into 30' 30''.
			Assert.Equal("55.30500°", g.GPSLatLonToShortStr("5530.5000"));
			Assert.Equal("55.00000°", g.GPSLatLonToShortStr("5500.0000"));
			Assert.Equal("55°30'30.00''", g.GPSLatLonToStr("5530.5000"));
		}
	}
}
