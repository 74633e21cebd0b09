/*
 * Turns a battery voltage into a charge percentage, an icon frame and a text label, and drives the
 * low-battery warnings and beeps. DrawBattery is called repeatedly. Each call picks a voltage
 * table by the control unit type, interpolates BatteryValue in it, and draws "percent% volts"
 * beside the icon. Below 10% it blinks the icon, beeps at a rate set by the charge, and asks
 * MainForm's TWarning to show or hide its battery messages. Timing state (t1 for beeps, t2 and
 * BlinkingStt for blinking) and ii_old, the last drawn frame, persist between calls.
 */
using System;

using System.Windows.Forms;
using System.Drawing;

namespace PrismPPC
{
    public class TBattery
    {
        private const int BeepDelay10 = 1500;
        private const int BeepDelay5 = 750;
        private const int BeepDelay0 = 250;
        private const int BlinkingDelay = 100;
        MainForm MF;

        public double BatteryValue = 0; //it is gotten from GPR in ADC
        float batterypercent = 0;
        float BatteryPercentLowest = 0;
        /// <summary>
        /// A new value is stored only if it is more than 2 above the last stored one or lower than
        /// it, so drops always show but small rises are ignored. With 50 stored, 52 leaves 50, 53
        /// stores 53 and 49 stores 49.
        /// </summary>
        public float BatteryPercent
        {
            get
            {
                return batterypercent;
            }
            set
            {
                {
                    if (value - BatteryPercentLowest > 2 ||
                        value - BatteryPercentLowest < 0)
                    {
                        batterypercent = BatteryPercentLowest = value;
                    }
                }
            }
        }


        public BatteryStatusType BatteryStatus = BatteryStatusType.Unknown;
        Boolean BlinkingStt = true;

        TimeSpan dt;
        public Boolean Sounds = false;
        System.DateTime t1 = System.DateTime.Now;
        System.DateTime t2 = System.DateTime.Now;

        int ii_old = -1;


        /// <summary>
        /// The gx argument is not used; drawing goes through the Graphics passed to DrawBattery and
        /// through MF.gxBuffer.
        /// </summary>
        public TBattery(MainForm mf, Graphics gx)
        {
            MF = mf;
            batterypercent = BatteryPercentLowest = 0;
        }

        /// <summary>
        /// Makes the next DrawBattery call at 10% or more redraw the icon even if its frame has not
        /// changed.
        /// </summary>
        public void ReInit()
        {
            ii_old = -1;
        }


        /// <summary>
        /// Each table holds 11 voltages in falling order, and index k is the voltage at 100 - 10k
        /// percent; for example, Lithium 11.7 V is 80%.
        /// </summary>
        private double[] NiMh = { 14.15, 12.95, 12.7, 12.6, 12.54, 12.44, 12.25, 12.05, 11.79, 11.36, 10.59 };
        private double[] Lithium = { 12.15, 11.925, 11.7, 11.475, 11.25, 11.025, 10.8, 10.575, 10.35, 10.125, 9.9 };
        private double[] LeadAcid = { 13.5, 12.5, 12.31, 12.08, 11.84, 11.61, 11.38, 11.15, 10.91, 10.68, 10.5 };

        double[] Model;





        public void DrawBattery(int x, int y, int width, int height, Boolean warnings, Graphics gxBuffer)
        {
            // Any exception inside ends the call, leaving whatever was already drawn.
            try
            {
                if (MF != null && MF.SetupDlg != null && MF.SetupDlg.ControlUnit != null)
                {
                    if (MF.SetupDlg.ControlUnit.UnitType == TGPRUnitType.DOUBLE9 ||
                        MF.SetupDlg.ControlUnit.UnitType == TGPRUnitType.PYTHON3 )
                        Model = NiMh;
                    else if (MF.SetupDlg.ControlUnit.UnitType == TGPRUnitType.DUAL10 ||
                        MF.SetupDlg.ControlUnit.UnitType == TGPRUnitType.PYTHON3bis)
                        Model = Lithium;
                    else Model = LeadAcid;
                }
                else Model = LeadAcid;
                int i;
                float percent;

                // A voltage above the top of the table counts as charging (frame 5, 100%), and one
                // below the bottom counts as discharged (frame 4, 0%).
                if (BatteryValue > Model[0])
                {
                    BatteryStatus = BatteryStatusType.Charging;
                    i = 5;
                    BatteryPercent = 100;
                }
                else if (BatteryValue < Model[10])
                {
                    BatteryStatus = BatteryStatusType.Discharged;
                    i = 4;  //State4
                    BatteryPercent = 0;
                }
                else
                {
                    // Interpolates linearly inside the 10% band whose ends bracket the voltage,
                    // truncated to a whole percent. Lithium 11.5 V falls in k = 2 (11.7 to
                    // 11.475): 10 × 0.025 / 0.225 = 1.1, truncated to 1, plus 70 gives 71%.
                    for (int k = 0; k < 10; k++)
                    {
                        if (BatteryValue <= Model[k] && BatteryValue > Model[k + 1])
                        {
                            percent = (int)(10 * (BatteryValue - Model[k + 1]) / (Model[k] - Model[k + 1]));
                            BatteryPercent = percent + (9 - k) * 10;
                            break;
                        }
                    }
                    BatteryStatus = BatteryStatusType.Discharging;

                    // Uses the stored percent, which the setter may have left unchanged. 0-24%
                    // gives frame 3, 25-49% frame 2, 50-74% frame 1 and 75-99% frame 0, so 71%
                    // gives frame 1.
                    i = 3 - (int)(BatteryPercent / 25);
                }
                string pstr = " " + BatteryPercent.ToString() + "% " + BatteryValue.ToString("00.00") + " V";
                Font f = new Font("Arial", 7, FontStyle.Regular);
                SizeF psize = new SizeF();
                int t;
                {
                    // Shrinks the font one point at a time, first trying 7, until the label fits
                    // the space to the right of the square icon, whose side is MF.YTop.
                    t = 8;
                    int width1 = width - MF.YTop - 2;
                    do
                    {
                        t--;
                        f.Dispose();
                        f = new Font("Arial", t, FontStyle.Regular);
                        psize = MF.gxBuffer.MeasureString(pstr, f);
                    }
                    while ((int)psize.Width > width1);
                    using (SolidBrush white = new SolidBrush(Color.White), black = new SolidBrush(Color.Black))
                    {
                        // Clears the area right of the icon and draws the text there, centred
                        // vertically on the icon's middle.
                        gxBuffer.FillRectangle(white, x + MF.YTop + 2, y, width1, height);
                        gxBuffer.DrawString(pstr, f, black,
                            new RectangleF(x + MF.YTop + 2,
                                            (int)(y + MF.YTop / 2 - psize.Height / 2),
                                             (int)psize.Width, (int)psize.Height)
                            );
                    }
                    f.Dispose();
                }


                // Below 10% the beeps come faster as the charge drops (1500, 750, 250 ms), and the
                // icon blinks every BlinkingDelay ms; the icon is drawn anew once it rises again.
                if (BatteryPercent < 10)
                {
                    // Keeps ii_old invalid so that, once the charge is back at 10% or more, the
                    // steady icon is drawn over the blinking one.
                    ii_old = -1;
                    // Below 2% the discharged message (slot 1) is shown, and from 2% to 9% the
                    // too-low message (slot 0); TWarning hides the other one.
                    if (BatteryPercent < 2)
                    {
                        if(warnings)
                            MF.Warning.ShowWarning(1);
                        // t1 is shared by all three bands, so moving to a lower band keeps the
                        // time since the last beep.
                        dt = System.DateTime.Now - t1;
                        if (dt.TotalMilliseconds > BeepDelay0)
                        {
                            if (Sounds) NativeMethods.MessageBeep(NativeMethods.MB_ICONASTERISK);
                            t1 = System.DateTime.Now;
                        }
                    }
                    else if (BatteryPercent < 5)
                    {
                        if (warnings)
                            MF.Warning.ShowWarning(0);
                        dt = System.DateTime.Now - t1;
                        if (dt.TotalMilliseconds > BeepDelay5)
                        {
                            if (Sounds) NativeMethods.MessageBeep(NativeMethods.MB_ICONASTERISK);
                            t1 = System.DateTime.Now;
                        }
                    }
                    else if (BatteryPercent < 10)
                    {
                        if (warnings) 
                            MF.Warning.ShowWarning(0);
                        dt = System.DateTime.Now - t1;
                        if (dt.TotalMilliseconds > BeepDelay10)
                        {
                            if (Sounds) NativeMethods.MessageBeep(NativeMethods.MB_ICONASTERISK);
                            t1 = System.DateTime.Now;
                        }
                    }
                    if (BlinkingStt)
                    {
                        // Frame i is cut from a horizontal strip of square frames, each MF.YTop
                        // pixels wide, in BatteryPBox's image.
                        gxBuffer.DrawImage(MF.BatteryPBox.Image, x+1, y,
                                            new Rectangle(i * MF.YTop, 0, MF.YTop, MF.YTop),
                                            GraphicsUnit.Pixel);
                        dt = System.DateTime.Now - t2;
                        if (dt.TotalMilliseconds > BlinkingDelay)
                        {
                            BlinkingStt = false;
                            t2 = System.DateTime.Now;
                        }
                    }
                    else
                    {
                        using (SolidBrush white = new SolidBrush(Color.White))
                            gxBuffer.FillRectangle(white, x + 1, y,
                                                    MF.YTop, MF.YTop);
                        dt = System.DateTime.Now - t2;
                        if (dt.TotalMilliseconds > BlinkingDelay)
                        {
                            BlinkingStt = true;
                            t2 = System.DateTime.Now;
                        }
                    }
                }
                else
                {
                    if (warnings)
                    {
                        MF.Warning.HideWarning(0);
                        MF.Warning.HideWarning(1);
                    }
                    // At 10% or more the icon is drawn only when its frame changes, not on every
                    // call.
                    if (i != ii_old)
                    {
                        gxBuffer.DrawImage(MF.BatteryPBox.Image, x + 1, y,
                                        new Rectangle(i * MF.YTop, 0, MF.YTop, MF.YTop),
                                        GraphicsUnit.Pixel);
                        ii_old = i;
                    }
                }
            }
            catch (Exception)
            { }
        }

    }
}
