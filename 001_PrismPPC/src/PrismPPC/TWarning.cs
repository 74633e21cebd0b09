/*
 * Keeps up to four on/off status messages and draws one at a time in a banner, cycling among the
 * active ones. Slots 0–2 are fixed texts (two battery levels and speed), and slot 3 holds a custom
 * text set with SetCustomMessage. ShowWarning and HideWarning switch a slot and keep
 * ShowHideCounter equal to the number of active slots, which IsAnyWarnings reads. DrawWarning,
 * called repeatedly, picks the slot to show and times the rotation with t1.
 */
using System;
using System.Windows.Forms;
using System.Drawing;


namespace PrismPPC
{
    public class TWarning
    {
        public MainForm MF;

        TimeSpan dt;

        private const int BlinkingDelay = 1000;
        private const int HideDelay = 3000;
        private const int CUSTOM_MSG = 3;
        private const int WarningsQ = 4;

        public Boolean Sounds = false;
        System.DateTime t1 = System.DateTime.Now;

        int WarningI = 0;

        Boolean WarningDrawed = false; //появилось хотя бы одно сообщение

        private int ShowHideCounter = 0;
        private Boolean[] WarningsStt = new Boolean[WarningsQ];
        private string[] WarningsStr = new string[] {"Battery level is too low",
    "Battery is discharged!",
	"You are moving too fast",
	"" };
        private Color[] WarningsColors = new Color[] {Color.Yellow,
						Color.Red,
						Color.Green,
						Color.FromArgb(135,206,250) };
        /// <summary>
        /// Gives, for each slot, the slot to hide when it is shown, or −1 for none; showing either
        /// battery message hides the other.
        /// </summary>
        private int[] Forcing = new int[] { 1, 0, -1, -1 };
        public void SetCustomMessage(string str)
        {
            SetCustomMessage(str, WarningsColors[CUSTOM_MSG]);
        }

        public void SetCustomMessage(string str, Color c)
        {
            WarningsStr[CUSTOM_MSG] = str;
            WarningsColors[CUSTOM_MSG] = c;
            ShowWarning(CUSTOM_MSG);
            t1 = System.DateTime.Now;
        }

        /// <summary>
        /// The counter changes only when a slot's state actually changes, so repeated calls from
        /// each battery redraw do not inflate it.
        /// </summary>
        public void ShowWarning(int i)
        {
            if (!WarningsStt[i])
                ShowHideCounter++;

            WarningsStt[i] = true;
            if (Forcing[i] >= 0)
                HideWarning(Forcing[i]);
        }

        public void HideWarning(int wt)
        {
            if (WarningsStt[wt])
                ShowHideCounter--;

            WarningsStt[wt] = false;
        }

        public Boolean IsAnyWarnings()
        {
            if (ShowHideCounter > 0)
                return true;
            else
                return false;
        }
        public void HideAllWarnings()
        {
            for (int i = 0; i < WarningsQ; i++)
                HideWarning(i);
            ShowHideCounter = 0;
        }

        public void DrawWarning(int x, int y, int width, int height)
        {

            Font f = null;
            SizeF psize = new SizeF();

            int t;
            dt = System.DateTime.Now - t1;

            // Starting at WarningI, searches forward with wrap-around for an active slot; if a
            // full lap finds none, the else branch below runs.
            t = WarningI;
            if (!WarningsStt[t])
                do
                {
                    ++t;
                    if (t >= WarningsQ) t = 0;
                } while (!WarningsStt[t] && t != WarningI);
            if (WarningsStt[t])
            {
                WarningI = t;
                // The font shrinks from 8 points until the text fits width − 2, then until it fits
                // height − 2, never going below 1.
                t = 9;
                do
                {
                    t--;
                    if (f != null) f.Dispose();
                    f = new Font("Arial", t, FontStyle.Bold);
                    psize = MF.gxBuffer.MeasureString(WarningsStr[WarningI], f);
                }
                while ((int)psize.Width > width - 2 && t > 1);
                while ((int)psize.Height > height - 2 && t > 1)
                {
                    t--;
                    f.Dispose();
                    f = new Font("Arial", t, FontStyle.Bold);
                    psize = MF.gxBuffer.MeasureString(WarningsStr[WarningI], f);
                }
                using (SolidBrush back = new SolidBrush(WarningsColors[WarningI]), black = new SolidBrush(Color.Black))
                {
                    MF.gxBuffer.FillRectangle(back, x, y, width, height);
                    MF.gxBuffer.DrawString(WarningsStr[WarningI], f, black,
                        new RectangleF((((int)(width - psize.Width) >> 1)) + x + 1,
                                        (((int)(height - psize.Height) >> 1)) + y + 1,
                                        (int)psize.Width, (int)psize.Height)
                    );
                }
                f.Dispose();
                WarningDrawed = true;
                // After more than 1 s since t1, a fixed message gives way to the next slot. A
                // custom message stays instead and is hidden once 3 s have passed since t1 was
                // last reset, either by SetCustomMessage or by the rotation.
                if (dt.TotalMilliseconds > BlinkingDelay)
                {
                    if (WarningI == CUSTOM_MSG)
                    {
                        if (dt.TotalMilliseconds > HideDelay)
                        {
                            HideWarning(WarningI);
                        }
                    }
                    else
                    {
                        ++WarningI;
                        if (WarningI >= WarningsQ) WarningI = 0;
                        t1 = System.DateTime.Now;
                    }
                }
            }
            else
            {

                // When no slot is active, clears WarningDrawed once 3 s have passed since t1.
                if (dt.TotalMilliseconds > HideDelay && WarningDrawed)
                {
                    WarningDrawed = false;
                }
            }
        }
    }
}
