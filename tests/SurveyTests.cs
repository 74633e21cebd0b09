/*
 * Drives the acquisition program against a ControlUnitStub the way a user does:
 * AcquisitionTests.Start opens the main window, Click presses private menu items, Gui.Wait pumps
 * events until traces or files appear, and the written SEG-Y files are read back with the viewer's
 * reader. Survey is the shared routine; Connected must hold before it presses Start. The stub's
 * reader thread fills unit.Received, so every look at it takes its lock. The last tests build a
 * MainForm without its constructor and check battery drawing and file numbering on their own.
 */
extern alias acq;
extern alias viewer;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using acq::PrismPPC;
using Xunit;
using TSEG_Y_Reader = viewer::EasyView.TSEG_Y_Reader;
using TTrace = acq::TTrace;

namespace Tests
{
	public class SurveyTests
	{
		/// <summary>
		/// Fetches the private MenuItem field by its exact name and runs PerformClick, so the
		/// form's own handler runs; a wrong name gives a null field and a NullReferenceException.
		/// </summary>
		internal static void Click(MainForm mf, string menu)
		{
			((MenuItem)mf.GetType().GetField(menu, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mf)).PerformClick();
		}

		internal static string NewFolder()
		{
			// The first 8 hex digits of a GUID keep each test's folder apart; the trailing "/"
			// lets callers append file names directly, as in dir + "DAT_0001.SGY".
			string dir = Path.Combine(Path.GetTempPath(), "survey_" + Guid.NewGuid().ToString("N").Substring(0, 8)) + "/";
			Directory.CreateDirectory(dir);
			return dir;
		}

		// Start, two marks, Stop: the file is finished and reads back in the viewer.
		static void Survey(MainForm mf, ControlUnitStub unit, int marks)
		{
			Assert.True(AcquisitionTests.Connected(mf), "connected");
			// Counts every "P1" the stub has received, under the same lock its reader thread takes
			// when it adds a command.
			Func<int> switchedOn = delegate { lock (unit.Received) return unit.Received.FindAll(delegate (string c) { return c == "P1"; }).Count; };
			// Taken before Start, so the wait below only passes on a "P1" sent for this survey.
			int on = switchedOn();
			Click(mf, "StartMenu");
			Assert.Equal(ProcessStatus.Running, mf.Process);
			// The transmitter is switched on, not overwritten by the tune that follows.
			Assert.True(Gui.Wait(delegate { return switchedOn() > on; }, 5), "P1");
			for (int m = 0; m < marks; m++)
			{
				int q = mf.TracesArray.TracesQ;
				// Each mark comes only after more than 10 new traces, so marks fall on different
				// traces.
				Assert.True(Gui.Wait(delegate { return mf.TracesArray.TracesQ > q + 10; }, 10), "traces");
				Click(mf, "MarkMenu");
			}
			int n = mf.TracesArray.TracesQ;
			Assert.True(Gui.Wait(delegate { return mf.TracesArray.TracesQ > n + 10; }, 10), "traces after marks");
			Click(mf, "StopMenu");
			// OutFS becomes null once the file is closed; only then can the file be read back.
			Assert.True(Gui.Wait(delegate { return mf.OutFS == null; }, 20), "file finished");
			Assert.Equal(ProcessStatus.Stopped, mf.Process);
		}

		[Fact]
		public void SurveyWritesMarkedFilesThatTheViewerReads()
		{
			ControlUnitStub unit = new ControlUnitStub();
			int port = AcquisitionTests.FreePort();
			unit.Start(port);
			string dir = NewFolder();
			AcquisitionTests.Start(port, delegate (MainForm mf)
			{
				mf.DataDir = dir;
				mf.AskFileSave = false;
				mf.WheelEnabled = false;
				// This value is checked in the file header below: 9.0.
				mf.ChangePermitivity(9);
				// A device with a decimal comma keeps its culture.
				System.Globalization.CultureInfo was = System.Threading.Thread.CurrentThread.CurrentCulture;
				// The survey runs under a culture whose decimal separator is a comma; the next
				// check shows the culture is still the same afterwards.
				System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
				Survey(mf, unit, 2);
				Assert.Equal(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
				System.Threading.Thread.CurrentThread.CurrentCulture = was;
				Survey(mf, unit, 0);
				// A second survey in the same folder takes the next number, DAT_0002.
				Assert.True(File.Exists(dir + "DAT_0002.SGY"));

				TSEG_Y_Reader r = new TSEG_Y_Reader(dir + "DAT_0001.SGY");
				r.ReadHeader();
				Assert.Equal(mf.TracesArray.MaxSamples, r.Samples);
				Assert.Equal(9.0, r.Permitivity);
				// The header's time range may differ from the form's by 1 %.
				Assert.InRange(r.TimeRange, mf.TimeRange * 0.99, mf.TimeRange * 1.01);
				// SINGLE1 is the stub's default name, as this test sets no --type.
				Assert.Contains("Unit type: SINGLE1", r.TextInfo);
				int marked = 0;
				for (int t = 0; t < r.Traces; t++)
					if (r.ReadTrace().Mark > 0) marked++;
				r.CloseFile();
				// Only the first survey set marks, two of them.
				Assert.Equal(2, marked);
				Assert.True(r.Traces > 30);

				// The wait panel keeps Start and SETUP off while it shows.
				mf.ApplyShowWaitPanel("Please, wait while saving...", 10, 0);
				Assert.Equal(ProcessStatus.Saving, mf.Process);
				mf.ApplyHideWaitPanel();
				// A file whose header never came: a trace past 32767 keeps its number, and the
				// finalizer leaves the writer that never started alone.
				SEG_Y seg = new SEG_Y(dir, mf);
				TTrace tr = new TTrace(mf.MySamples, mf.TracesArray.DataSize);
				tr.TraceNumber = 40000;
				seg.WriteTrace(tr);
				// The stream is closed and cleared before the finalizer runs, which is called by
				// reflection rather than left to the collector.
				mf.OutFS.Close();
				mf.OutFS = null;
				typeof(SEG_Y).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(seg, null);
				// The first four bytes, read as a little-endian Int32, must be 40001.
				Assert.Equal(40001, BitConverter.ToInt32(File.ReadAllBytes(dir + "DAT_0003.SGY"), 0));
			});
			unit.Stop();
		}

		[Fact]
		public void WheelSurveyRecordsDistanceAndDirection()
		{
			ControlUnitStub unit = new ControlUnitStub();
			// A step of 8 counts a frame moves the wheel fast, and Backward puts the direction
			// flag in every frame.
			unit.WheelStep = 8;
			unit.Backward = true;
			int port = AcquisitionTests.FreePort();
			unit.Start(port);
			string dir = NewFolder();
			AcquisitionTests.Start(port, delegate (MainForm mf)
			{
				mf.DataDir = dir;
				mf.AskFileSave = false;
				mf.SetupDlg.LoadControls();
				mf.SetupDlg.WheelCBox.Checked = false;
				// Setting Checked to its current value raises no CheckedChanged, so it is cleared
				// first to make sure the handler runs.
				mf.SetupDlg.WheelCBox.Checked = true;
				mf.WheelDiameter = 0.2;
				mf.PulsesPerRevolution = 100;
				mf.TraceDistance = 0.1;
				// 100 pulses over 0.2*pi m: one trace each 0.1 m is about 15.9 pulses.
				Assert.Equal(100 / (0.2 * Math.PI / 0.1), mf.PulsesPerTrace, 6);
				Survey(mf, unit, 0);
				TSEG_Y_Reader r = new TSEG_Y_Reader(dir + "DAT_0001.SGY");
				r.ReadHeader();
				int n = r.Traces;
				for (int t = 0; t < n; t++)
					Assert.True(r.ReadTrace().Backward);
				r.CloseFile();
				// The viewer sums the length travelled, 0.1 m a trace.
				Assert.Equal(0.1 * n, r.Distance, 3);
			});
			unit.Stop();
			// Backward traces scroll each row right by a pixel, within the row.
			byte[] row = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 0xAA };
			// The first nine bytes shift three places right and the freed ones turn 255; the tenth
			// byte, 0xAA, is left alone.
			unsafe
			{
				fixed (byte* p = row)
					new TDrawThread().ShiftArrayToRight(p, 6, 3);
			}
			Assert.Equal(new byte[] { 255, 255, 255, 1, 2, 3, 4, 5, 6, 0xAA }, row);
		}

		// With only IPAddress set the wheel is on and positions the traces; turning the wheel while
		// SETUP is open adds no distance to the next survey.
		[Fact]
		public void WheelSurveyAfterSetupStartsFromItsOwnTraces()
		{
			ControlUnitStub unit = new ControlUnitStub();
			int port = AcquisitionTests.FreePort();
			unit.Start(port);
			// Removing both values makes the program fall back to its defaults; the false argument
			// keeps a missing value from throwing.
			using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\PrismMobile"))
				foreach (string name in new string[] { "WheelEnabled", "Positioning" })
					k.DeleteValue(name, false);
			AcquisitionTests.Start(port, delegate (MainForm mf)
			{
				Assert.True(mf.WheelEnabled);
				Assert.Equal(PositioningStatus.Wheel, mf.Positioning);
				mf.DataDir = NewFolder();
				mf.AskFileSave = false;
				Assert.True(AcquisitionTests.Connected(mf), "connected");
				Gui.WhenOpen<Setup>(delegate (Setup sd)
				{
					// The dialog stays open for 2 s while the stub's wheel keeps counting at its
					// default step of 2.
					Gui.Wait(delegate { return false; }, 2);
					sd.Close();
					return true;
				});
				Click(mf, "SetupMenu");
				// The wheel stands still during the survey: no trace is due.
				unit.WheelStep = 0;
				Click(mf, "StartMenu");
				Gui.Wait(delegate { return false; }, 2);
				// Any trace here would come from wheel counts gathered while SETUP was open.
				Assert.Equal(0, mf.TracesArray.TracesQ);
				Click(mf, "StopMenu");
			});
			unit.Stop();
		}

		[Fact]
		public void AskBeforeSavingAnsweredNoWritesNoFile()
		{
			ControlUnitStub unit = new ControlUnitStub();
			int port = AcquisitionTests.FreePort();
			unit.Start(port);
			string dir = NewFolder();
			AcquisitionTests.Start(port, delegate (MainForm mf)
			{
				mf.DataDir = dir;
				mf.AskFileSave = true;
				Gui.WhenOpen<Form>(delegate (Form f)
				{
					if (!f.GetType().Name.Contains("MessageBox")) return false;
					// Pressing No declines saving, so Start runs with no output file.
					foreach (Control c in f.Controls)
						if (c is Button && c.Text.Contains("No")) ((Button)c).PerformClick();
					return true;
				});
				Assert.True(AcquisitionTests.Connected(mf), "connected");
				Click(mf, "StartMenu");
				Assert.Equal(ProcessStatus.Running, mf.Process);
				Assert.Null(mf.OutputFile);
				Click(mf, "StopMenu");
				Assert.Empty(Directory.GetFiles(dir));
			});
			unit.Stop();
		}

		[Fact]
		public void BatteryPercentAndWarnings()
		{
			// The constructor never runs, so the form holds only the fields set here, enough for
			// TBattery and TWarning.
			MainForm mf = (MainForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainForm));
			mf.Warning = new TWarning();
			mf.Warning.MF = mf;
			mf.YTop = 36;
			mf.gxBuffer = System.Drawing.Graphics.FromImage(new System.Drawing.Bitmap(200, 40));
			mf.BatteryPBox = new PictureBox();
			mf.BatteryPBox.Image = new System.Drawing.Bitmap(216, 36);
			TBattery b = new TBattery(mf, mf.gxBuffer);
			// Without a unit the lead-acid curve applies: 10.6 V lies 5 % into its lowest band.
			b.BatteryValue = 10.6;
			b.DrawBattery(0, 0, 100, 36, true, mf.gxBuffer);
			Assert.Equal(5, b.BatteryPercent);
			Assert.True(mf.Warning.IsAnyWarnings());
			b.BatteryValue = 10.4;
			b.DrawBattery(0, 0, 100, 36, true, mf.gxBuffer);
			Assert.Equal(BatteryStatusType.Discharged, b.BatteryStatus);
			Assert.Equal(0, b.BatteryPercent);
			b.BatteryValue = 12.4;
			b.DrawBattery(0, 0, 100, 36, true, mf.gxBuffer);
			Assert.Equal(BatteryStatusType.Discharging, b.BatteryStatus);
			Assert.False(mf.Warning.IsAnyWarnings());
			// 15 %, then below 10 % until the blinking icon is blank, then 15 % again: the icon is
			// back.
			System.Drawing.Bitmap canvas = new System.Drawing.Bitmap(200, 40);
			System.Drawing.Graphics gx = System.Drawing.Graphics.FromImage(canvas);
			System.Drawing.Graphics.FromImage(mf.BatteryPBox.Image).Clear(System.Drawing.Color.Black);
			b.BatteryValue = 10.8;
			b.DrawBattery(0, 0, 100, 36, false, gx);
			b.BatteryValue = 10.6;
			// The icon blinks, so drawing repeats until the checked pixel turns white, for up to 5
			// s.
			Assert.True(Gui.Wait(delegate { b.DrawBattery(0, 0, 100, 36, false, gx); return canvas.GetPixel(10, 10).ToArgb() == System.Drawing.Color.White.ToArgb(); }, 5), "blank");
			b.BatteryValue = 10.8;
			b.DrawBattery(0, 0, 100, 36, false, gx);
			Assert.Equal(System.Drawing.Color.Black.ToArgb(), canvas.GetPixel(10, 10).ToArgb());
			// A message too long for its box is drawn at the smallest font.
			mf.Warning.SetCustomMessage("Permitivity is 100.00");
			mf.Warning.DrawWarning(0, 0, 10, 4);
		}

		[Fact]
		public void NextFreeFileNumber()
		{
			string dir = NewFolder();
			// Only names with a number and the ".SGY" extension count: 0007 gives 0008, while the
			// ".txt" file and "DAT_.SGY" are passed over.
			File.WriteAllText(dir + "DAT_0007.SGY", "");
			File.WriteAllText(dir + "DAT_0012.txt", "");
			File.WriteAllText(dir + "DAT_.SGY", "");
			MainForm mf = (MainForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainForm));
			// Both paths are brought to forward slashes with no doubled separator before they are
			// compared.
			Assert.Equal(dir.TrimEnd('/') + "/DAT_0008.SGY", mf.GetNextFileName(dir, "DAT", ".SGY").Replace("\\", "/").Replace("//", "/"));
		}
	}
}
