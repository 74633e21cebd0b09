/*
 * Shows a startup splash form that, on its first activation, fits its picture to the client area,
 * paints itself and then runs the main form's initialization on the UI thread; a ten-second timer,
 * once enabled, closes it and brings the main form forward. The same file also holds the enums
 * shared across the program and a few Windows CE native imports for resetting the idle timer and
 * playing message beeps. MF must be assigned before the form is activated or the timer ticks,
 * because both handlers dereference it.
 */
#define gps_debug
#define debug_path_log
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using PrismPPC.Properties;

namespace PrismPPC
{
    /// <summary>
    /// Summary description for Splash.
    /// </summary>
    public class Splash : System.Windows.Forms.Form
    {
        /// <summary>
        /// Its interval is 10000 ms; nothing in this form enables it, and its tick handler disables
        /// it again before closing the form.
        /// </summary>
        public System.Windows.Forms.Timer timer1;

        /// <summary>
        /// Main form to initialize on first activation and to bring forward when the splash closes.
        /// </summary>
        public MainForm MF;
        private PictureBox pictureBox1;
        private Label label1;
        /// <summary>
        /// Guards Splash_Activated so that MF.Initialization runs on the first activation only;
        /// later activations only refresh the build label.
        /// </summary>
        public bool FirstRuning = true;
        private MainMenu mainMenu1;

        public Splash()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Splash));
            this.mainMenu1 = new MainMenu();
            this.timer1 = new System.Windows.Forms.Timer();
            this.pictureBox1 = new PictureBox();
            this.label1 = new Label();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Interval = 10000;
            this.timer1.Tick +=new EventHandler(this.timer1_Tick);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(450, 500);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Tahoma", 4F, System.Drawing.FontStyle.Regular);
            this.label1.Location = new System.Drawing.Point(3, 571);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(474, 17);
            this.label1.Text = "Build 11.1209";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // Splash
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(480, 588);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.pictureBox1);
            this.Location = new System.Drawing.Point(0, 52);
            this.Name = "Splash";
            this.Activated += new System.EventHandler(Splash_Activated);
            this.ResumeLayout(false);

        }
        #endregion

        private void timer1_Tick(object sender, EventArgs e)
        {
            // Disabled so the tick fires only once.
            timer1.Enabled = false;
            this.Close();
            MF.BringToFront();
        }

        private void Splash_Paint(object sender, PaintEventArgs e)
        {

        }

        private void pictureBox1_Click(object sender, EventArgs e)
        {

        }

        private void Splash_Activated(object sender, EventArgs e)
        {
            // Replaces the designer's fixed build text on every activation, not just the first.
            label1.Text = MF.VersionBuild;
            if (FirstRuning)
            {
                // The picture box fills the client area; the image is stretched when it is wider
                // or taller than that area and centered at natural size otherwise, e.g. a 480x640
                // image on the 480x588 client is stretched, a 400x500 one is centered.
                pictureBox1.Size = new System.Drawing.Size(this.ClientSize.Width, this.ClientSize.Height);
                if (pictureBox1.Image.Width > this.ClientSize.Width || this.ClientSize.Height < pictureBox1.Image.Height)
                pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
                else
                    pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
                // Refresh and DoEvents paint the splash before the blocking MF.Initialization
                // call, which otherwise holds the UI thread before the new layout is drawn.
                pictureBox1.Refresh();
                System.Windows.Forms.Application.DoEvents();
                MF.Initialization();
                // Cleared only after Initialization returns; if it throws, the flag stays true and
                // the next activation runs it again.
                FirstRuning = false;
            }
        }
    }
    #region Types

    public enum BatteryStatusType
    {
        /// <summary>
        /// The device is powered by a battery, but the battery is currently being charged.
        /// </summary>
        Charging,

        /// <summary>
        /// The device is powered by a battery, and the battery is not being charged.
        /// </summary>
        Discharging,

        /// <summary>
        /// The battery has been completely or partially depleted.
        /// </summary>
        Discharged,

        /// <summary>
        /// No battery reading has been taken yet.
        /// </summary>
        Unknown,
    };

    /// <summary>
    /// P/Invoke declarations for coredll.dll, the Windows CE core library.
    /// </summary>
    static class NativeMethods
    {
        #region Constants

        /// <summary>
        /// uType values for MessageBeep that select which system sound is played.
        /// </summary>
        public const uint MB_OK = 0x00000000;
        public const uint MB_ICONHAND = 0x00000010;
        public const uint MB_ICONQUESTION = 0x00000020;
        public const uint MB_ICONEXCLAMATION = 0x00000030;
        public const uint MB_ICONASTERISK = 0x00000040;

        #endregion


        #region Methods

        /// <summary>
        /// Resets the system idle timer, keeping the device from suspending while it is called
        /// periodically.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "SystemIdleTimerReset")]
        internal static extern void SystemIdleTimerReset();

        /// <summary>
        /// Plays a sound asynchronously.
        /// </summary>
        /// <param name="uType">
        /// Specifies the type of sound to play. If you specify the value 0xffffffff, a simple beep is generated.
        /// </param>
        [DllImport("coredll.dll", EntryPoint = "MessageBeep")]
        internal static extern void MessageBeep(uint uType);

        #endregion
    }

    public enum PositioningStatus
    {
        /// <summary>
        /// Bit flags: WheelGPS is 6, the combination of Wheel and GPS, so either source can be
        /// tested with a bitwise and.
        /// </summary>
        ManualPS = 1,
        Wheel = 2,
        GPS = 4,
        WheelGPS = 2 | 4,
    }

    public enum ProcessStatus
    {
        Initialized,
        Stopped,
        Running,
        Paused,
        Saving,
    }

    public enum ScaleOrientation
    {
        soHorizontal,
        soVertical
    }

    public enum TAntennaShielded
    {
        Shielded = 1,
        Unshielded = 0
    }

    public enum TAntennaType
    {
        Air = 0,
        Surface = 1,
        Borehole = 2,
        Horn = 3,
        Piton = 4,
        Other = -1
    }

    public enum TCables
    {
        Separated=0,
        Combined=1
    }

    /// <summary>
    /// Values do not follow declaration order: Double is 2 and Circle is 4, between the
    /// cross-channel modes 3 and 5.
    /// </summary>
    public enum TChannelMode
    {
        Channel1 = 0,
        Channel2 = 1,
        Tx1Rx2 = 3,
        Tx2Rx1 = 5,
        Double = 2,
        Circle = 4
    }
    /// <summary>
    /// Values are not contiguous; 6, 7 and 10 to 15 are unassigned.
    /// </summary>
    public enum TGPRUnitType
    {
        SINGLE1 = 0,
        DOUBLE1 = 1,
        DOUBLE2 = 2,
        OtherCHM = 3,
        DOUBLE9 = 4,
        DUAL10 = 5,
        PYTHON3 = 8,
        PYTHON3bis = 9,
        UTSI1 = 16
    }

    public enum THPFState
    {
        OFF,
        Weak,
        Strong,
        SuperStrong,
        Custom
    }

    public enum THPFType
    {
        BuildIn, //Отмеченный как Hardware Filter (!!!)
        Custom, //Custom 
        DigitalOnly //Выделен как Opera Filter (!!!)
    }

    /// <summary>
    /// OFF and Calibration share the value 0, so they compare equal and cannot be told apart once
    /// stored.
    /// </summary>
    public enum TRegime
    {
        OFF = 0,
        Calibration = 0,
        Signal = 1,
        Test = 2
    };

    #endregion
}
