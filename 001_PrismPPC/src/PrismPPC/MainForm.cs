/*
 * Hosts the main window of a Windows CE acquisition program and coordinates its worker threads. It
 * lays out an off-screen 24-bit canvas and a vertical depth scale, then starts a network receive
 * thread, a drawing thread and an optional GPS thread, steering them through the Process state
 * (Initialized, Running, Stopped, Saving). Initialization must run before the first Paint, because
 * Paint uses the Setup dialog it creates to open the receiver. Start_Click and Stop_Click begin
 * and end a survey, sending "P1" and "P0" through the receive object and optionally writing an
 * output file through SEG_Y and a GPS log. Worker threads call the Apply* methods, which run menu
 * and wait-panel updates on the UI thread with Invoke and then wait on a flag; settings are
 * written back to the registry when the form closes.
 */
namespace PrismPPC
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using System.Threading;
	using System.Runtime.InteropServices;
    using Microsoft.Win32;
	using System.IO;
	using System.Text;
    using Microsoft.WindowsMobile.Samples.Location;
	using System.Drawing.Imaging;
	using System.Diagnostics;
    using System.Reflection;
    using System.ComponentModel;


	/// <summary>
	/// Besides the UI, the form is shared state for the helper objects: TTracesArray, TDrawThread,
	/// TReceiveThread, TGPSThread, TBattery, TWarning and THyperbola all receive this form through
	/// MF or a constructor argument, and many fields below are public members reached through that
	/// reference.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MenuItem SetupMenu;
		private System.Windows.Forms.MenuItem StartMenu;
		private System.Windows.Forms.MenuItem StopMenu;
		private System.Windows.Forms.MenuItem ExitMenu;
		private System.Windows.Forms.MainMenu mainMenu1;
		/// <summary>
		/// Loaded from embedded WAV resources in Initialization; markSound and exitSound are built
		/// from the same resource.
		/// </summary>
		private Sound startSound, stopSound, markSound, runSound, exitSound;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuItem3;
		private Splash about;
        public System.Windows.Forms.PictureBox BatteryPBox;
        public System.Windows.Forms.PictureBox ButtonsPBox;
        private System.Windows.Forms.Panel WaitPanel;
        private System.Windows.Forms.Label WaitLabel;
        private System.Windows.Forms.ProgressBar WaitPBar;

        private const string userRoot = "HKEY_CURRENT_USER";

        private const string subkey = "PrismMobile";
        /// <summary>
        /// Full registry path used by every Registry.GetValue and SetValue here,
        /// HKEY_CURRENT_USER\Software\PrismMobile; subkey also serves as the caption of the
        /// activation message boxes.
        /// </summary>
        public const string keyName = userRoot + "\\Software\\" + subkey;

		/// <summary>
		/// Both operands are const strings, so the value is fixed at compile time even though the
		/// constants are declared below it.
		/// </summary>
		public string VersionBuild = MajorVersionBuild + MinorVersionBuild;

        private const string MajorVersionBuild = "Build 16.0606";
        public const string SoftwareCaption = "PrismMobile 1.059";

        private const string MinorVersionBuild = "";
        /// <summary>
        /// Fallbacks: the WheelDiameter and PulsesPerRevolution getters restore these when the
        /// backing field is not positive, and LoadSetupSettings uses them as registry defaults.
        /// </summary>
        public const double DefaultWheelDiameter = 0.126;
        public const int DefaultPulsesPerRevolution = 128;
        private const double TxRxD_500 = 0.35;
        /// <summary>
        /// Speed of light in m/s; with TimeRange in nanoseconds, LightSpeed*1e-9 gives the 0.3 m
        /// per ns used in the depth formulas.
        /// </summary>
        private const double LightSpeed = 3e+08;

        /// <summary>
        /// Backing fields for the three wheel properties; PulsesPerTrace is derived from all three
        /// and is recomputed by each property setter.
        /// </summary>
        private double tracedistance = 0.05;
        private double wheeldiameter = DefaultWheelDiameter;
        private int pulsesperrevolution = DefaultPulsesPerRevolution;
        /// <summary>
        /// Starts at 16; once Initialization has set the wheel properties it becomes
        /// 128/(0.1277*π/0.05) ≈ 15.95.
        /// </summary>
        public double PulsesPerTrace = 16;

        public ProcessStatus Process = ProcessStatus.Initialized;
        public PositioningStatus Positioning = PositioningStatus.Wheel;

        public int RxSamples = 512;
        public int MySamples = 480;
        /// <summary>
        /// Initial values follow the same formulas as ApplySetupSettings for 512 and 480:
        /// 480+(512-480)/2 = 496 and 512-(512&gt;&gt;6) = 504.
        /// </summary>
        public int SpaceCenter = 480 + (512 - 480) / 2;
        public int SpaceQuart = 512 - (512 >> 6);
        public int BatteryQ = 30;
        public double MaxBatteryVoltage = 12.91;

        public int MaxTimeRange = 50;
        public int MaxGain = 84;
        /// <summary>
        /// BitCount drives max_max, (1&lt;&lt;(8+7))-1 = 32767, and the value BitCount+8 = 16
        /// passed to TTracesArray.
        /// </summary>
        public short BitCount = 8;
 
        public bool SwitchDS = true;
        /// <summary>
        /// Every bitmap here is locked in this 24-bit format, so each buffer size is
        /// width*height*3.
        /// </summary>
        public PixelFormat pxf = System.Drawing.Imaging.PixelFormat.Format24bppRgb;

		public Setup SetupDlg;  // modal dialog
		public ActivationDialog ActivationDlg;  // modal dialog
        public int TimeRange;
        /// <summary>
        /// White fill of numBytes bytes that is copied into CanvasBmp whenever the canvas is
        /// cleared.
        /// </summary>
        public byte[] rgbValues;
        public Bitmap CanvasBmp, ScaleBmp;
        /// <summary>
        /// CanvasGraph draws on the form itself, while gxBuffer and gxScale draw on the off-screen
        /// CanvasBmp and ScaleBmp; InitializeObjects disposes and recreates all three.
        /// </summary>
        public Graphics CanvasGraph = null, gxBuffer=null, gxScale=null;
        public IntPtr CanvasDC;
        public IntPtr BitmapDC;
        public int numBytes;
        public int ScaleBytes;
        public byte[] LineRgb;
        public int LineSize;
        public Rectangle CanvasRect; 
        public int MyWidth, MyHeight;   
        public int ChHeight;
        public int ClientHeight;
        public int YSpace;
        public int XSpace;
        public int YOffset;
        public int YTop;
        /// <summary>
        /// Tm holds Environment.TickCount taken when a survey starts.
        /// </summary>
        public int Tm;
        public TBattery Battery;
        public TWarning Warning;
        public THyperbola Hyperbola;
        public int ChannelsQ;
        public TScale BottomScale = null;   // Bottom (Horizontal) Scale
        public TScale LeftScale = null;     // Left (Vertical) Scale
        public int ScaleHeight;
        public int ScaleWidth;
        public double tps = 0;
        /// <summary>
        /// Port handed to TReceiveThread together with IPAddress.
        /// </summary>
        public short IPPort = 23;

        public Rectangle BottomScaleRect, LeftScaleRect;
        public Rectangle CoordRect;
        public Rectangle BatteryRect;
        public Rectangle WarningRect;
        public TDrawThread DrawThrdObj;
        public Thread DrawThrd;
        public Thread SetupThrd;
        public TReceiveThread RecThrdObj;
        public Thread RecThrd;
        /// <summary>
        /// All three events are created fresh in each StartReceiving; MarkMenu_Click sets
        /// markEvent, so StartReceiving must have run before a survey can be marked.
        /// </summary>
        public AutoResetEvent autoEvent;
        public AutoResetEvent drawEvent;
        public AutoResetEvent markEvent;
        public TTracesArray TracesArray;
        public int WheelTracesPerSec = 0;
        /// <summary>
        /// ApplySetupSettings falls back to 56 when the unit reports a rate outside 40..80.
        /// </summary>
        public int TracesPerSec = 56;
        public int DrawTracesLimit = 5;
        public int TracesSpeedTooFast = 60;

		public int DrawTracesWin = 25;
        public int HorizontalSections = 4;
        public int BlueToothBaudRate = 4800;
        public string BlueToothPort;
        public TPalette InitialPalette;

        public bool GPSEnabled = false;
        public TGPSThread GPSThrdObj;
        public double GPSLatNum;
        public double GPSLonNum;
        public double GPS_Z;
        public double GPS_Zgeoid;
        public int GPS_Quality;
        public string GPSString;
        public string GPSLat;
        public string GPSLon;
        public string GPSShortString;

        public bool ApplyBackground = false;

        public int TraceInPixels = 2;
        public bool WheelEnabled = true;
        public bool GPSID = false, GPSLogging = false;
        public StreamWriter GPSLogStream = null;
        public StreamWriter UtsiLogStream = null;
        /// <summary>
        /// Each directory defaults to the executable's folder with a trailing backslash, and
        /// LoadSetupSettings restores that when the registry holds an empty string.
        /// </summary>
        public System.String GPSLogDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
        public System.String HomeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
        public System.String DataDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
        public System.String GPSLogExtension = "txt";

        /// <summary>
        /// Permitivity stays within 1..100 after ChangePermitivity. ZeroPoint is the depth at the
        /// top of the left scale, and MaxDepth is the depth span that TimeRange covers.
        /// </summary>
        public double Permitivity = 5.0;
        public double ZeroPoint = -0.350;
        public double MaxDepth;
        /// <summary>
        /// A double-click on the left scale arms AllowLeftScaleMoving; LeftScaleMoved records that
        /// a drag really happened so MouseUp knows to finish it.
        /// </summary>
        public bool AllowLeftScaleMoving = false, LeftScaleMoved = false;
        public bool AllowHyperbolaDrawing = false;

        /// <summary>
        /// Makes the first Paint start the receiver exactly once.
        /// </summary>
        public bool FirstRunning = true;
        public int Stacking = 1;
        public bool AllowDrawing = false;
        public short Delay = 10;

		/// <summary>
		/// MouseX0/Y0 is where the press began and decides which area a click or double-click hit;
		/// MouseX1/Y1 is the last seen position, used for drag deltas.
		/// </summary>
		private int MouseX0, MouseY0;
		private int MouseX1, MouseY1;

        public FileStream OutFS = null;
        /// <summary>
        /// OutputFile is null when the user declines saving; Start_Click and Stop_Click both check
        /// for that.
        /// </summary>
        public SEG_Y OutputFile = null;

        public int NUM_RANGES = 8;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.MenuItem MarkMenu;
        private bool SomeErrorDetected;
        public bool AskFileSave = true;
        public bool ApplyDelay = false;
        public int max_max;

        public string IPAddress, SSID;
        public string UtsiPort;
        public int UtsiSpeed;

		public string Mask="DAT", Extention=".SGY";
		public bool DisabledMenus = false;
        public MainForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            this.FirstRunning = true;

            this.MinimizeBox = false;
            // The splash receives this form through MF before it is shown; ShowDialog blocks, so
            // the constructor returns only after the splash closes.
            this.about = new Splash();
            this.about.MF = this;
            this.about.timer1.Enabled = true;

            this.about.ShowDialog();

            this.Text = SoftwareCaption;
        }		

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

		#region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.StartMenu = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.StopMenu = new System.Windows.Forms.MenuItem();
            this.menuItem5 = new System.Windows.Forms.MenuItem();
            this.MarkMenu = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.ExitMenu = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.SetupMenu = new System.Windows.Forms.MenuItem();
            this.BatteryPBox = new System.Windows.Forms.PictureBox();
            this.ButtonsPBox = new System.Windows.Forms.PictureBox();
            this.WaitPanel = new System.Windows.Forms.Panel();
            this.WaitPBar = new System.Windows.Forms.ProgressBar();
            this.WaitLabel = new System.Windows.Forms.Label();
            this.WaitPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.StartMenu);
            this.mainMenu1.MenuItems.Add(this.menuItem2);
            this.mainMenu1.MenuItems.Add(this.StopMenu);
            this.mainMenu1.MenuItems.Add(this.menuItem5);
            this.mainMenu1.MenuItems.Add(this.MarkMenu);
            this.mainMenu1.MenuItems.Add(this.menuItem3);
            this.mainMenu1.MenuItems.Add(this.ExitMenu);
            this.mainMenu1.MenuItems.Add(this.menuItem1);
            this.mainMenu1.MenuItems.Add(this.SetupMenu);
            // 
            // StartMenu
            // 
            this.StartMenu.Text = "Start";
            this.StartMenu.Click += new System.EventHandler(this.Start_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Enabled = false;
            this.menuItem2.Text = "|";
            // 
            // StopMenu
            // 
            this.StopMenu.Enabled = false;
            this.StopMenu.Text = "Stop";
            this.StopMenu.Click += new System.EventHandler(this.Stop_Click);
            // 
            // menuItem5
            // 
            this.menuItem5.Enabled = false;
            this.menuItem5.Text = "|";
            // 
            // MarkMenu
            // 
            this.MarkMenu.Enabled = false;
            this.MarkMenu.Text = "Mark";
            this.MarkMenu.Click += new System.EventHandler(this.MarkMenu_Click);
            // 
            // menuItem3
            // 
            this.menuItem3.Enabled = false;
            this.menuItem3.Text = "|";
            // 
            // ExitMenu
            // 
            this.ExitMenu.Text = "Exit";
            this.ExitMenu.Click += new System.EventHandler(this.Exit_Click);
            // 
            // menuItem1
            // 
            this.menuItem1.Enabled = false;
            this.menuItem1.Text = "|";
            // 
            // SetupMenu
            // 
            this.SetupMenu.Text = "SETUP";
            this.SetupMenu.Click += new System.EventHandler(this.Setup_Click);
            // 
            // BatteryPBox
            // 
            this.BatteryPBox.Image = ((System.Drawing.Image)(resources.GetObject("BatteryPBox.Image")));
            this.BatteryPBox.Location = new System.Drawing.Point(12, 124);
            this.BatteryPBox.Name = "BatteryPBox";
            this.BatteryPBox.Size = new System.Drawing.Size(216, 36);
            this.BatteryPBox.Visible = false;
            // 
            // ButtonsPBox
            // 
            this.ButtonsPBox.Image = ((System.Drawing.Image)(resources.GetObject("ButtonsPBox.Image")));
            this.ButtonsPBox.Location = new System.Drawing.Point(17, 63);
            this.ButtonsPBox.Name = "ButtonsPBox";
            this.ButtonsPBox.Size = new System.Drawing.Size(64, 32);
            this.ButtonsPBox.Visible = false;
            // 
            // WaitPanel
            // 
            this.WaitPanel.Controls.Add(this.WaitLabel);
            this.WaitPanel.Controls.Add(this.WaitPBar);
            this.WaitPanel.Location = new System.Drawing.Point(30, 47);
            this.WaitPanel.Name = "WaitPanel";
            this.WaitPanel.Size = new System.Drawing.Size(180, 100);
            this.WaitPanel.Visible = false;
            // 
            // WaitPBar
            // 
            this.WaitPBar.Location = new System.Drawing.Point(10, 70);
            this.WaitPBar.Name = "WaitPBar";
            this.WaitPBar.Size = new System.Drawing.Size(160, 20);
            // 
            // WaitLabel
            // 
            this.WaitLabel.Location = new System.Drawing.Point(10, 14);
            this.WaitLabel.Name = "WaitLabel";
            this.WaitLabel.Size = new System.Drawing.Size(160, 53);
            this.WaitLabel.Text = "Please wait while saving...";
            this.WaitLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // MainForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.WaitPanel);
            this.Controls.Add(this.ButtonsPBox);
            this.Controls.Add(this.BatteryPBox);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Menu = this.mainMenu1;
            this.Name = "MainForm";
            this.Text = SoftwareCaption;
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.MainForm_MouseUp);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.MainForm_Paint);
            this.DoubleClick += new System.EventHandler(this.MainForm_DoubleClick);
            this.Activated += new System.EventHandler(this.MainForm_Activated);
            this.Click += new System.EventHandler(this.MainForm_Click);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MainForm_MouseDown);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.MainForm_MouseMove);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyDown);
            this.WaitPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

		#endregion

        /// <summary>
        /// Constructing MainForm already runs the splash dialog before Application.Run starts the
        /// message loop.
        /// </summary>
        static void Main()
        {
            Application.Run(new MainForm());
        }

		/// <summary>
		/// Native kernel call from coredll; only GetDeviceID uses it.
		/// </summary>
		[DllImport("coredll.dll", EntryPoint = "KernelIoControl")]
		private static extern bool KernelIoControl(int IoControlCode, IntPtr InputBuffer, int InputBufferSize, byte[] OutputBuffer, int OutputBufferSize, ref int BytesReturned);
		private static int FILE_DEVICE_HAL = 0x00000101;
		private static int FILE_ANY_ACCESS = 0x00000000;
		private static int METHOD_BUFFERED = 0x00000000;
		/// <summary>
		/// Packs the request the way the Windows CE CTL_CODE macro does: device type 0x101 in bits
		/// 16 and up and function 21 in bits 2 and up, giving 0x01010054.
		/// </summary>
		private static int IOCTL_HAL_GET_DEVICEID = ((FILE_DEVICE_HAL) << 16) | ((FILE_ANY_ACCESS) << 14) | ((21) << 2) | (METHOD_BUFFERED);
		const byte uuid_size=16;
		/// <summary>
		/// uuid holds the 16-byte device identifier and activate holds the 16 expected key bytes,
		/// both filled by GetDeviceID; Initialization allocates them, so GetDeviceID and CheckIt
		/// need it to have run first.
		/// </summary>
		public byte[] uuid;
		public byte[] activate;
        public double WheelDiameter
        {
            get
            {
                // The getter repairs a non-positive field, and the setter ignores any value
                // outside the open range 0..2 without raising an error.
                if(wheeldiameter<=0)
                    wheeldiameter=DefaultWheelDiameter;
                return wheeldiameter;
            }
            set
            {
                if(value>0&&value<2)
                {
                    wheeldiameter=value;
                    // PulsesPerTrace is pulses per revolution divided by revolutions per trace
                    // distance, e.g. 128/(0.126*π/0.05) ≈ 16.17 for the default wheel.
                    PulsesPerTrace=pulsesperrevolution/(value*Math.PI/tracedistance);
                }
            }
        }

        public int PulsesPerRevolution
        {
            get
            {
                if(pulsesperrevolution<=0)
                    pulsesperrevolution=DefaultPulsesPerRevolution;
                return pulsesperrevolution;
            }
            set
            {
                // Only 1..4096 is accepted, and other values leave both the field and
                // PulsesPerTrace unchanged.
                if(value>0&&value<=4096)
                {
                    pulsesperrevolution=value;
                    PulsesPerTrace=value/(wheeldiameter*Math.PI/tracedistance);
                }
            }
        }

        public double TraceDistance
        {
            get
            {
                if(tracedistance<=0)
                    tracedistance=0.05;
                return tracedistance;
            }
            set
            {
                // Any positive distance is accepted; it is the divisor of the circumference, so
                // halving it halves PulsesPerTrace.
                if(value>0)
                {
                    tracedistance=value;
                    PulsesPerTrace=pulsesperrevolution/(wheeldiameter*Math.PI/value);
                }
            }
        }

        public int TimeRangeSamples
        {
            get
            {
                // Reports -1 while no trace buffer exists, and in that state the setter does
                // nothing.
                if(TracesArray!=null)
                    return TracesArray.Samples;
                else
                    return -1;
            }
            set
            {
                if(TracesArray!=null)
                    TracesArray.Samples=value;
            }
        }

        public void DisableMenus()
        {
            // Also disables the Setup dialog tabs; with DisabledMenus set, ArrangeMenus leaves
            // only Setup and Exit enabled.
            SetupDlg.DisableTabs();
            DisabledMenus=true;
            ApplyMenuStatuss();
        }

        public void EnableMenus()
        {
            SetupDlg.EnableTabs();
            DisabledMenus=false;
            ApplyMenuStatuss();
        }

        /// <summary>
        /// Reads the hardware device ID, reduces it to 16 bytes in uuid, derives the expected
        /// activation bytes in activate, and returns uuid as text.
        /// </summary>
        string GetDeviceID()
		{
			byte[] outbuffer = new byte[256];
			byte[] natealg = new byte[16];
			int sizeout=outbuffer.Length;
			int num_got=0;
			bool ret=KernelIoControl(IOCTL_HAL_GET_DEVICEID, System.IntPtr.Zero, 0, outbuffer, sizeout, ref num_got);
			if(!ret)
			{
				// If the call fails, null is returned and uuid and activate keep their previous
				// contents.
				return null;
			}
  
			// These read the Windows CE DEVICE_ID header: the preset ID offset at byte 4 and the
			// platform ID offset and length at bytes 12 and 16.
			int start_dev  = System.BitConverter.ToInt32(outbuffer, 4);
			int start_chip = System.BitConverter.ToInt32(outbuffer, 12);
			int chip_size  = System.BitConverter.ToInt32(outbuffer, 16);

			byte lastbyte=0x4E;

			int ilao;
			for(ilao=0;ilao<16;ilao++) natealg[ilao]=0;

			// Eight preset-ID bytes and then up to eight platform-ID bytes are chained: each
			// output byte is its input byte XORed with the input byte before it, with a fixed
			// starting value for the first. Platform bytes that would land past position 15 are
			// skipped.
			for(ilao=0;ilao<8;ilao++)
			{
				natealg[ilao]=((byte)(outbuffer[ilao+start_dev]^lastbyte));
				lastbyte=outbuffer[ilao+start_dev];
			}
			for(ilao=0;ilao<chip_size;ilao++)
			{
				if(ilao+8<16) 
				{
					natealg[ilao+8]=((byte)(outbuffer[ilao+start_chip]^lastbyte));
					lastbyte=outbuffer[ilao+start_chip];
				}
			}

			// Reorders the bytes so that uuid[4i+k] takes natealg[4k+3-i], which reads each group
			// of four backwards, e.g. uuid[1] = natealg[7] and uuid[4] = natealg[2].
			for(ilao=0;ilao<4;ilao++) 
			{
				uuid[4*ilao]=natealg[3-ilao];
				uuid[4*ilao+1]=natealg[7-ilao];
				uuid[4*ilao+2]=natealg[11-ilao];
				uuid[4*ilao+3]=natealg[15-ilao];
			}

			int cl;
			int wl, fl, x, li;
			Random rnd;
			// Each 4-byte group of uuid, read little-endian as an int, seeds a System.Random whose
			// first four Next(256) values fill a group of activate. Group cl fills group 3-cl, so
			// the last uuid group yields the first key bytes.
			for(cl=3;cl>=0;cl--) 
			{
				li=4*cl;
				wl=0;
				fl=0;
				for(x=li; x<li+4; x++, wl++) fl+=(uuid[x]<<(wl*8));
				rnd=new Random(fl);
				li=4*(3-cl);
				for(x=li; x<li+4; x++) activate[x]=((byte)(rnd.Next(256)));
			}
			// Formatted as 32 upper-case hex digits in four dash-separated groups of eight; this
			// is the request code shown in the activation dialog.
			StringBuilder macAddress=new StringBuilder();
			for(cl=0; cl<16; cl++)
			{
				if(cl>0 && cl%4==0) macAddress.Append("-");
				macAddress.Append(string.Format("{0:X2}",uuid[cl]));
			}

            return macAddress.ToString();
        }


		/// <summary>
		/// Returns true only when the registry value Activation equals activate, formatted like the
		/// device ID. When the device ID cannot be read it returns false without showing any
		/// dialog.
		/// </summary>
		public bool CheckIt()
		{
            bool result=false;
            string id = GetDeviceID();
            string act;
            StringBuilder activate_str=new StringBuilder();
            int cl;
            if(id != null)
            {
                for (cl=0; cl<16; cl++)
                {
                    if(cl>0 && cl%4==0) activate_str.Append("-");
                    activate_str.Append(string.Format("{0:X2}",this.activate[cl]));
                }

                try
                {
                    act = Convert.ToString(Registry.GetValue(keyName, "Activation", ""));
                    // On mismatch the dialog is pre-filled with the request code and the stored
                    // value. Whatever is entered is upper-cased and stored before the comparison,
                    // so a wrong entry is saved as well.
                    if (act != activate_str.ToString())
                    {
                        this.ActivationDlg = new ActivationDialog();
                        this.ActivationDlg.RequestEdit.Text = id;
                        this.ActivationDlg.KeyEdit.Text = act;
                        this.ActivationDlg.ShowDialog();
						Registry.SetValue(keyName, "Activation", ActivationDlg.KeyEdit.Text.ToUpper());
						if (this.ActivationDlg.KeyEdit.Text.ToUpper() != activate_str.ToString())
						{
							// This throw, like any registry failure in the try, lands in the
							// catch, which reports the copy as not activated, closes the form and
							// leaves result false.
							throw (new Exception("Invalid Activation key!"));
						}
						MessageBox.Show("Thank you. Your copy of PrismMoblie is activated.", MainForm.subkey, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
						result = true;
                    }
                    else
                        result=true;
                }
                catch (Exception)
                {
                    MessageBox.Show("Invalid Activation key! This copy of PrismMobile is not activated and cannot be used!", MainForm.subkey, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    this.Close();
                }
            }

            return result;
		}

        public void Initialization()
        {
            // 32767 for the default BitCount of 8.
            this.max_max=(1<<(this.BitCount+7))-1;

            this.DisabledMenus=false;
            startSound = new Sound(Assembly.GetExecutingAssembly().GetManifestResourceStream("PrismPPC.LETSGO.WAV"));
            stopSound = new Sound(Assembly.GetExecutingAssembly().GetManifestResourceStream("PrismPPC.STOPPED.WAV"));
            markSound = new Sound(Assembly.GetExecutingAssembly().GetManifestResourceStream("PrismPPC.chimes.wav"));
            runSound = new Sound(Assembly.GetExecutingAssembly().GetManifestResourceStream("PrismPPC.tada.wav"));
            exitSound = new Sound(Assembly.GetExecutingAssembly().GetManifestResourceStream("PrismPPC.chimes.wav"));

            runSound.Play();

            this.InitialPalette=new TPalette();
            // Each property setter recomputes PulsesPerTrace, so with these values it ends at
            // about 15.95.
            this.TraceDistance=0.05;
            this.WheelDiameter=0.1277;
            this.PulsesPerRevolution=DefaultPulsesPerRevolution;
            this.PulsesPerTrace=this.PulsesPerRevolution/(this.WheelDiameter*Math.PI/this.TraceDistance);

            SetupDlg=new Setup(this);
            this.SetupDlg.WheelDlg.DefaultWheelDiameter=DefaultWheelDiameter;
            this.SetupDlg.WheelDlg.DefaultPulsesPerRevolution=DefaultPulsesPerRevolution;
            
            // Allocated before GetDeviceID can run, because that method writes into both arrays.
            this.uuid=new byte[uuid_size];
            this.activate=new byte[uuid_size];
            // InitializeObjects must come first: TBattery receives gxBuffer, and THyperbola
            // receives a rectangle built from LeftScaleRect, both computed there.
            InitializeObjects();

            this.InitializeReceivingObjects();

            // LoadSetupSettings calls ChangePermitivity, which draws the left scale, so the
            // bitmaps must already exist. ReInit then applies the loaded Delay.
            this.LoadSetupSettings();
            this.TracesArray.ReInit(this.Stacking,this.Delay);

            this.SetupThrd=null;

            this.Process=ProcessStatus.Initialized;

            // The form starts with every menu disabled except Setup and Exit.
            this.DisableMenus();
        }

        private void LoadSetupSettings()
        {
            SomeErrorDetected = false;
            try
            {
				// SavedGainPoints keeps one row per point count, stored under GainPoints2_,
				// GainPoints3_, GainPoints5_ and GainPoints9_. GainPoints is read from the keys of
				// the current count, e.g. GainPoints9_0 onward for the default of 9.
				SetupDlg.ControlUnit.Gain.GainPointsCount = Convert.ToByte(Registry.GetValue(keyName, "GainPointsCount", 9));
				byte ptnts = SetupDlg.ControlUnit.Gain.GainPointsCount;
				for (int pt = 0; pt < SetupDlg.ControlUnit.Gain.MaxGainPointsCount; pt++)
				{
					SetupDlg.ControlUnit.Gain.SavedGainPoints[0, pt] = Convert.ToByte(Registry.GetValue(keyName, "GainPoints2_" + pt.ToString(), 0));
					SetupDlg.ControlUnit.Gain.SavedGainPoints[1, pt] = Convert.ToByte(Registry.GetValue(keyName, "GainPoints3_" + pt.ToString(), 0));
					SetupDlg.ControlUnit.Gain.SavedGainPoints[2, pt] = Convert.ToByte(Registry.GetValue(keyName, "GainPoints5_" + pt.ToString(), 0));
					SetupDlg.ControlUnit.Gain.SavedGainPoints[3, pt] = Convert.ToByte(Registry.GetValue(keyName, "GainPoints9_" + pt.ToString(), 0));
					SetupDlg.ControlUnit.Gain.GainPoints[pt] = Convert.ToByte(Registry.GetValue(keyName, "GainPoints" + ptnts.ToString() + "_" + pt.ToString(), 0));
				}
				SetupDlg.ChangeGainPoints(ptnts);
				SetupDlg.ApplyTrackBars(ptnts);
				UtsiPort = Convert.ToString(Registry.GetValue(keyName, "UtsiPort", "COM1"));

				try
				{
					// A value that cannot be converted falls back to 57600 without abandoning the
					// rest of the load.
					UtsiSpeed = Convert.ToInt32(Registry.GetValue(keyName, "UtsiSpeed", 57600));
				}
				catch (Exception)
				{
					UtsiSpeed = 57600;
				}

				IPAddress = Convert.ToString(Registry.GetValue(keyName, "IPAddress", "192.168.0.10"));
				// An empty stored IPAddress sends the whole load down the defaults path below, and
				// so does any exception in this block.
				if (IPAddress != "")
				{
					Delay = Convert.ToInt16(Registry.GetValue(keyName, "Delay", 10));
					ApplyDelay = Convert.ToBoolean(Registry.GetValue(keyName, "ApplyDelay", 0));
					SSID = Convert.ToString(Registry.GetValue(keyName, "SSID", "DigAssit"));
					WheelEnabled = Convert.ToBoolean(Registry.GetValue(keyName, "WheelEnabled", 1));
					WheelDiameter = Convert.ToDouble(Registry.GetValue(keyName, "WheelDiameter", DefaultWheelDiameter));
					PulsesPerRevolution = Convert.ToInt32(Registry.GetValue(keyName, "PulsesPerRevolution", DefaultPulsesPerRevolution));
					BlueToothPort = Convert.ToString(Registry.GetValue(keyName, "BlueToothPort", "COM6"));
					GPSEnabled = Convert.ToBoolean(Registry.GetValue(keyName, "GPSEnabled", 0));
					GPSID = Convert.ToBoolean(Registry.GetValue(keyName, "GPSID", 0));
					BlueToothBaudRate = Convert.ToInt32(Registry.GetValue(keyName, "BlueToothBaudRate", 4800));
					GPSLogDir = Convert.ToString(Registry.GetValue(keyName, "GPSLogDir", GPSLogDir));
					if (GPSLogDir == "")
						GPSLogDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\";
					DataDir = Convert.ToString(Registry.GetValue(keyName, "DataDir", DataDir));
					if (DataDir == "")
						DataDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\";
					// ZeroPoint is read before Permitivity. ChangePermitivity rescales ZeroPoint
					// only when MaxDepth is already positive, so on the first load the stored
					// value is kept.
					ZeroPoint = Convert.ToDouble(Registry.GetValue(keyName, "ZeroPoint", ZeroPoint));
					Permitivity = Convert.ToDouble(Registry.GetValue(keyName, "Permitivity", 5));
					ChangePermitivity(this.Permitivity);
					// Positioning is stored as a 16-bit number and cast back to the enum.
					Positioning = (PositioningStatus)Convert.ToInt16(Registry.GetValue(keyName, "Positioning", 2));
					AskFileSave = Convert.ToBoolean(Registry.GetValue(keyName, "AskFileSave", 0));
					Mask = Convert.ToString(Registry.GetValue(keyName, "Mask", Mask));
					Extention = Convert.ToString(Registry.GetValue(keyName, "Extention", Extention));
					GPSLogging = Convert.ToBoolean(Registry.GetValue(keyName, "GPSLogging", 0));
					// TraceDistance goes through its setter, so PulsesPerTrace ends up computed
					// from the loaded diameter, pulse count and distance.
					TraceDistance = Convert.ToDouble(Registry.GetValue(keyName, "TraceDistance", 0.05));
					InitialPalette.LoadPaletteFromRegistry(keyName, "InitialPalette");
				}
				else
				{
					SomeErrorDetected = true;
				}
            }
            catch(Exception)
            {
                SomeErrorDetected = true;
            }

            // The defaults reset the network, wheel, GPS, scale and file options. Gain points,
            // UtsiPort and IPAddress stay as they were when the failure happened.
            if(SomeErrorDetected)
            {
                this.Delay=10;
                this.ApplyDelay=false;
                this.SSID="ZondGPR";
                this.WheelEnabled=true;
                this.BlueToothPort="COM6";
                this.GPSEnabled=false;
                this.GPSID=false;
                this.BlueToothBaudRate=4800;
                this.GPSLogDir=System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)+"\\";
                this.DataDir=System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)+"\\";
                this.ZeroPoint=-350.0/1000;
                this.Permitivity=5.0;
                ChangePermitivity(this.Permitivity);
                this.Positioning=PositioningStatus.ManualPS;
                this.AskFileSave=true;
                this.Mask="DAT";
                this.Extention=".SGY";
                this.GPSLogging=false;
                this.TraceDistance=0.05;
            }
        }

        /// <summary>
        /// Mirrors LoadSetupSettings key for key, including every row of SavedGainPoints and the
        /// current GainPoints under the key of the current count; MainForm_Closing calls it.
        /// </summary>
        private void SaveSetupSettings()
        {
            int ptnts=this.SetupDlg.ControlUnit.Gain.GainPointsCount;

			Registry.SetValue(keyName, "GainPointsCount", SetupDlg.ControlUnit.Gain.GainPointsCount);
			for (int pt = 0; pt < SetupDlg.ControlUnit.Gain.MaxGainPointsCount; pt++)
			{
				Registry.SetValue(keyName, "GainPoints2_" + pt.ToString(), SetupDlg.ControlUnit.Gain.SavedGainPoints[0, pt]);
				Registry.SetValue(keyName, "GainPoints3_" + pt.ToString(), SetupDlg.ControlUnit.Gain.SavedGainPoints[1, pt]);
				Registry.SetValue(keyName, "GainPoints5_" + pt.ToString(), SetupDlg.ControlUnit.Gain.SavedGainPoints[2, pt]);
				Registry.SetValue(keyName, "GainPoints9_" + pt.ToString(), SetupDlg.ControlUnit.Gain.SavedGainPoints[3, pt]);
				Registry.SetValue(keyName, "GainPoints" + ptnts.ToString() + "_" + pt.ToString(), SetupDlg.ControlUnit.Gain.GainPoints[pt]);
			}
			Registry.SetValue(keyName, "TimeRange", TimeRange);
			Registry.SetValue(keyName, "Stacking", Stacking);
			Registry.SetValue(keyName, "Delay", Delay);
			// An empty IPAddress is not written, so the stored address stays as it was.
			if (IPAddress != "")
				Registry.SetValue(keyName, "IPAddress", IPAddress);
			Registry.SetValue(keyName, "UtsiPort", UtsiPort);
			Registry.SetValue(keyName, "UtsiSpeed", UtsiSpeed);
			Registry.SetValue(keyName, "SSID", SSID);
			Registry.SetValue(keyName, "WheelEnabled", WheelEnabled);
			Registry.SetValue(keyName, "WheelDiameter", WheelDiameter);
			Registry.SetValue(keyName, "PulsesPerRevolution", PulsesPerRevolution);
			Registry.SetValue(keyName, "BlueToothPort", BlueToothPort);
			Registry.SetValue(keyName, "BlueToothBaudRate", BlueToothBaudRate);
			Registry.SetValue(keyName, "GPSEnabled", GPSEnabled);
			Registry.SetValue(keyName, "GPSID", GPSID);
			Registry.SetValue(keyName, "Positioning", (Int16)Positioning);
			Registry.SetValue(keyName, "GPSLogDir", GPSLogDir);
			Registry.SetValue(keyName, "DataDir", DataDir);
			Registry.SetValue(keyName, "ZeroPoint", ZeroPoint);
			Registry.SetValue(keyName, "Permitivity", Permitivity);
			Registry.SetValue(keyName, "ApplyDelay", ApplyDelay);
			Registry.SetValue(keyName, "AskFileSave", AskFileSave);
			Registry.SetValue(keyName, "TraceDistance", TraceDistance);
			Registry.SetValue(keyName, "GPSLogging", GPSLogging);
			if (InitialPalette != null)
			{
				InitialPalette.SavePaletteToRegistry(keyName, "InitialPalette");
			}
        }

        /// <summary>
        /// Recomputes the layout from the client size, recreates the canvas and scale bitmaps with
        /// their Graphics, and clears the canvas to white.
        /// </summary>
        private void InitializeObjects()
        {
            YOffset=34;
            YSpace=10;
            XSpace=4;

            ScaleHeight=10;
            ScaleWidth=28;

            YTop=BatteryPBox.Size.Height;

            ChannelsQ=1;

            // With the designer size 240x268: MyWidth = 240-8-28 = 204, MyHeight = 268-34-10-36 =
            // 188, and ChHeight = 188-10 = 178 for one channel.
            MyWidth=this.ClientSize.Width-XSpace*2-ScaleWidth;
            // Rounding the width down to a multiple of 4 makes each 24-bit row exactly MyWidth*3
            // bytes with no stride padding. The flat Marshal.Copy of rgbValues and the one-row
            // LineSize rely on that.
            MyWidth=4*(MyWidth/4);
            ClientHeight=this.ClientSize.Height;
            MyHeight=ClientHeight-YOffset-ScaleHeight-YTop;
            ChHeight=(int)((double)MyHeight/ChannelsQ)-YSpace;

            if(gxBuffer!=null) gxBuffer.Dispose();
            if(CanvasBmp!=null) CanvasBmp.Dispose();
		    CanvasBmp=new Bitmap(MyWidth,ClientHeight);

            // 204*268*3 = 164016 bytes for the example layout.
            numBytes=MyWidth*ClientHeight*3;
            
            if(gxScale!=null) gxScale.Dispose();
            if(ScaleBmp!=null) ScaleBmp.Dispose();
            ScaleBmp=new Bitmap(ScaleWidth,ChHeight);
            ScaleBytes=ScaleWidth*ChHeight*3;

            // The buffers are reallocated only when their size changed, so a resize to the same
            // layout keeps them.
            if(rgbValues==null || (rgbValues!=null && rgbValues.Length!=numBytes))
                rgbValues=new byte[numBytes];
            
            LineSize=MyWidth*3;

            if(CanvasGraph!=null) CanvasGraph.Dispose();
            CanvasGraph=this.CreateGraphics();

            if(LineRgb==null || (LineRgb!=null && LineRgb.Length!=LineSize))
                LineRgb=new byte[LineSize];

            CanvasRect=new Rectangle(0,0,MyWidth,ClientHeight);
            BottomScaleRect = new Rectangle(ScaleWidth+XSpace,YTop+MyHeight,MyWidth,ScaleHeight);
            LeftScaleRect = new Rectangle(XSpace,YTop,ScaleWidth,ChHeight);
            // The top strip of height YTop is split 60/40 between coordinates and battery: 122 and
            // 80 pixels for MyWidth 204.
            CoordRect=new Rectangle(0,0,(int)(0.6*MyWidth),YTop);
            BatteryRect=new Rectangle((int)(0.6*MyWidth)+1,0,(int)(0.4*MyWidth)-1,YTop);
            // Placed YOffset*2+ScaleHeight*2 above the bottom edge: top = 268-68-20 = 180.
            WarningRect=new Rectangle(0,ClientHeight-YOffset*2-ScaleHeight*2,MyWidth,YOffset);

		    int i;
		    for(i=0;i<numBytes;i++)
			    rgbValues[i]=255;

            // Copies the all-255 buffer, which is white, into the bitmap; UnlockBits runs in
            // finally, so the bitmap is released even if the copy throws.
            BitmapData bmpData = CanvasBmp.LockBits(CanvasRect,ImageLockMode.ReadWrite,pxf);
            try
            {
                IntPtr prt=bmpData.Scan0;
                System.Runtime.InteropServices.Marshal.Copy(rgbValues,0,prt,numBytes);
            }
            finally
            {
                CanvasBmp.UnlockBits(bmpData);
            }

            this.gxBuffer=Graphics.FromImage(CanvasBmp);
            this.gxScale=Graphics.FromImage(ScaleBmp);
            // Hyperbola is rebuilt for the new canvas rectangle only when one already exists;
            // InitializeReceivingObjects creates the first one.
            if(Hyperbola!=null)
                this.Hyperbola=new THyperbola(this,new Rectangle(LeftScaleRect.Right,LeftScaleRect.Top,MyWidth,ChHeight));
        }

		/// <summary>
		/// Builds the trace buffer and the helper objects that hold this form, and expects
		/// InitializeObjects to have set gxBuffer and LeftScaleRect.
		/// </summary>
		private void InitializeReceivingObjects()
		{
            // The gain function is rebuilt only when the Setup dialog, its control unit and Gain
            // all exist.
            if(this.SetupDlg!=null && this.SetupDlg.ControlUnit!=null && this.SetupDlg.ControlUnit.Gain!=null)
                this.SetupDlg.ControlUnit.Gain.RebuildGainFunction();

            // MySamples is used as both the maximum and the current sample count, along with the
            // value BitCount+8 (16 by default).
            this.TracesArray=new TTracesArray(this.DrawTracesWin,this.MySamples,this.MySamples,this.Stacking,
                this.Delay,(byte)(this.BitCount+8));
            this.TracesArray.MF=this;

            // TimeRangeSamples forwards to TracesArray.Samples, so this step has to follow the
            // construction above.
            if(this.SetupDlg!=null && this.SetupDlg.ControlUnit!=null)
                this.TimeRangeSamples=this.SetupDlg.ControlUnit.SelectedChannel.TimeRangeSamples;
            else
                this.TimeRangeSamples=this.MySamples;

            this.Battery=new TBattery(this,this.gxBuffer);

            this.Warning=new TWarning();
            this.Warning.MF=this;

            this.Hyperbola=new THyperbola(this,new Rectangle(LeftScaleRect.Right,LeftScaleRect.Top,MyWidth,ChHeight));
            this.Hyperbola.MF=this;

            this.DrawThrdObj=new TDrawThread();
            this.DrawThrdObj.MF=this;
            this.DrawThrdObj.SD=this.SetupDlg;
		}	

        public void UtsiLogWriteLine(string str)
        {
        }

		public void StartReceiving()
		{
			// A new receive object is built for IPAddress and IPPort on every call and given the
			// control unit's tune command.
			this.RecThrdObj=new TReceiveThread(this.IPAddress,this.IPPort,this);
			this.RecThrdObj.AssignTuneMessage(this.SetupDlg.ControlUnit.TuneCommand);
            autoEvent=new AutoResetEvent(false);
            drawEvent=new AutoResetEvent(false);
            markEvent=new AutoResetEvent(false);

            // Without a client no thread is started, but RecThrdObj stays set; Setup_Click uses
            // it, and Start_Click checks it together with WhoIsed.
            if(this.RecThrdObj.client!=null)
            {
                this.RecThrd=new Thread(new ThreadStart(this.RecThrdObj.Execute));
                this.RecThrd.Name="ReceiveThread";
                this.RecThrd.Priority=ThreadPriority.Highest;
                this.RecThrd.Start();
            }
        }

        public void StopReceiving()
        {
            // Does nothing when no receive thread was started.
            if(this.RecThrd!=null)
            {
                this.RecThrdObj.RequestStop();
                RecThrd.Join(100);			// Wait 0.1 secs for it
                RecThrd.Abort();			// Kill, if not responding
                this.RecThrd=null;
            }
        }

        /// <summary>
        /// Enables menu items from Process. Initialized and Stopped allow Setup, Start and Exit,
        /// Running allows Stop and Mark, and Saving allows only Exit; with DisabledMenus set, only
        /// Setup and Exit. It ends by setting MenuApplied, which ApplyMenuStatuss waits for.
        /// </summary>
        private void ArrangeMenus()
        {
            if(!this.DisabledMenus)
            {
                switch(this.Process)
                {
                    case ProcessStatus.Initialized:
                        this.SetupMenu.Enabled=true;
                        this.StartMenu.Enabled=true;
                        this.StopMenu.Enabled=false;
                        this.MarkMenu.Enabled=false;
                        this.ExitMenu.Enabled=true;
                        break;
                    case ProcessStatus.Running:
                        this.SetupMenu.Enabled=false;
                        this.StartMenu.Enabled=false;
                        this.StopMenu.Enabled=true;
                        this.MarkMenu.Enabled=true;
                        this.ExitMenu.Enabled=false;
                        break;
                    case ProcessStatus.Stopped:
                        this.SetupMenu.Enabled=true;
                        this.StartMenu.Enabled=true;
                        this.StopMenu.Enabled=false;
                        this.MarkMenu.Enabled=false;
                        this.ExitMenu.Enabled=true;
                        break;
                    case ProcessStatus.Saving:
                        this.SetupMenu.Enabled=false;
                        this.StartMenu.Enabled=false;
                        this.StopMenu.Enabled=false;
                        this.MarkMenu.Enabled=false;
                        this.ExitMenu.Enabled=true;
                        break;
                }
            }
            else
            {
                this.StartMenu.Enabled=false;
                this.StopMenu.Enabled=false;
                this.MarkMenu.Enabled=false;
                this.SetupMenu.Enabled=true;
                this.ExitMenu.Enabled=true;
            }

            MenuApplied=true;
        }

        /// <summary>
        /// Callable from any thread: off the UI thread it Invokes ArrangeMenus, which blocks until
        /// that has run, then waits until MenuApplied is true. The flag is cleared first, so the
        /// wait only ends after this update.
        /// </summary>
        private void ApplyMenuStatuss()
        {
            this.MenuApplied = false;
            if (this.InvokeRequired)
            {
                this.Invoke(new PrettyMuchUselessDelegate(this.ArrangeMenus));
            }
            else
                ArrangeMenus();
				
            do{}
            while(!MenuApplied);
        }

		/// <summary>
		/// Parameterless delegate used for every Invoke in this form; arguments travel through
		/// fields such as swpCaption instead.
		/// </summary>
		private delegate void PrettyMuchUselessDelegate();

		private void Setup_Click(object sender, System.EventArgs e)
		{
            // Ignored during a survey. While the dialog is open, Process is Running, so Start,
            // Setup, Exit and layout on resize are refused while PolyExecute draws on a background
            // thread.
            if(Process != ProcessStatus.Running)
            {
                Process=ProcessStatus.Initialized;
                ApplyMenuStatuss();
                SetupThrd=new Thread(new ThreadStart(this.DrawThrdObj.PolyExecute));
                SetupThrd.Name="SetupDrawingThread";
                SetupThrd.Priority=ThreadPriority.Normal;
                DrawThrdObj.ResumeTerminateVar();
                Process=ProcessStatus.Running;
                SetupThrd.Start();

                // "P1" is sent through the receive object before the dialog opens and "P0" after
                // it closes, the same pair Start_Click and Stop_Click send; the three fields are
                // set together each time.
                RecThrdObj.TransmitterMessage="P1";
                RecThrdObj.NeedSynchro=false;
                RecThrdObj.SendTransmitterMessage=true;
                this.SetupDlg.FirstRunning=true;
                SetupDlg.ShowDialog();

                RecThrdObj.TransmitterMessage="P0";
                RecThrdObj.NeedSynchro=false;
                RecThrdObj.SendTransmitterMessage=true;
                DrawThrdObj.RequestStop();
                SetupThrd.Join(100);			// Wait 0.1 secs for it
                SetupThrd.Abort();			// Kill, if not responding
                SetupThrd=null;
                Process=ProcessStatus.Initialized;
                // Clears the whole client area to the back colour, then applies the settings
                // chosen in the dialog, which also redraws the left scale through
                // ChangePermitivity.
                using(SolidBrush back=new SolidBrush(this.BackColor))
                    CanvasGraph.FillRectangle(back,
                        new Rectangle(0,0,this.ClientSize.Width,this.ClientSize.Height));
                ApplySetupSettings(this.SetupDlg.ControlUnit);
            }
		}

        /// <summary>
        /// Builds a fresh vertical TScale from ZeroPoint to ZeroPoint+MaxDepth with a 0.1 step,
        /// renders it into ScaleBmp and copies that to LeftScaleRect on the form. It needs
        /// ScaleBmp, gxScale and CanvasGraph from InitializeObjects.
        /// </summary>
        public void DrawLeftScale()
        {
            LeftScale=new TScale(this,ScaleOrientation.soVertical,LeftScaleRect,ZeroPoint,MaxDepth+ZeroPoint,0.1);

            unsafe
            {
		        BitmapData bmpData = ScaleBmp.LockBits(new Rectangle(0,0,LeftScaleRect.Width,LeftScaleRect.Height),ImageLockMode.ReadWrite,pxf);
                try
                {
                    byte* prt=(byte*) bmpData.Scan0.ToPointer();
                    // A row of 28*3 = 84 bytes is a multiple of 4, so the rows have no padding,
                    // one flat loop whitens the whole bitmap, and 84 is also the stride given to
                    // DrawScale.
                    int i=ScaleWidth*ChHeight*3;
                    for(int nx=0;nx<i;nx++)
                        prt[nx]=255;
            
                    LeftScale.DrawScale(prt,0,ScaleWidth*3);
                }
                finally
                {
                    ScaleBmp.UnlockBits(bmpData);
                }
            }

            LeftScale.DrawTextLabels(this.gxScale,false);

            CanvasGraph.DrawImage(ScaleBmp,LeftScaleRect.Left,LeftScaleRect.Top);
        }

		private void Start_Click(object sender, System.EventArgs e)
		{
            // Starts only from Initialized or Stopped, and only when a receive object exists and
            // reports WhoIsed.
            if(Process!=ProcessStatus.Running && Process!=ProcessStatus.Saving && RecThrdObj!=null
                && this.RecThrdObj.WhoIsed==true)
            {
                // HideWaitPanel sets Process to Stopped and refreshes the menus first, so a Cancel
                // below leaves the form Stopped.
                this.HideWaitPanel();

                DialogResult dr;
                    // Yes creates an output file, No runs without one and Cancel aborts the start;
                    // with AskFileSave off, a file is always created.
                    if(AskFileSave==true)
                    {
                        dr=MessageBox.Show("Do you want to save data to a file?","Data acquisition",
                        MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1);
                        if(dr==DialogResult.Yes)
                        {
                            OutputFile=new SEG_Y(this.DataDir,this);
                        }
                        else
                            if(dr==DialogResult.No)
                                OutputFile=null;
                            else
                                return;
                    }
                    else
                    {
                        OutputFile=new SEG_Y(this.DataDir,this);
                    }

                if(OutputFile!=null)
				{
                    OutputFile.WriteHeader();
				}

                int i;
                for(i=0;i<numBytes;i++)
                    rgbValues[i]=255;
                if(CanvasBmp==null)
                {
                    InitializeObjects();
                }
                BitmapData bmpData = CanvasBmp.LockBits(CanvasRect,ImageLockMode.ReadWrite,pxf);
                try
                {
                    IntPtr prt=bmpData.Scan0;
                    System.Runtime.InteropServices.Marshal.Copy(rgbValues,0,prt,numBytes);
                }
                finally
                {
                    CanvasBmp.UnlockBits(bmpData);
                }

                // The bottom scale spans the canvas width in trace-distance units, because each
                // trace is TraceInPixels wide and TraceDistance apart, e.g. 204*0.05/2 = 5.1 with
                // ticks every 1.0.
                BottomScale=new TScale(this,ScaleOrientation.soHorizontal,BottomScaleRect,0.0,CanvasRect.Width*TraceDistance/TraceInPixels,1.0);

                this.Warning.HideAllWarnings();

                this.DrawLeftScale();

                // With GPS on, an optional log named by DateToFileName is opened in GPSLogDir and
                // the GPS thread is started on the Bluetooth port; Activate then brings this form
                // back to the front.
                if(GPSEnabled)
                {
                if(GPSLogging)
                {
                    GPSLogStream=new StreamWriter(GPSLogDir+"PrismMobile_GPSLog_"+DateToFileName(DateTime.Now));
                    GPSLogStream.WriteLine(this.Text+" GPS Log");
                    GPSLogStream.WriteLine("Started "+DateTime.Now.ToString("d MMM yyyy (HH:mm:ss)"));
                    GPSLogStream.Flush();
                }
                GPSThrdObj=new TGPSThread(BlueToothPort,BlueToothBaudRate,this);
                GPSThrdObj.Start();

                this.Activate();
                }

                // The trace buffer is reset with the current Stacking and Delay before the unit is
                // sent "P1" and the drawing thread starts.
                TracesArray.ReInit(Stacking,Delay);

                RecThrdObj.TransmitterMessage="P1";
                RecThrdObj.NeedSynchro=false;
                RecThrdObj.SendTransmitterMessage=true;

                DrawThrdObj.FirstDrawed=true;
                Application.DoEvents();
                this.DrawThrd=new Thread(new ThreadStart(this.DrawThrdObj.MixedDrawExecute));
                DrawThrd.Name="DrawingThread";
                DrawThrd.Priority=ThreadPriority.Normal;

                DrawThrdObj.ResumeTerminateVar();
                DrawThrd.Start();

                // The left scale is drawn again while the draw thread runs and the unit is tuned;
                // only after that does Process become Running and the menus switch to Stop and
                // Mark.
                DrawLeftScale();
                SetupDlg.Tune();
                startSound.Play();
                Process=ProcessStatus.Running;
                ApplyMenuStatuss();
                        Tm=Environment.TickCount;
            }
		}

		public string DateToFileName(DateTime now)
		{
			// Produces a name of the form yyyy_MM_dd_(HH_mm_ss) from the given time, followed by a
			// dot and GPSLogExtension, e.g. the txt default.
			return now.ToString("yyyy_MM_dd_(HH_mm_ss)")+"."+this.GPSLogExtension;
		}

		public void GPSParse(string readed, string Lat, string Lon)
		{
			// Stores the latest GPS sentence with its latitude and longitude text; no parsing
			// happens here.
			GPSString=readed;
			GPSLat=Lat;
			GPSLon=Lon;
		}

        private void Stop_Click(object sender, System.EventArgs e)
        {
            // Process becomes Stopped first. Then the output file is finished, the GPS log closed,
            // "P0" sent, and the draw and GPS threads stopped. The GPS log closes under the same
            // GPSEnabled && GPSLogging condition that opened it in Start_Click.
            if(Process==ProcessStatus.Running)
            {
                Process=ProcessStatus.Stopped;
                if(OutputFile!=null)
                {
                    OutputFile.EndOfFile();
                }
                if(GPSEnabled && GPSLogging)
                {
                    GPSLogStream.WriteLine("Stopped "+DateTime.Now.ToString("d MMM yyyy (HH:mm:ss)"));
                    GPSLogStream.Flush();
                    GPSLogStream.Close();
                    GPSLogStream=null;
                }

                RecThrdObj.TransmitterMessage="P0";
                RecThrdObj.NeedSynchro=false;
                RecThrdObj.SendTransmitterMessage=true;
                if(DrawThrd!=null)
                {
                    DrawThrdObj.RequestStop();
                    DrawThrd.Join(100);			// Wait 0.1 secs for it
                    DrawThrd.Abort();			// Kill, if not responding
                    DrawThrd=null;
                }
                if(GPSEnabled)
                {
                    if(GPSThrdObj != null)
                    {
                        GPSThrdObj.RequestStop();
                        GPSThrdObj.Stop();
                    }
                    GPSThrdObj=null;
                }
                ApplyMenuStatuss();
                stopSound.Play();
            }
        }

		private void Exit_Click(object sender, System.EventArgs e)
		{
			// Exit is refused while a survey runs.
			if(this.Process!=ProcessStatus.Running)
			{
				exitSound.Play();
    			Close();
			}
		}

		private void MainForm_Load(object sender, System.EventArgs e)
		{
		}

		private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
            // The draw, GPS and receive threads are stopped before the settings are saved and
            // before the canvas Graphics and bitmap are disposed.
            if(DrawThrd!=null)
            {
                DrawThrdObj.RequestStop();
                DrawThrd.Join(100);			// Wait 0.1 secs for it
                DrawThrd.Abort();			// Kill, if not responding
                DrawThrd=null;
            }
			if(GPSThrdObj != null)
			{
				GPSThrdObj.RequestStop();
				GPSThrdObj.Stop();
			}

            StopReceiving();
            SaveSetupSettings();
            CanvasGraph.Dispose();
            CanvasBmp.Dispose();
		}

		private void MainForm_Resize(object sender, System.EventArgs e)
		{
			// Layout is rebuilt only outside a survey, so the canvas buffers are never replaced
			// while one runs.
			if(this.Process!=ProcessStatus.Running)
				InitializeObjects();
		}

		private void MainForm_Activated(object sender, System.EventArgs e)
		{
		}

		private void MainForm_Paint(object sender, PaintEventArgs e)
		{
            // Only the first paint does any work: it opens the receiver and, when the Setup dialog
            // finds a control unit, tunes it; otherwise the menus stay limited to Setup and Exit.
            if(this.FirstRunning)
            {
                this.FirstRunning=false;
                this.StartReceiving();

                if(SetupDlg.WhoIsControlUnit())
                {
                    SetupDlg.Tune();
                }
                else
                    this.DisableMenus();
            }
		}

		private void MainForm_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Start and last positions both begin at the press point, so the first move's delta is
			// measured from it.
			this.MouseX0=e.X;
			this.MouseY0=e.Y;
			this.MouseX1=e.X;
			this.MouseY1=e.Y;
		}

		private void MainForm_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Dragging works only after a double-click armed it and only when the press began
			// inside LeftScaleRect. Each pixel of vertical motion shifts both scale ends by
			// MaxDepth/height: with MaxDepth 3.354 and height 178, dragging down 10 pixels
			// subtracts about 0.188 from Min and Max.
			int dX=e.X-this.MouseX1;
			int dY=e.Y-this.MouseY1;
			this.MouseX1=e.X;
			this.MouseY1=e.Y;

			if(
				this.AllowLeftScaleMoving &&
				this.LeftScale!=null &&
				MouseX0>=this.LeftScaleRect.X && MouseY0>=this.LeftScaleRect.Y && 
				MouseX0<this.LeftScaleRect.Right && MouseY0<this.LeftScaleRect.Bottom
				)
			{
				double step=this.MaxDepth/this.LeftScaleRect.Height;
				this.LeftScale.Min-=dY*step;
				this.LeftScale.Max-=dY*step;
				// ZeroPoint follows Min, so depth readouts, later scale rebuilds and the saved
				// settings use the new offset.
				ZeroPoint=LeftScale.Min;

                unsafe
                {
                    BitmapData bmpData = ScaleBmp.LockBits(new Rectangle(0,0,LeftScaleRect.Width,LeftScaleRect.Height),ImageLockMode.ReadWrite,pxf);
                    try
                    {
                        byte* prt=(byte*) bmpData.Scan0.ToPointer();

                        // On every move event the scale is redrawn into the locked ScaleBmp, its
                        // labels drawn in the moving style (true), and the result copied to the
                        // form.
                        this.LeftScale.ChangeScaling(this.LeftScale.Min,this.LeftScale.Max,LeftScale.Step,prt,0,this.ScaleWidth*3);
                        this.LeftScale.DrawScale(prt,0,this.ScaleWidth*3);
                    }
                    finally
                    {
                        ScaleBmp.UnlockBits(bmpData);
                    }
                }

                LeftScale.DrawTextLabels(this.gxScale,true);

                this.CanvasGraph.DrawImage(ScaleBmp,LeftScaleRect.Left,LeftScaleRect.Top);
                this.LeftScaleMoved=true;
            }
		}

		private void MainForm_DoubleClick(object sender, System.EventArgs e)
		{
			if(
				MouseX0>=this.LeftScaleRect.X && MouseY0>=this.LeftScaleRect.Y && 
				MouseX0<this.LeftScaleRect.Right && MouseY0<this.LeftScaleRect.Bottom
				)
			{
				// Inside the left scale, dragging is armed and the scale redrawn in its moving
				// style. A double-click without a drag leaves dragging armed until a later drag
				// and release.
				this.AllowLeftScaleMoving=true;
                LeftScaleMoved=false;

                unsafe
                {
                    BitmapData bmpData = ScaleBmp.LockBits(new Rectangle(0,0,LeftScaleRect.Width,LeftScaleRect.Height),ImageLockMode.ReadWrite,pxf);
                    try
                    {
                        byte* prt=(byte*) bmpData.Scan0.ToPointer();
                        this.LeftScale.ChangeScaling(this.LeftScale.Min,this.LeftScale.Max,LeftScale.Step,prt,0,this.ScaleWidth*3);
                        this.LeftScale.DrawScale(prt,0,this.ScaleWidth*3);
                    }
                    finally
                    {
                        ScaleBmp.UnlockBits(bmpData);
                    }
                }
                LeftScale.DrawTextLabels(this.gxScale,true);
                this.CanvasGraph.DrawImage(ScaleBmp,LeftScaleRect.Left,LeftScaleRect.Top);
			}
			else
			{
				if(
					MouseX0>=this.LeftScaleRect.Right && MouseY0>=this.LeftScaleRect.Y && 
					MouseX0<this.LeftScaleRect.Right+this.MyWidth && MouseY0<this.LeftScaleRect.Bottom
					)
				{
					// Inside the canvas to the right of the scale, a hyperbola starts at the point
					// relative to the canvas origin with the current permittivity, and the canvas
					// is copied to the screen at once. The warning strip is drawn here only when
					// no survey runs.
					this.AllowHyperbolaDrawing=true;
					this.Hyperbola.SetStartPoint(this.MouseX0-this.LeftScaleRect.Right,this.MouseY0-this.LeftScaleRect.Y,this.Permitivity);
					this.Hyperbola.DrawHyperbola();
                    if(Process!=ProcessStatus.Running)
                        Warning.DrawWarning(WarningRect.Left,WarningRect.Top,WarningRect.Width,WarningRect.Height);
                    CanvasGraph.DrawImage(CanvasBmp,this.LeftScaleRect.Right,0);
				}
			}

		}

		private void MainForm_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Finishes a drag only if one happened: it disarms dragging and redraws the scale with
			// normal labels (false).
			if(AllowLeftScaleMoving && LeftScaleMoved)
			{
				this.AllowLeftScaleMoving=false;
                LeftScaleMoved=false;

                unsafe
                {
                    BitmapData bmpData = ScaleBmp.LockBits(new Rectangle(0,0,LeftScaleRect.Width,LeftScaleRect.Height),ImageLockMode.ReadWrite,pxf);
                    try
                    {
                        byte* prt=(byte*) bmpData.Scan0.ToPointer();
                        this.LeftScale.ChangeScaling(this.LeftScale.Min,this.LeftScale.Max,LeftScale.Step,prt,0,this.ScaleWidth*3);
                        this.LeftScale.DrawScale(prt,0,this.ScaleWidth*3);
                    }
                    finally
                    {
                        ScaleBmp.UnlockBits(bmpData);
                    }
                }

                LeftScale.DrawTextLabels(this.gxScale,false);
                this.CanvasGraph.DrawImage(ScaleBmp,LeftScaleRect.Left,LeftScaleRect.Top);
			}
		}

		private void MainForm_Click(object sender, System.EventArgs e)
		{
			if(
				MouseX0>=this.LeftScaleRect.Right && MouseY0>=this.LeftScaleRect.Y && MouseX0<this.LeftScaleRect.Right+this.MyWidth && MouseY0<this.LeftScaleRect.Bottom
					)
			{
				// Once a hyperbola has started, clicks in the canvas adjust it through
				// Changebrench; otherwise a click reports the depth at the clicked row.
				if(this.AllowHyperbolaDrawing)
				{
					this.Hyperbola.Changebrench(this.MouseX0-this.LeftScaleRect.Right,this.MouseY0-this.LeftScaleRect.Y);
					this.Hyperbola.DrawHyperbola();
                    if(Process!=ProcessStatus.Running)
                        Warning.DrawWarning(WarningRect.Left,WarningRect.Top,WarningRect.Width,WarningRect.Height);
                    CanvasGraph.DrawImage(CanvasBmp,this.LeftScaleRect.Right,0);

				}
				else
				{
				    double x, Y, tpoint;
                    // c is the constant TxRxD_500 times √Permitivity divided by LightSpeed, scaled
                    // to nanoseconds by 1e9: 0.35*2.236/3e8*1e9 ≈ 2.609 for permittivity 5.
                    double c = TxRxD_500 * System.Math.Sqrt(Permitivity) / LightSpeed;
                    c *= 1e+009;
				    
				    // The clicked row's fraction of the scale height becomes a sample index and
				    // then a time in TimeRange units. ZeroPoint is converted to the same units by
				    // dividing by 0.3/2/√ε metres per nanosecond, then added.
				    x = SetupDlg.ControlUnit.SelectedChannel.TimeRangeSamples * ((double)(MouseY0 - LeftScaleRect.Y ) / LeftScaleRect.Height);
				    Y = TimeRange * (x / SetupDlg.ControlUnit.SelectedChannel.TimeRangeSamples);
				    Y += ZeroPoint / (LightSpeed * 1e-009 / 2 / System.Math.Sqrt(Permitivity));

				    
				    // Positive times become √(Y²+2Yc), and zero or negative times give depth 0.
				    // Example with permittivity 5, TimeRange 50 and a mid-height click: Y =
				    // 25-5.218 = 19.78, √(391.3+103.2) ≈ 22.24, and 22.24*0.0671 ≈ 1.49 is shown
				    // as "Depth is 1.49".
				    if(Y>0)
				    {
					    Y=System.Math.Sqrt(Y*Y+2*Y*c);
				    }
				    else
				    {
					    Y=0;
				    }

				    tpoint = Y * 1e-009 * LightSpeed / 2 / System.Math.Sqrt(Permitivity);
				    Warning.SetCustomMessage("Depth is " + tpoint.ToString("F"));
				    // Without a survey no draw loop shows the message, so it is drawn here.
				    if(Process!=ProcessStatus.Running)
				    {
					    Warning.DrawWarning(WarningRect.Left,WarningRect.Top,WarningRect.Width,WarningRect.Height);
					    CanvasGraph.DrawImage(CanvasBmp,this.LeftScaleRect.Right,0);
				    }
				}
			}

		}

		public void ChangePermitivity(double p)
		{
			// Clamps p to 1..100, then MaxDepth = TimeRange*1e-9*LightSpeed/2/√p, e.g. 50*0.3/2/√5
			// ≈ 3.354. When a previous MaxDepth exists, ZeroPoint is scaled by the same ratio to
			// keep its place on the scale: going from 5 to 9 gives 2.5, and ZeroPoint -0.35
			// becomes about -0.261.
			if(p<1) p=1;
			if(p>100) p=100;
			this.Permitivity=p;
			double newMaxDepth=this.TimeRange*(1.0E-9)*LightSpeed/2/Math.Sqrt(p);
			if(this.MaxDepth>0)
			{			
				this.ZeroPoint*=newMaxDepth/this.MaxDepth;
			}
			this.MaxDepth=newMaxDepth;
			// The left scale is always redrawn, so the scale bitmaps must already exist.
			DrawLeftScale();
		}

        public void ApplySetupSettings(TGPRUnit cu)
		{
            this.Stacking=cu.usStacking;
            this.RxSamples=cu.RxSamples;
            this.MySamples=cu.MySamples;
            // The trace buffer is resized and reinitialised for the new sample count and stacking,
            // and TimeRangeSamples is then capped at MySamples.
            if(TracesArray != null)
            {
                TracesArray.MaxSamples=cu.MySamples;
                TracesArray.Samples=cu.MySamples;
                TracesArray.ReInit(cu.usStacking,this.Delay);
            }
            if(TimeRangeSamples > this.MySamples) TimeRangeSamples = this.MySamples;
            // With RxSamples 512 and MySamples 480: SpaceCenter = 496 and SpaceQuart = 504.
            SpaceCenter=MySamples+(RxSamples-MySamples)/2;
            SpaceQuart=RxSamples-(RxSamples>>6);
            TimeRange=cu.SelectedChannel.SelectedAntenna.TimeRange;

            TracesPerSec=cu.TracesPerSec;
            if(TracesPerSec<40 || TracesPerSec>80)
                TracesPerSec=56;

            // Called last so that MaxDepth and the left scale follow the new TimeRange.
            ChangePermitivity(Permitivity);
        }

        /// <summary>
        /// Returns pth + m + "_" + the next four-digit index + ext. Any entry whose extension
        /// equals ext and whose name holds m_ followed by more characters is parsed for the digits
        /// after the last m_, and the largest plus one is used: DAT_0007.SGY present gives
        /// DAT_0008.SGY, and an empty folder gives DAT_0001.SGY.
        /// </summary>
        public string GetNextFileName(string pth, string m, string ext)
        { 
            string FName, FName1, indx;
            string msk=m+"_";
            int st, start_indx=0;
            // A missing trailing backslash is added so the directory and the prefix join
            // correctly.
            if(pth.LastIndexOf("\\")!=pth.Length-1) pth=pth+"\\";

            FName=pth+msk;
            
            DirectoryInfo di=new DirectoryInfo(pth);
            FileSystemInfo[] fisi=di.GetFileSystemInfos();
            int i;
            for(i=0;i<fisi.Length;i++)
            {
                FName1=fisi[i].Name.ToLower();
                st=FName1.LastIndexOf(msk.ToLower());
                // Comparisons are case-insensitive, and ext must include the dot, as
                // FileSystemInfo.Extension does.
                if(fisi[i].Extension.ToLower()==ext.ToLower() && st>=0 && FName1.Length>st+msk.Length)
                {
                    st+=msk.Length;
                    indx="";
                    while(FName1[st]>='0' && FName1[st]<='9' && st<FName1.Length)
                    {
                        indx=indx+FName1[st];
                        st++;
                    }
                    // A run with no digits counts as 0, and a run above 32767 makes
                    // Convert.ToInt16 throw.
                    st=(indx.Length>0)?Convert.ToInt16(indx):0;
                    if(st>start_indx) start_indx=st;
                }
            }
            indx="";
            start_indx++;
            // Zero padding reaches four digits, so an index of 10000 or more is written without
            // padding.
            if(start_indx<10) indx="000";
            else
                if(start_indx<100) indx="00";
                else
                    if(start_indx<1000) indx="0";
            indx=indx+start_indx.ToString();
            
            FName=FName+indx+ext;
   
            return FName;
        }

        private void MainForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if(e.KeyCode==Keys.Up)
            {
            }
            if(e.KeyCode==Keys.Down)
            {
            }
            if(e.KeyCode==Keys.Left)
            {
            }
            if(e.KeyCode==Keys.Right)
            {
            }
            if(e.KeyCode==Keys.Enter)
            {
            }

        }

        #region Mark

        private void MarkMenu_Click(object sender, System.EventArgs e)
        {
            // Only during a survey: markEvent is an AutoResetEvent, so it releases one waiter and
            // resets, and clicks made before a waiter takes it collapse into one signal.
            if(Process==ProcessStatus.Running)
            {
                this.markEvent.Set();
                this.markSound.Play();
            }
        }

        #endregion

        /// <summary>
        /// Completion flags for the waits in the Apply* methods; each is cleared before the Invoke
        /// and set at the end of its UI-thread method.
        /// </summary>
        private bool ShowWaitPanelApplied=false;
        private bool HideWaitPanelApplied=false;
        private bool WaitProgressApplied=false;
        private bool MenuApplied=false;
        private void HideWaitPanel()
        {
            this.WaitPanel.Visible=false;
            // Hiding the panel also returns Process to Stopped and refreshes the menus to match.
            Process=ProcessStatus.Stopped;
            ApplyMenuStatuss();
            this.HideWaitPanelApplied=true;
        }

        /// <summary>
        /// Entry point for worker threads; any exception is swallowed, so the caller gets no sign
        /// of failure.
        /// </summary>
        public void ApplyHideWaitPanel()
        {
            try
            {
                this.HideWaitPanelApplied=false;
			    if (this.InvokeRequired)
			    {
                    this.Invoke(new PrettyMuchUselessDelegate(this.HideWaitPanel));
                    do{}
                    while(!HideWaitPanelApplied);
			    }
                else
                    HideWaitPanel(); 
            }
            catch(Exception){}
        }

        /// <summary>
        /// Arguments for ShowWaitPanel and WaitProgress, stored before the Invoke because the
        /// delegate takes none.
        /// </summary>
        private string swpCaption;
        private int swpMaximum, swpValue;
        private void ShowWaitPanel()
        {
            // Switches to Saving and updates the menus, then hides the panel while it is widened
            // to the form width minus its left margin on both sides and centred vertically. The
            // label and progress bar are resized only when that geometry changed.
            int h=this.WaitPanel.Width;
            int t=this.WaitPanel.Top;
            Process=ProcessStatus.Saving;
            ApplyMenuStatuss();
            this.WaitPanel.Visible=false;
            this.WaitPanel.Width=this.Width-2*this.WaitPanel.Left;
            this.WaitPanel.Top=(this.Height-this.WaitPanel.Height)/2;
            if(h != this.WaitPanel.Width || t != this.WaitPanel.Top)
            {
                this.WaitLabel.Width=this.WaitPBar.Width=this.WaitPanel.Width-2*this.WaitPBar.Left;
            }
            this.WaitLabel.Text=swpCaption;
            // Maximum is set before Value, so the new value is checked against the new range.
            WaitPBar.Maximum=swpMaximum;
            WaitPBar.Value=swpValue;
            WaitPanel.Visible=true;
            this.ShowWaitPanelApplied=true;
        }

        /// <summary>
        /// Same pattern as ApplyHideWaitPanel, but it first stores the caption, maximum and value
        /// for ShowWaitPanel to read.
        /// </summary>
        public void ApplyShowWaitPanel(string Caption, int Maximum, int Value)
        {
            try
            {
                this.ShowWaitPanelApplied=false;
                swpCaption=Caption;
                swpMaximum=Maximum;
                swpValue=Value;
    			if (this.InvokeRequired)
			    {
                    this.Invoke(new PrettyMuchUselessDelegate(this.ShowWaitPanel));
                    do{}
                    while(!ShowWaitPanelApplied);
			    }
                else
                    ShowWaitPanel();
            }
            catch(Exception){}
        }

        private void WaitProgress()
        {
            try
            {
                // Forces Saving if another state was set in the meantime, and touches the bar only
                // while the panel is visible and the value changed.
                if(this.Process!=ProcessStatus.Saving)
                {
                    Process=ProcessStatus.Saving;
                    ApplyMenuStatuss();
                }
                if(WaitPanel.Visible)
                {
                    if(WaitPBar.Value!=swpValue)
                        WaitPBar.Value=swpValue;
                }
            }
            catch(Exception){}
            // Set outside the try, so the caller's wait ends even after an exception.
            WaitProgressApplied=true;
        }

        public void ApplyWaitProgress(int Value)
        {
            // Unlike the other two Apply methods this has no try, so an exception from Invoke
            // reaches the caller.
            this.WaitProgressApplied=false;
                swpValue=Value;
			if (this.InvokeRequired)
			{
                this.Invoke(new PrettyMuchUselessDelegate(this.WaitProgress));
			    do{}
			    while(!WaitProgressApplied);
		    }
            else
                WaitProgress();
        }
	}
}
