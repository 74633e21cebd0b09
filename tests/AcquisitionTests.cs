extern alias acq;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using acq::PrismPPC;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	public class AcquisitionTests
	{
		static Random rnd = new Random();

		// MainForm.IPPort is a short, so the port is taken below 32768.
		public static int FreePort()
		{
			while (true)
			{
				int port = rnd.Next(20000, 32000);
				try
				{
					TcpListener l = new TcpListener(IPAddress.Loopback, port);
					l.Start();
					l.Stop();
					return port;
				}
				catch (SocketException) { }
			}
		}

		static bool Wait(Func<bool> done, int seconds)
		{
			return Gui.Wait(done, seconds);
		}

		static T Field<T>(object o, string name)
		{
			return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		static string LastTune(ControlUnitStub unit)
		{
			lock (unit.Received) return unit.Received.FindLast(delegate (string c) { return c.StartsWith("T "); });
		}

		// The unit has answered "W" and the first tune has been sent.
		public static bool Connected(MainForm mf)
		{
			return Gui.Wait(delegate { return mf.RecThrdObj != null && mf.RecThrdObj.WhoIsed && mf.TimeRange > 0 && !mf.RecThrdObj.SendTransmitterMessage; }, 20);
		}

		// Runs the program as a user starts it: splash, main window, connect on first show.
		public static void Start(int port, Action<MainForm> steps)
		{
			Registry.SetValue(MainForm.keyName, "IPAddress", "127.0.0.1");
			Gui.Run(delegate { MainForm mf = new MainForm(); mf.IPPort = (short)port; return mf; }, steps);
		}

		[Fact]
		public void StartIdentifiesTunesAndSetupChangesReachTheUnit()
		{
			ControlUnitStub unit = new ControlUnitStub();
			unit.Name = "DUAL_10";
			int port = FreePort();
			unit.Start(port);
			Start(port, delegate (MainForm mf)
			{
				Assert.True(Connected(mf), "connected");
				Assert.Equal(TGPRUnitType.DUAL10, mf.SetupDlg.ControlUnit.UnitType);
				// The stream is in step after the start-up tune: the unit's 12.5 V come through.
				Assert.True(Wait(delegate { return Math.Abs(mf.Battery.BatteryValue - 12.5) < 0.05; }, 5), "battery");
				// A tune asked for while the previous one is still being sent is dropped, as a
				// user's next change comes after the unit answered.
				Assert.True(Wait(delegate { return LastTune(unit) == mf.SetupDlg.ControlUnit.TuneCommand && !mf.RecThrdObj.SendTransmitterMessage; }, 5), "wait 2");
				Assert.True(Field<MenuItem>(mf, "StartMenu").Enabled);

				// Setup: the unit's fields are offered, and a change is sent to the unit.
				mf.SetupDlg.LoadControls();
				Assert.Equal(4, mf.SetupDlg.SamplesCombo.Items.Count);
				mf.SetupDlg.TimeRangeCombo.SelectedItem = 200;
				Assert.True(Wait(delegate { return unit.TimeRange == 200 && !mf.RecThrdObj.SendTransmitterMessage; }, 5), "wait 3");
				mf.SetupDlg.SamplesCombo.SelectedItem = 1024;
				mf.SetupDlg.SamplesCombo.SelectedItem = 256;
				Assert.True(Wait(delegate { return unit.Samples == 256 && mf.RxSamples == 256; }, 5), "wait 4");
				// Frames of the new length still arrive after the change.
				mf.SetupThrd = System.Threading.Thread.CurrentThread;
				mf.Process = ProcessStatus.Running;
				mf.TracesArray.ClearArray();
				Assert.True(Wait(delegate { return mf.TracesArray.TracesQ > 3; }, 5), "wait 5");
				Assert.Equal(240, mf.TracesArray.Samples);
				Assert.True(Wait(delegate { return Math.Abs(mf.Battery.BatteryValue - 12.5) < 0.05; }, 5), "battery after");
				mf.Process = ProcessStatus.Initialized;
				mf.SetupThrd = null;
				// SETUP gives the battery gauge the room that TDrawThread.PolyExecute draws it in.
				Gui.WhenOpen<Setup>(delegate (Setup sd) { sd.Close(); return true; });
				mf.SetupDlg.ShowDialog();
				Assert.True(mf.SetupDlg.MyWidth + mf.SetupDlg.XSpace >= mf.CoordRect.Width + mf.XSpace + mf.BatteryRect.Width);

				// The activation check stays in force: the stand-in device has no identity.
				Assert.False(mf.CheckIt());
			});
			unit.Stop();
		}

		[Fact]
		public void AutoDelayFindsFirstArrivalNearSampleTen()
		{
			ControlUnitStub unit = new ControlUnitStub();
			int port = FreePort();
			unit.Start(port);
			Start(port, delegate (MainForm mf)
			{
				Assert.True(Connected(mf), "connected");
				mf.RecThrdObj.TransmitterMessage = "P1";
				mf.RecThrdObj.SendTransmitterMessage = true;
				mf.SetupThrd = System.Threading.Thread.CurrentThread;
				mf.Process = ProcessStatus.Running;
				mf.SetupDlg.LoadControls();
				double gain = mf.SetupDlg.ControlUnit.Gain.GainFunction[0];
				IntPtr handle = mf.SetupDlg.Handle;
				typeof(Setup).GetMethod("AutoButton_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(mf.SetupDlg, new object[] { null, null });
				Assert.True(Wait(delegate { return mf.SetupDlg.ADT == null; }, 120), "wait 7");
				int delay = mf.SetupDlg.ControlUnit.SelectedChannel.PulseDelay;
				Assert.InRange(delay, 296, 304);
				Assert.True(Wait(delegate { return unit.PulseDelay == delay; }, 5), "wait 8");
				// The search's own flat gain is gone again from the curve applied to the trace.
				Assert.Equal(gain, mf.SetupDlg.ControlUnit.Gain.GainFunction[0]);
				mf.Process = ProcessStatus.Initialized;
				mf.SetupThrd = null;
			});
			unit.Stop();
		}

		[Fact]
		public void SettingsSurviveARestart()
		{
			ControlUnitStub unit = new ControlUnitStub();
			int port = FreePort();
			unit.Start(port);
			Start(port, delegate (MainForm mf)
			{
				Assert.True(Connected(mf), "connected");
				mf.SetupDlg.LoadControls();
				mf.SetupDlg.TimeRangeCombo.SelectedItem = 300;
				mf.SetupDlg.GainPointsCombo.SelectedItem = 5;
				mf.SetupDlg.GainBars[2].Value = 40;
				mf.SetupDlg.WheelCBox.Checked = false;
				mf.DataDir = Path.GetTempPath();
				Gui.WhenOpen<Setup>(delegate (Setup sd) { sd.Close(); return true; });
				mf.SetupDlg.ShowDialog();
			});
			Start(port, delegate (MainForm again)
			{
				Assert.True(Connected(again), "connected");
				Assert.Equal(300, again.SetupDlg.ControlUnit.TimeRange);
				Assert.Equal(5, again.SetupDlg.ControlUnit.Gain.GainPointsCount);
				Assert.Equal(40, again.SetupDlg.ControlUnit.Gain.GainPoints[4]);
				Assert.False(again.WheelEnabled);
				Assert.Equal(Path.GetTempPath(), again.DataDir);
			});
			unit.Stop();
		}

		[Fact]
		public void WithoutUnitOnlySetupAndExitStayEnabled()
		{
			string message = null;
			Start(FreePort(), delegate (MainForm mf)
			{
				Gui.WhenOpen<Form>(delegate (Form f)
				{
					if (!f.GetType().Name.Contains("MessageBox")) return false;
					message = f.Text;
					f.Close();
					return true;
				});
				Assert.True(Wait(delegate { return message != null && mf.DisabledMenus; }, 20), "wait 11");
				Assert.False(Field<MenuItem>(mf, "StartMenu").Enabled);
				Assert.True(Field<MenuItem>(mf, "SetupMenu").Enabled);
				Assert.True(Field<MenuItem>(mf, "ExitMenu").Enabled);
			});
			// A unit that goes away later gives the same message and menus.
			ControlUnitStub unit = new ControlUnitStub();
			int port = FreePort();
			unit.Start(port);
			message = null;
			Start(port, delegate (MainForm mf)
			{
				Assert.True(Connected(mf), "connected");
				Gui.WhenOpen<Form>(delegate (Form f)
				{
					if (!f.GetType().Name.Contains("MessageBox")) return false;
					message = f.Text;
					f.Close();
					return true;
				});
				unit.Stop();
				Assert.True(Wait(delegate { return message != null && !Field<MenuItem>(mf, "StartMenu").Enabled; }, 20), "lost unit");
				Assert.True(Field<MenuItem>(mf, "SetupMenu").Enabled);
			});
		}

		[Fact]
		public void TuneCommandBits()
		{
			TGPRUnit cu = new TGPRUnit(null, Path.GetTempFileName(), TGPRUnitType.SINGLE1, TRegime.Signal);
			cu.TimeRange = 200;
			cu.SelectedChannel.PulseDelay = 300;
			cu.SelectedChannel.SelectedHPF = THPFState.Strong;
			string t = cu.TuneCommand;
			Assert.Equal(34, t.Length);
			Assert.StartsWith("T 01", t);
			Assert.Equal("010", t.Substring(4, 3));   // time range code 3, least significant bit first
			Assert.Equal("01", t.Substring(7, 2));    // 512 samples
			Assert.Equal("01", t.Substring(13, 2));   // HPF 2
			Assert.Equal("0011010010", t.Substring(24)); // pulse delay 300
			cu.REGIME = TRegime.OFF;
			Assert.StartsWith("T 1", cu.TuneCommand);
		}

		[Fact]
		public void UnitSettingsFileRoundTrip()
		{
			string file = Path.GetTempFileName();
			TGPRUnit cu = new TGPRUnit(null, file, TGPRUnitType.DOUBLE9, TRegime.Signal);
			cu.usSamples = 1024;
			cu.TimeRange = 800;
			cu.SelectedChannel.PulseDelay = 321;
			cu.usStacking = 8;
			cu.SaveSettings();
			TGPRUnit back = new TGPRUnit(null, file, TGPRUnitType.DOUBLE9, TRegime.Signal);
			Assert.True(back.LoadSettings());
			Assert.Equal(1024, back.usSamples);
			Assert.Equal(800, back.TimeRange);
			Assert.Equal(321, back.SelectedChannel.PulseDelay);
			Assert.Equal(8, back.usStacking);
			Assert.True(back.NeedSynchro);
			// A UTSI1 keeps all its samples; with no file yet, the unit keeps its own file and type.
			string own = Path.GetTempFileName() + ".xml";
			TGPRUnit utsi = new TGPRUnit(null, own, TGPRUnitType.UTSI1, TRegime.Signal);
			Assert.Equal(512, utsi.MySamples);
			Assert.False(utsi.LoadSettings());
			Assert.Equal(TGPRUnitType.UTSI1, utsi.UnitType);
			utsi.SaveSettings();
			Assert.True(File.Exists(own));
		}

		[Fact]
		public void UnitReplyNamesTheType()
		{
			TGPRUnitType t;
			Assert.True(Setup.UnitTypeOf(System.Text.Encoding.ASCII.GetBytes("DUAL_10"), out t));
			Assert.Equal(TGPRUnitType.DUAL10, t);
			Assert.True(Setup.UnitTypeOf(System.Text.Encoding.ASCII.GetBytes("SINGLE1"), out t));
			Assert.Equal(TGPRUnitType.SINGLE1, t);
			Assert.False(Setup.UnitTypeOf(new byte[] { 1, 2, 3, 4, 5, 6, 7 }, out t));
			Assert.False(Setup.UnitTypeOf(System.Text.Encoding.ASCII.GetBytes("0000004"), out t));
		}
	}
}
