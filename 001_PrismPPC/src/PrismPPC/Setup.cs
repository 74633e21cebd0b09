/*
 * Runs the setup screen for the control unit: a waveform box on top and four tabs beneath it. Each
 * unit control writes into ControlUnit and then calls Tune, which hands the tune command to
 * MainForm's receiving thread and applies the settings through MainForm.ApplySetupSettings.
 * Positioning and file controls write into MainForm fields instead. A shared Loading flag stops
 * the change handlers while code fills the controls. LoadControls runs on the first activation of
 * each showing, after the waveform Graphics is taken. Closing stops any auto-delay search,
 * recomputes positioning and saves the unit's settings.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PrismPPC
{
	/// <summary>
	/// Setup dialog: the live trace of the control unit, the unit's settings (each change tunes the
	/// unit), gain, positioning and files. Closing saves the unit's settings file.
	/// </summary>
	public class Setup : System.Windows.Forms.Form
	{
		public MainForm MF;
		public TGPRUnit ControlUnit;
		public WheelDialog WheelDlg;
		public TAutoDelayThread ADT;
		/// <summary>
		/// Starts true so the first activation fills the controls; Setup_Activated clears it.
		/// </summary>
		public bool FirstRunning = true;

		// Waveform area that TDrawThread.PolyExecute paints on
		public Graphics CanvasGraph;
		/// <summary>
		/// MyWidth and ChHeight are the drawable waveform area, the picture box less XSpace or
		/// YSpace on each side, e.g. 240 - 2*4 = 232 by 120 - 2*10 = 100.
		/// </summary>
		public int MyWidth, ChHeight, XSpace = 4, YSpace = 10;

		/// <summary>
		/// These delegate types wrap ShowDelay and AutoDelayDone (bound in the constructor) for
		/// code outside this class.
		/// </summary>
		public delegate void DelayDelegate(int delay);
		public delegate void CloseDelayDelegate(bool found, int delay);
		public DelayDelegate myDelegate;
		public CloseDelayDelegate CloseDelegate;

		/// <summary>
		/// Parallel arrays: MediumPermitivity[i] belongs to MediumNames[i]. The 0 for "User
		/// defined" tells MediumCombo_Changed to leave PermitivityNum as typed.
		/// </summary>
		private string[] MediumNames = { "User defined", "Air", "Dry sand", "Average soil", "Wet sand", "Concrete", "Ice", "Fresh water" };
		private double[] MediumPermitivity = { 0, 1, 3, 5, 20, 6, 3.2, 81 };
		/// <summary>
		/// "Custom" is offered only when the unit's HPF is not built-in, as LoadControls decides.
		/// </summary>
		private string[] HPFNames = { "Off", "Weak", "Strong", "Super strong", "Custom" };
		private int[] StackingValues = { 1, 2, 4, 8, 16, 32, 64 };
		private int[] TimeRanges = { 50, 100, 200, 300, 500, 800, 1200, 2000 };
		/// <summary>
		/// Channel1 is always listed; the other modes appear only for units with more than one
		/// channel.
		/// </summary>
		private TChannelMode[] Modes = { TChannelMode.Channel1, TChannelMode.Channel2, TChannelMode.Double, TChannelMode.Circle, TChannelMode.Tx1Rx2, TChannelMode.Tx2Rx1 };
		private int[] BaudRates = { 4800, 9600, 19200, 38400, 57600, 115200 };
		/// <summary>
		/// True while code sets control values, so the change handlers neither tune the unit nor
		/// write back into MainForm.
		/// </summary>
		private bool Loading;

		private PictureBox WavePBox;
		private TabControl Tabs;
		private TabPage UnitPage, GainPage, PositionPage, FilesPage;
		public ComboBox SamplesCombo, TimeRangeCombo, HPFCombo, StackingCombo, CablesCombo, ModeCombo, AntennaCombo, MediumCombo, GainPointsCombo, BaudCombo;
		public NumericUpDown DelayNum, PermitivityNum;
		public Button AutoButton;
		private Label AutoLabel, DataDirLabel, LogDirLabel;
		public TrackBar[] GainBars;
		public CheckBox WheelCBox, GPSCBox, GPSIDCBox, GPSLogCBox, AskCBox;
		public TextBox PortEdit;
		private MainMenu mainMenu1;
		private MenuItem menuItem1;

		public Setup(MainForm mf)
		{
			MF = mf;
			InitializeComponent();
			WheelDlg = new WheelDialog();
			myDelegate = new DelayDelegate(ShowDelay);
			CloseDelegate = new CloseDelayDelegate(AutoDelayDone);
			// The unit is not known until it answers WhoIsControlUnit.
			ControlUnit = new TGPRUnit(MF, "", TGPRUnitType.OtherCHM, TRegime.Signal);
			// Loads the settings of the generic starting type; WhoIsControlUnit later re-inits and
			// reloads for the type the unit reports.
			ControlUnit.LoadSettings();
			// Recomputed in Setup_Activated once the form takes the main window's width.
			MyWidth = WavePBox.Width - 2 * XSpace;
			ChHeight = WavePBox.Height - 2 * YSpace;
		}

		/// <summary>
		/// Builds every control in code. Fixed lists (cables, media, stacking, gain points 2/3/5/9,
		/// baud rates) are filled once here. Lists that depend on the unit are left for
		/// LoadControls.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new MainMenu();
			this.menuItem1 = new MenuItem();
			this.WavePBox = new PictureBox();
			this.Tabs = new TabControl();
			this.UnitPage = new TabPage("Unit");
			this.GainPage = new TabPage("Gain");
			this.PositionPage = new TabPage("Position");
			this.FilesPage = new TabPage("Files");
			this.SuspendLayout();
			this.mainMenu1.MenuItems.Add(this.menuItem1);
			this.menuItem1.Text = "OK";
			this.menuItem1.Click += new EventHandler(this.menuItem1_Click);
			this.WavePBox.Location = new Point(0, 0);
			this.WavePBox.Size = new Size(240, 120);
			this.WavePBox.BackColor = Color.White;
			this.Tabs.Location = new Point(0, 120);
			this.Tabs.Size = new Size(240, 148);
			this.Tabs.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.Tabs.TabPages.AddRange(new TabPage[] { UnitPage, GainPage, PositionPage, FilesPage });
			foreach (TabPage p in Tabs.TabPages) p.AutoScroll = true;

			SamplesCombo = AddCombo(UnitPage, "Samples", 0, 0, SamplesCombo_Changed);
			TimeRangeCombo = AddCombo(UnitPage, "Range, ns", 0, 1, TimeRangeCombo_Changed);
			HPFCombo = AddCombo(UnitPage, "HPF", 1, 0, HPFCombo_Changed);
			StackingCombo = AddCombo(UnitPage, "Stacking", 1, 1, StackingCombo_Changed);
			CablesCombo = AddCombo(UnitPage, "Cables", 2, 0, CablesCombo_Changed);
			ModeCombo = AddCombo(UnitPage, "Channels", 2, 1, ModeCombo_Changed);
			AntennaCombo = AddCombo(UnitPage, "Antenna", 3, 0, AntennaCombo_Changed);
			MediumCombo = AddCombo(UnitPage, "Medium", 3, 1, MediumCombo_Changed);
			DelayNum = AddNumber(UnitPage, "Delay", 4, 0, 1, 1023, 0, DelayNum_Changed);
			PermitivityNum = AddNumber(UnitPage, "Permit.", 4, 1, 1, 100, 1, PermitivityNum_Changed);
			AutoButton = new Button();
			AutoButton.Text = "Auto";
			AutoButton.Location = new Point(58, 124);
			AutoButton.Size = new Size(58, 22);
			AutoButton.Click += new EventHandler(AutoButton_Click);
			AutoLabel = AddLabel(UnitPage, "", 120, 126, 110);
			UnitPage.Controls.Add(AutoButton);
			CablesCombo.Items.AddRange(new object[] { TCables.Separated, TCables.Combined });
			MediumCombo.Items.AddRange(MediumNames);
			foreach (int s in StackingValues) StackingCombo.Items.Add(s);

			GainPointsCombo = AddCombo(GainPage, "Points", 0, 0, GainPointsCombo_Changed);
			GainPointsCombo.Items.AddRange(new object[] { 2, 3, 5, 9 });
			GainBars = new TrackBar[9];
			for (int k = 0; k < GainBars.Length; k++)
			{
				GainBars[k] = new TrackBar();
				GainBars[k].AutoSize = false;
				GainBars[k].Orientation = Orientation.Vertical;
				GainBars[k].TickStyle = TickStyle.None;
				GainBars[k].Location = new Point(4 + k * 25, 26);
				GainBars[k].Size = new Size(22, 90);
				GainBars[k].Tag = k;
				GainBars[k].ValueChanged += new EventHandler(GainBar_Changed);
				GainPage.Controls.Add(GainBars[k]);
			}

			WheelCBox = AddCheck(PositionPage, "Wheel", 4, 4, WheelCBox_Changed);
			AddButton(PositionPage, "Wheel...", 120, 2, WheelButton_Click);
			GPSCBox = AddCheck(PositionPage, "GPS", 4, 28, GPSCBox_Changed);
			GPSIDCBox = AddCheck(PositionPage, "Built-in GPS", 120, 28, GPSIDCBox_Changed);
			AddLabel(PositionPage, "Port", 4, 54, 40);
			PortEdit = new TextBox();
			PortEdit.Location = new Point(46, 52);
			PortEdit.Size = new Size(70, 20);
			PortEdit.TextChanged += new EventHandler(PortEdit_Changed);
			PositionPage.Controls.Add(PortEdit);
			BaudCombo = AddCombo(PositionPage, "Baud", 2, 1, BaudCombo_Changed);
			foreach (int b in BaudRates) BaudCombo.Items.Add(b);
			GPSLogCBox = AddCheck(PositionPage, "GPS log", 4, 78, GPSLogCBox_Changed);
			AddButton(PositionPage, "Log folder...", 120, 76, LogDirButton_Click);
			LogDirLabel = AddLabel(PositionPage, "", 4, 100, 226);

			AddButton(FilesPage, "Data folder...", 4, 4, DataDirButton_Click);
			DataDirLabel = AddLabel(FilesPage, "", 4, 30, 226);
			AskCBox = AddCheck(FilesPage, "Ask before saving", 4, 54, AskCBox_Changed);
			AskCBox.Width = 200;

			this.ClientSize = new Size(240, 268);
			this.Controls.Add(this.WavePBox);
			this.Controls.Add(this.Tabs);
			this.Menu = this.mainMenu1;
			this.Text = "Setup";
			this.Activated += new EventHandler(this.Setup_Activated);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Setup_Closing);
			this.ResumeLayout(false);
		}

		#region Controls
		private Label AddLabel(Control page, string text, int x, int y, int w)
		{
			Label l = new Label();
			l.Text = text;
			l.Location = new Point(x, y);
			l.Size = new Size(w, 18);
			page.Controls.Add(l);
			return l;
		}

		/// <summary>
		/// Places a caption and a drop-down list on a two-column grid: the label at x = 2 +
		/// 118*col, the box at x = 58 + 118*col, and y = 4 + 24*row. For example, row 3, col 1 puts
		/// the box at (176, 76). DropDownList means SelectedItem is always one of the added
		/// objects.
		/// </summary>
		private ComboBox AddCombo(Control page, string caption, int row, int col, EventHandler changed)
		{
			AddLabel(page, caption, 2 + col * 118, 6 + row * 24, 56);
			ComboBox c = new ComboBox();
			c.DropDownStyle = ComboBoxStyle.DropDownList;
			c.Location = new Point(58 + col * 118, 4 + row * 24);
			c.Size = new Size(58, 20);
			c.SelectedIndexChanged += changed;
			page.Controls.Add(c);
			return c;
		}

		/// <summary>
		/// Uses the same grid as AddCombo. Value must stay within min..max, because NumericUpDown
		/// rejects anything outside.
		/// </summary>
		private NumericUpDown AddNumber(Control page, string caption, int row, int col, int min, int max, int decimals, EventHandler changed)
		{
			AddLabel(page, caption, 2 + col * 118, 6 + row * 24, 56);
			NumericUpDown n = new NumericUpDown();
			n.Minimum = min;
			n.Maximum = max;
			n.DecimalPlaces = decimals;
			n.Location = new Point(58 + col * 118, 4 + row * 24);
			n.Size = new Size(58, 20);
			n.ValueChanged += changed;
			page.Controls.Add(n);
			return n;
		}

		private CheckBox AddCheck(Control page, string text, int x, int y, EventHandler changed)
		{
			CheckBox c = new CheckBox();
			c.Text = text;
			c.Location = new Point(x, y);
			c.Size = new Size(112, 20);
			c.CheckedChanged += changed;
			page.Controls.Add(c);
			return c;
		}

		private void AddButton(Control page, string text, int x, int y, EventHandler click)
		{
			Button b = new Button();
			b.Text = text;
			b.Location = new Point(x, y);
			b.Size = new Size(110, 22);
			b.Click += click;
			page.Controls.Add(b);
		}

		/// <summary>
		/// IndexOf compares with Equals, so the value must have the stored items' type (a boxed int
		/// matches int, not byte). A value that is not found gives -1, which clears the selection.
		/// </summary>
		private static void SelectItem(ComboBox c, object value)
		{
			c.SelectedIndex = c.Items.IndexOf(value);
		}

		/// <summary>
		/// Fills the controls from the unit and MainForm; the sdf… fields say which the unit has.
		/// </summary>
		public void LoadControls()
		{
			Loading = true;
			TGPRUnit cu = ControlUnit;
			TChannel ch = cu.SelectedChannel;
			SamplesCombo.Items.Clear();
			// With sdfSamplesQuantity = 3, k runs 2, 1, 0 and adds 1024>>2 = 256, then 512, then
			// 1024. A unit with one choice lists only its current usSamples.
			for (int k = cu.sdfSamplesQuantity - 1; k >= 0; k--)
				SamplesCombo.Items.Add(cu.sdfSamplesQuantity > 1 ? 1024 >> k : cu.usSamples);
			SelectItem(SamplesCombo, cu.usSamples);
			TimeRangeCombo.Items.Clear();
			// Standard ranges are offered only up to sdfMaxTimeRange and only when the unit has
			// more than two. The current range is then appended if it is missing, so it can always
			// be selected.
			foreach (int tr in TimeRanges)
				if (tr <= cu.sdfMaxTimeRange && cu.sdfTimeRangeQuantity > 2) TimeRangeCombo.Items.Add(tr);
			if (TimeRangeCombo.Items.IndexOf(cu.TimeRange) < 0) TimeRangeCombo.Items.Add(cu.TimeRange);
			SelectItem(TimeRangeCombo, cu.TimeRange);
			HPFCombo.Items.Clear();
			// Built-in HPF units get the first four names and others get all five; SelectedHPF's
			// numeric value is used directly as the index.
			for (int k = 0; k < (cu.sdfHPFType == THPFType.BuildIn ? 4 : 5); k++) HPFCombo.Items.Add(HPFNames[k]);
			HPFCombo.SelectedIndex = (int)ch.SelectedHPF;
			SelectItem(StackingCombo, cu.usStacking);
			CablesCombo.Enabled = cu.sdfCables;
			SelectItem(CablesCombo, cu.usCables);
			ModeCombo.Items.Clear();
			ModeCombo.Items.AddRange(new object[] { TChannelMode.Channel1 });
			if (cu.usChannelQuantity > 1)
				for (int k = 1; k < Modes.Length; k++) ModeCombo.Items.Add(Modes[k]);
			SelectItem(ModeCombo, cu.usSelectedChannelMode);
			AntennaCombo.Items.Clear();
			for (int k = 0; k < ch.AntennasCount(); k++) AntennaCombo.Items.Add(GetAntennaText(k));
			AntennaCombo.SelectedIndex = ch.SelectedAntennaIndex;
			// A medium index outside the name list falls back to 0, "User defined".
			MediumCombo.SelectedIndex = cu.usMedium < MediumNames.Length ? cu.usMedium : 0;
			PermitivityNum.Value = (decimal)MF.Permitivity;
			// Units without a pulse-delay setting get both the delay box and the Auto search
			// disabled.
			DelayNum.Enabled = AutoButton.Enabled = cu.sdfIsPulseDelay;
			// PulseDelay must lie within DelayNum's 1..1023, as Value rejects anything outside;
			// ShowDelay checks this first.
			DelayNum.Value = ch.PulseDelay;
			// The int cast is needed because the combo holds boxed ints, which a byte would not
			// match.
			SelectItem(GainPointsCombo, (int)cu.Gain.GainPointsCount);
			ApplyTrackBars(cu.Gain.GainPointsCount);
			WheelCBox.Checked = MF.WheelEnabled;
			GPSCBox.Checked = MF.GPSEnabled;
			GPSIDCBox.Checked = MF.GPSID;
			PortEdit.Text = MF.BlueToothPort;
			SelectItem(BaudCombo, MF.BlueToothBaudRate);
			GPSLogCBox.Checked = MF.GPSLogging;
			LogDirLabel.Text = MF.GPSLogDir;
			DataDirLabel.Text = MF.DataDir;
			AskCBox.Checked = MF.AskFileSave;
			Loading = false;
		}
		#endregion

		#region Unit
		/// <summary>
		/// Sends the unit's tune command through the receiving thread, as TAutoDelayThread.Tune
		/// does, and applies the settings to the traces. A command still pending, such as Start's
		/// "P1", goes first. The settings apply before the command has gone, so the thread reads
		/// the frames after the reply at the new size.
		/// </summary>
		public void Tune()
		{
			TReceiveThread r = MF.RecThrdObj;
			if (r != null && r.Connected)
			{
				WaitSent(r);
				r.TransmitterMessage = ControlUnit.TuneCommand;
				// For units needing synchronisation, the thread expects a one-byte reply and,
				// unlike after "W", no zero tune afterwards.
				r.NeedSynchro = ControlUnit.NeedSynchro;
				if (ControlUnit.NeedSynchro)
				{
					r.CommandReplyLength = 1;
					r.NeedZeroTuneAfterReply = false;
				}
				// Raised last, once the message and reply fields are set, because it tells the
				// thread to send. WaitSent watches for the thread to clear it.
				r.SendTransmitterMessage = true;
			}
			// Runs even with no connection, so the traces still follow the new settings.
			MF.ApplySetupSettings(ControlUnit);
		}

		// Pumps the dialog's events until the receiving thread has written its command, 5 s at most.
		private static void WaitSent(TReceiveThread r)
		{
			DateTime start = DateTime.Now;
			// The loop ends as soon as the flag drops. A flag still set afterwards means the 5 s
			// ran out, which WhoIsControlUnit checks.
			while (r.SendTransmitterMessage && (DateTime.Now - start).TotalSeconds < 5)
			{
				Application.DoEvents();
				Thread.Sleep(1);
			}
		}

		/// <summary>
		/// Asks the unit who it is ("W"), waits up to 5 s for its 7-byte name, then re-inits the
		/// unit as that type and loads its settings file. Returns whether the unit answered.
		/// </summary>
		public bool WhoIsControlUnit()
		{
			TReceiveThread r = MF.RecThrdObj;
			if (r == null || !r.Connected) return false;
			// Cleared first so an earlier reply cannot pass as the unit's name.
			r.CommandReply = null;
			r.TransmitterMessage = "W";
			r.NeedSynchro = true;
			r.CommandReplyLength = 7;
			r.NeedZeroTuneAfterReply = true;
			r.SendTransmitterMessage = true;
			r.NotWhoIsed = false;
			WaitSent(r);
			TGPRUnitType ut;
			// Fails if the command was not sent within 5 s, if no reply has arrived, or if the
			// reply names no known type.
			if (r.SendTransmitterMessage || r.CommandReply == null || !UnitTypeOf(r.CommandReply, out ut))
				return false;
			ControlUnit.ReInit("", ut, TRegime.Signal);
			// A failed load re-inits once more, so the unit starts from that type's defaults.
			if (!ControlUnit.LoadSettings())
				ControlUnit.ReInit("", ut, TRegime.Signal);
			MF.ApplySetupSettings(ControlUnit);
			r.WhoIsed = true;
			return true;
		}

		/// <summary>
		/// The unit names itself with its type, e.g. "SINGLE1", "DOUBLE9", "DUAL_10".
		/// </summary>
		public static bool UnitTypeOf(byte[] reply, out TGPRUnitType ut)
		{
			// Underscores are dropped, so "DUAL_10" is looked up as "DUAL10", and matching is
			// case-sensitive. TryParse also accepts numbers, so IsDefined and the leading-digit
			// test reject numeric replies. OtherCHM, the type the dialog starts with, is refused.
			// An empty reply fails TryParse before id[0] is read.
			string id = Encoding.ASCII.GetString(reply).Replace("_", "");
			return Enum.TryParse(id, false, out ut) && Enum.IsDefined(typeof(TGPRUnitType), ut) && ut != TGPRUnitType.OtherCHM && !Char.IsDigit(id[0]);
		}

		public string GetSettings()
		{
			return ControlUnit.ToString();
		}

		public string GetMediumText(int i)
		{
			// An index outside the list shows as the number itself, e.g. 9 gives "9".
			return i >= 0 && i < MediumNames.Length ? MediumNames[i] : i.ToString();
		}

		public string GetStackingText(int s)
		{
			return s.ToString();
		}

		public string GetAntennaText(int i)
		{
			return ControlUnit.SelectedChannel.Antennas[i].Name;
		}

		public string GetHPFText(int i)
		{
			return HPFNames[i];
		}

		private void SamplesCombo_Changed(object sender, EventArgs e)
		{
			if (Loading) return;
			// TimeRange is assigned to itself so that its setter runs again with the new sample
			// count.
			ControlUnit.usSamples = (int)SamplesCombo.SelectedItem;
			ControlUnit.TimeRange = ControlUnit.TimeRange;
			Tune();
		}

		private void TimeRangeCombo_Changed(object sender, EventArgs e)
		{
			if (Loading) return;
			ControlUnit.TimeRange = (int)TimeRangeCombo.SelectedItem;
			// Each time range keeps a pulse delay of its own.
			ShowDelay(ControlUnit.SelectedChannel.PulseDelay);
			Tune();
		}

		private void HPFCombo_Changed(object sender, EventArgs e)
		{
			if (Loading) return;
			ControlUnit.SelectedChannel.SelectedHPF = (THPFState)HPFCombo.SelectedIndex;
			Tune();
		}

		private void StackingCombo_Changed(object sender, EventArgs e)
		{
			if (Loading) return;
			ControlUnit.usStacking = (int)StackingCombo.SelectedItem;
			Tune();
		}

		private void CablesCombo_Changed(object sender, EventArgs e)
		{
			if (Loading) return;
			ControlUnit.usCables = (TCables)CablesCombo.SelectedItem;
			Tune();
		}

		private void ModeCombo_Changed(object sender, EventArgs e)
		{
			if (Loading) return;
			ControlUnit.usSelectedChannelMode = (TChannelMode)ModeCombo.SelectedItem;
			// Only Channel2 mode works on channel index 1; every other mode uses channel 0.
			ControlUnit.usSelectedChannel = ControlUnit.usSelectedChannelMode == TChannelMode.Channel2 ? 1 : 0;
			Tune();
		}

		private void AntennaCombo_Changed(object sender, EventArgs e)
		{
			if (Loading) return;
			ControlUnit.SelectedChannel.SelectedAntennaIndex = AntennaCombo.SelectedIndex;
			Tune();
		}

		private void MediumCombo_Changed(object sender, EventArgs e)
		{
			if (Loading) return;
			// The medium alone sends no tune. Changing PermitivityNum fires
			// PermitivityNum_Changed, which stores the value and tells MainForm.
			ControlUnit.usMedium = MediumCombo.SelectedIndex;
			if (MediumPermitivity[MediumCombo.SelectedIndex] > 0)
				PermitivityNum.Value = (decimal)MediumPermitivity[MediumCombo.SelectedIndex];
		}

		private void PermitivityNum_Changed(object sender, EventArgs e)
		{
			if (Loading) return;
			// A permittivity change goes to MainForm only; no tune command is sent.
			ControlUnit.usPermitivity = (double)PermitivityNum.Value;
			MF.ChangePermitivity(ControlUnit.usPermitivity);
		}

		private void DelayNum_Changed(object sender, EventArgs e)
		{
			if (Loading) return;
			ControlUnit.SelectedChannel.PulseDelay = (int)DelayNum.Value;
			Tune();
		}

		private void AutoButton_Click(object sender, EventArgs e)
		{
			// Stays disabled until AutoDelayDone re-enables it.
			AutoButton.Enabled = false;
			AutoLabel.Text = "Searching...";
			ADT = new TAutoDelayThread(this, 3);
			// If the thread reports termination at once, the search ends with "Not found" and the
			// current delay.
			if (ADT.TerminateStatuss())
				AutoDelayDone(false, ControlUnit.SelectedChannel.PulseDelay);
		}

		private void ShowDelay(int delay)
		{
			// Loading keeps DelayNum_Changed from sending another tune, and delays outside the
			// box's range are not shown.
			Loading = true;
			if (delay >= DelayNum.Minimum && delay <= DelayNum.Maximum) DelayNum.Value = delay;
			Loading = false;
		}

		private void AutoDelayDone(bool found, int delay)
		{
			// Only a found delay is stored. Either way the box shows the channel's delay, and ADT
			// is cleared so Setup_Closing has nothing to stop.
			if (found) ControlUnit.SelectedChannel.PulseDelay = delay;
			ShowDelay(ControlUnit.SelectedChannel.PulseDelay);
			AutoLabel.Text = found ? "Found: " + delay : "Not found";
			AutoButton.Enabled = true;
			ADT = null;
		}
		#endregion

		#region Gain
		private int GainRow(int points)
		{
			// Maps 2, 3, 5 and 9 points to rows 0-3. Other counts fall into the next row up, e.g.
			// 4 into row 2.
			return points <= 2 ? 0 : points <= 3 ? 1 : points <= 5 ? 2 : 3;
		}

		/// <summary>
		/// Keeps the current points in their SavedGainPoints row (rows 0-3 for 2, 3, 5 and 9
		/// points) and takes those of the new count; one trackbar a point.
		/// </summary>
		public void ChangeGainPoints(byte points)
		{
			TGainFunction g = ControlUnit.Gain;
			// This saves under the old count's row; it must run before GainPointsCount changes,
			// since GainRow reads the old count here.
			for (int i = 0; i < g.MaxGainPointsCount; i++)
				g.SavedGainPoints[GainRow(g.GainPointsCount), i] = g.GainPoints[i];
			for (int i = 0; i < g.MaxGainPointsCount; i++)
				g.GainPoints[i] = g.SavedGainPoints[GainRow(points), i];
			g.GainPointsCount = points;
			for (int k = 0; k < GainBars.Length; k++)
				GainBars[k].Visible = k < points;
		}

		public void ApplyTrackBars(byte points)
		{
			TGainFunction g = ControlUnit.Gain;
			// Loading is saved and restored so a call from LoadControls keeps it true. Setting
			// Value then does not fire GainBar_Changed into a tune.
			bool l = Loading;
			Loading = true;
			// Bars sample GainPoints evenly. If MaxGainPointsCount is 9, 5 points give step 8/4 =
			// 2 and bars show slots 0, 2, 4, 6, 8, while 3 points give step 4. points must be at
			// least 2, or this divides by zero.
			int step = (g.MaxGainPointsCount - 1) / (points - 1);
			for (int k = 0; k < points; k++)
			{
				GainBars[k].Maximum = g.MaxGain;
				// Clamped to MaxGain, since a TrackBar rejects a Value above Maximum.
				GainBars[k].Value = Math.Min(g.GainPoints[k * step], g.MaxGain);
			}
			g.RebuildGainFunction();
			Loading = l;
		}

		private void GainPointsCombo_Changed(object sender, EventArgs e)
		{
			if (Loading) return;
			// The boxed int must be unboxed as int before it is narrowed to byte.
			byte points = (byte)(int)GainPointsCombo.SelectedItem;
			ChangeGainPoints(points);
			ApplyTrackBars(points);
			Tune();
		}

		private void GainBar_Changed(object sender, EventArgs e)
		{
			if (Loading) return;
			TGainFunction g = ControlUnit.Gain;
			// The Tag k maps back to slot k*step as in ApplyTrackBars; e.g. bar 1 with 3 of 9
			// points writes slot 4. Updating the saved row too keeps the edit across count
			// changes.
			int i = (int)((TrackBar)sender).Tag * ((g.MaxGainPointsCount - 1) / (g.GainPointsCount - 1));
			g.GainPoints[i] = (byte)((TrackBar)sender).Value;
			g.SavedGainPoints[GainRow(g.GainPointsCount), i] = g.GainPoints[i];
			g.RebuildGainFunction();
			Tune();
		}
		#endregion

		#region Positioning, files
		private void SetPositioning()
		{
			PositioningStatus p = 0;
			if (MF.WheelEnabled) p |= PositioningStatus.Wheel;
			if (MF.GPSEnabled) p |= PositioningStatus.GPS;
			// The wheel and GPS flags combine; with neither set, positioning is ManualPS.
			MF.Positioning = p == 0 ? PositioningStatus.ManualPS : p;
		}

		private void WheelCBox_Changed(object sender, EventArgs e)
		{
			if (Loading) return;
			MF.WheelEnabled = WheelCBox.Checked;
			SetPositioning();
		}

		private void WheelButton_Click(object sender, EventArgs e)
		{
			// Written in invariant culture so that WheelDialog.Value, also invariant, reads the
			// same text back.
			WheelDlg.DiameterEdit.Text = MF.WheelDiameter.ToString(System.Globalization.CultureInfo.InvariantCulture);
			WheelDlg.PulsesEdit.Text = MF.PulsesPerRevolution.ToString();
			WheelDlg.DistanceEdit.Text = MF.TraceDistance.ToString(System.Globalization.CultureInfo.InvariantCulture);
			// Values are taken only on OK. The pulse count is truncated to int, e.g. 99.7 gives
			// 99.
			if (WheelDlg.ShowDialog() == DialogResult.OK)
			{
				MF.WheelDiameter = WheelDlg.Value(WheelDlg.DiameterEdit);
				MF.PulsesPerRevolution = (int)WheelDlg.Value(WheelDlg.PulsesEdit);
				MF.TraceDistance = WheelDlg.Value(WheelDlg.DistanceEdit);
			}
		}

		private void GPSCBox_Changed(object sender, EventArgs e)
		{
			if (Loading) return;
			MF.GPSEnabled = GPSCBox.Checked;
			SetPositioning();
		}

		private void GPSIDCBox_Changed(object sender, EventArgs e)
		{
			// This and the handlers below go straight to MainForm and send no tune.
			if (!Loading) MF.GPSID = GPSIDCBox.Checked;
		}

		private void PortEdit_Changed(object sender, EventArgs e)
		{
			if (!Loading) MF.BlueToothPort = PortEdit.Text;
		}

		private void BaudCombo_Changed(object sender, EventArgs e)
		{
			if (!Loading) MF.BlueToothBaudRate = (int)BaudCombo.SelectedItem;
		}

		private void GPSLogCBox_Changed(object sender, EventArgs e)
		{
			if (!Loading) MF.GPSLogging = GPSLogCBox.Checked;
		}

		private void AskCBox_Changed(object sender, EventArgs e)
		{
			if (!Loading) MF.AskFileSave = AskCBox.Checked;
		}

		private string PickFolder(string initial)
		{
			BrowseFolder bf = new BrowseFolder();
			bf.InitialFolder = initial;
			// Cancelling keeps the current folder.
			return bf.ShowDialog() == DialogResult.OK ? bf.FolderName : initial;
		}

		private void LogDirButton_Click(object sender, EventArgs e)
		{
			LogDirLabel.Text = MF.GPSLogDir = PickFolder(MF.GPSLogDir);
		}

		private void DataDirButton_Click(object sender, EventArgs e)
		{
			DataDirLabel.Text = MF.DataDir = PickFolder(MF.DataDir);
		}
		#endregion

		private void SetTabs(bool on)
		{
			// When called off the UI thread, the call re-runs there through Invoke. The Files tab
			// is never changed.
			if (InvokeRequired && IsHandleCreated)
				Invoke(new MethodInvoker(delegate () { SetTabs(on); }));
			else
				foreach (TabPage p in Tabs.TabPages)
					if (p != FilesPage) p.Enabled = on;
		}

		public void DisableTabs()
		{
			SetTabs(false);
		}

		public void EnableTabs()
		{
			SetTabs(true);
		}

		/// <summary>
		/// Every showing starts with FirstRunning set, so the controls are filled once per showing.
		/// The waveform's Graphics is taken per showing too: a closed dialog's window is gone.
		/// </summary>
		private void Setup_Activated(object sender, EventArgs e)
		{
			if (FirstRunning)
			{
				// TDrawThread.PolyExecute puts the battery gauge where the main window has it, so
				// the waveform gets the main window's width.
				Width = MF.Width;
				// The picture box follows the new client width; its height stays 120, so ChHeight
				// is unchanged.
				WavePBox.Width = ClientSize.Width;
				MyWidth = WavePBox.Width - 2 * XSpace;
				CanvasGraph = WavePBox.CreateGraphics();
				LoadControls();
				FirstRunning = false;
			}
		}

		private void Setup_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// A running auto-delay search is asked to stop before the settings file is written.
			if (ADT != null) ADT.RequestStop();
			// Recomputed so that MF.Positioning agrees with the wheel and GPS flags, whatever set
			// them.
			SetPositioning();
			ControlUnit.SaveSettings();
		}

		private void menuItem1_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.OK;
		}
	}
}
