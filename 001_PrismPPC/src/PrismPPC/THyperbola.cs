/*
 * Lets the user fit a hyperbola to a reflection on the radargram and read off the relative
 * permittivity. SetStartPoint places the apex and a two-button bar. Changebrench either forwards a
 * tap on that bar to ButtonClick or moves the branch point, and RecalculHyperbola rebuilds the
 * Data polyline each time. DrawHyperbola first restores the background saved last time, then saves
 * the background under the new curve and buttons, then draws both on MF.gxBuffer. HideHyperbola
 * paints the saved background back.
 */
using System;
using System.Windows.Forms;	//PictureBox
using System.Drawing;		//Rectangle
using Microsoft.WindowsMobile.Samples.Location;     // GPS API 
using System.Runtime.InteropServices;	//bitmaps

namespace PrismPPC
{
    public class THyperbola
    {
        public MainForm MF;

        private const int HyperbolaBrenchLengthMax = 70;
        private const int HyperbolaBrenchLengthMin = 15;
        private int HyperbolaBrenchLength = 60;
        public const int ButtonWidth = 32;
        public const int ButtonHeight = 32;

        Color InitialC = Color.LightGreen;
        Color ChangedC = Color.Orange;

        private Rectangle HyperbolaRect;
        private Rectangle ButtonsRect;

        private Bitmap HyperbolaBmp;
        private Rectangle HyperbolaBmpRect;

        private Point HeadPoint;
        private Point BranchPoint;

        private double Permitivity = 0;
        private Color DrawColor;
        private Point[] Data;

        public THyperbola(MainForm mf, Rectangle rect)
        {
            MF = mf;
            HyperbolaRect = rect;
            // Holds two 32-pixel buttons side by side: the left one applies the permittivity and
            // the right one only closes.
            ButtonsRect = new Rectangle(0, 0, ButtonWidth * 2, ButtonHeight);
            HyperbolaBmpRect = new Rectangle();
        }

        /// <summary>
        /// With permit below 1, RecalculHyperbola derives permittivity from the apex and the last
        /// branch point. The bar is centred 5 pixels above the apex and kept within
        /// 0..HyperbolaRect.Right; it moves 5 pixels below the apex when it would go above the top.
        /// </summary>
        public void SetStartPoint(int x, int y, double permit)
        {
            Permitivity = permit;
            HeadPoint.X = x;
            HeadPoint.Y = y;
            int butx, buty;
            butx = x - ButtonsRect.Width / 2;
            if (butx < 0)
                butx = 0;
            if (butx + ButtonsRect.Width > HyperbolaRect.Right)
                butx = HyperbolaRect.Right - ButtonsRect.Width;
            buty = y - ButtonsRect.Height - 5;
            if (buty < 0)
                buty = y + 5;
            ButtonsRect.X = butx; ButtonsRect.Y = buty;

            RecalculHyperbola();
            DrawColor = InitialC;
        }

        public void Changebrench(int x, int y)
        {
            if (x >= ButtonsRect.Left && x <= ButtonsRect.Right &&
                   y >= ButtonsRect.Top && y <= ButtonsRect.Bottom)
                ButtonClick(x, y);
            else
            {
                // Zero makes RecalculHyperbola compute permittivity from the new branch point.
                Permitivity = 0;
                BranchPoint.X = x;
                BranchPoint.Y = y;
                RecalculHyperbola();
                DrawColor = ChangedC;
            }
        }

        private void RecalculHyperbola()
        {
            double WidthInM, DepthInM, timedepthinM, DepthOffset, DiffDepth, dx,
                    DepthOffsetColibrated, HeadDepthInYPoints, BrenchStart;
            int _bottom, c, b, a;

            int t = 1;
            // WidthInM is the horizontal length shown. DepthInM is TimeRange scaled by 1e-9, a
            // time span, which is converted to metres further down once the permittivity is known.
            WidthInM = (double)HyperbolaRect.Width / MF.TraceInPixels * MF.TraceDistance;
            DepthInM = MF.TimeRange * 1e-9;

            DepthOffset = MF.ZeroPoint / MF.MaxDepth * DepthInM;
            HeadDepthInYPoints = (double)HeadPoint.Y / HyperbolaRect.Height * DepthInM;
            HeadDepthInYPoints += DepthOffset;
            DiffDepth = ((double)Math.Abs(HeadPoint.Y - BranchPoint.Y) + 1) / HyperbolaRect.Height * DepthInM;
            dx = (double)(Math.Abs(HeadPoint.X - BranchPoint.X) + 1) / HyperbolaRect.Width * WidthInM;

            // Follows from t² − t0² = 4x²ε/c² with c² = 9e16, giving ε = c²·Δ(2t0 + Δ)/(4x²). Here
            // t0 is the apex time HeadDepthInYPoints, Δ is the extra time DiffDepth at the branch
            // point, and x is the offset dx. The +1 pixel in both keeps the divisor non-zero, and
            // the result is clamped to 1..100.
            if (Permitivity < 1) Permitivity = 9e+16 * DiffDepth / 4 / dx / dx * (2 * HeadDepthInYPoints + DiffDepth);
            if (Permitivity < 1) Permitivity = 1;
            if (Permitivity > 100) Permitivity = 100;

            // Converts two-way time to depth using half the wave speed, 3e8/√ε; the same factor
            // converts the zero-point offset.
            timedepthinM = DepthInM * 3e+8 / 2 / System.Math.Sqrt(Permitivity);
            DepthOffsetColibrated = DepthOffset * 3e+8 / 2 / System.Math.Sqrt(Permitivity);
            _bottom = (int)(MF.ZeroPoint / MF.MaxDepth * HyperbolaRect.Height);
            if (HeadPoint.Y < -_bottom)
                HeadPoint.Y = -_bottom;

            // BrenchStart is the squared depth of the apex below the zero point, clamped to 0 when
            // negative.
            BrenchStart = DepthOffsetColibrated + (double)HeadPoint.Y / HyperbolaRect.Height * timedepthinM;
            if (BrenchStart >= 0) BrenchStart *= BrenchStart;
            else BrenchStart = 0;

            // Branches get shorter as permittivity grows: ε = 1 gives 70 points per side, ε = 10
            // gives 70 − 27 = 43, and ε = 100 gives 15.
            HyperbolaBrenchLength = HyperbolaBrenchLengthMax - (int)(System.Math.Log(Permitivity) / System.Math.Log(100) * 
                        (HyperbolaBrenchLengthMax - HyperbolaBrenchLengthMin));
            Data = new Point[HyperbolaBrenchLength * 2 + 1];
            // Data[L] is the apex, and Data[L+t] and Data[L−t] are the branch points t pixels to
            // each side. All Y values are shifted by HyperbolaRect.Top into canvas rows.
            Data[HyperbolaBrenchLength] = new Point(HeadPoint.X, HeadPoint.Y + HyperbolaRect.Top);

            while (t <= HyperbolaBrenchLength)
            {
                double dd = (double)t / HyperbolaRect.Width * WidthInM;
                dd *= dd;

                // The depth of a point t pixels off the apex is √(x² + apex depth²), shifted back
                // by the zero-point offset and scaled to rows.
                double d = System.Math.Sqrt(dd + BrenchStart);			//basic
                d -= DepthOffsetColibrated;
                d = d / timedepthinM * HyperbolaRect.Height;
                b = (Int32)d + HyperbolaRect.Top;
                a = HeadPoint.X + t;
                if (a > 0 && a < HyperbolaRect.Width &&
                        b > HyperbolaRect.Top && b < HyperbolaRect.Bottom)
                    Data[HyperbolaBrenchLength + t] = new Point(a, b);
                else
                    Data[HyperbolaBrenchLength + t] = new Point(0, 0);
                a = HeadPoint.X - t;
                if (a > 0 && a < HyperbolaRect.Width &&
                        b > HyperbolaRect.Top && b < HyperbolaRect.Bottom)
                    Data[HyperbolaBrenchLength - t] = new Point(a, b);
                else
                    Data[HyperbolaBrenchLength - t] = new Point(0, 0);

                t++;
            }

            // Replaces each run of (0,0) points with the first valid point after it, or, for a run
            // reaching the end, with the last valid point before it, so DrawLines never jumps to
            // the corner. With L = 2 and only indices 1 and 2 valid, index 0 takes index 1's point
            // and indices 3 and 4 take index 2's.
            t = 0;
            while (t < HyperbolaBrenchLength * 2 + 1)
            {
                c = t;
                while (c < HyperbolaBrenchLength * 2 + 1 && Data[c].X == 0 && Data[c].Y == 0)
                    c++;
                if (c > t)
                {
                    if (c == HyperbolaBrenchLength * 2 + 1)
                    {
                        c--;
                        if (t > 0)
                            while (c >= t)
                            {
                                Data[c].X = Data[t - 1].X;
                                Data[c].Y = Data[t - 1].Y;
                                c--;
                            }
                    }
                    else
                        while (t < c)
                        {
                            Data[t].X = Data[c].X;
                            Data[t].Y = Data[c].Y;
                            t++;
                        }
                    t = c;
                }
                else t++;
            }
        }

        public void ButtonClick(int x, int y)
        {
            // The left half applies the permittivity through MainForm; a tap on either half hides
            // the curve and turns off further drawing.
            if (x - ButtonsRect.Left < ButtonWidth)
            {
                MF.ChangePermitivity(Permitivity);
            }
            HideHyperbola();
            MF.AllowHyperbolaDrawing = false;
        }


        public void DrawHyperbola()
        {
            if (MF.AllowHyperbolaDrawing)
            {
                HideHyperbola();
                GetHyperbolaBitmap();

                using (Pen pen = new Pen(DrawColor, 2))
                    MF.gxBuffer.DrawLines(pen, Data);

                MF.Warning.SetCustomMessage("Permitivity is " + Permitivity.ToString("F"), 
                    DrawColor);
                MF.gxBuffer.DrawImage(MF.ButtonsPBox.Image,
                    ButtonsRect.X,
                    ButtonsRect.Y + HyperbolaRect.Top);
            }
        }

        /// <summary>
        /// The saved region is the bounding box of the button bar and all Data points, widened by
        /// one pixel on each side, copied from MF.CanvasBmp.
        /// </summary>
        private void GetHyperbolaBitmap()
        {
            HyperbolaBmpRect.X = ButtonsRect.Left;
            HyperbolaBmpRect.Width = ButtonsRect.Width;
            HyperbolaBmpRect.Y = ButtonsRect.Top + HyperbolaRect.Top;
            HyperbolaBmpRect.Height = ButtonsRect.Height;

            int i;
            for (i = 0; i < HyperbolaBrenchLength * 2 + 1; i++)
            {
                if (HyperbolaBmpRect.Left > Data[i].X)
                {
                    HyperbolaBmpRect.Width += HyperbolaBmpRect.X - Data[i].X;
                    HyperbolaBmpRect.X = Data[i].X;
                }
                if (HyperbolaBmpRect.Right < Data[i].X)
                    HyperbolaBmpRect.Width = Data[i].X - HyperbolaBmpRect.X;
                if (HyperbolaBmpRect.Top > Data[i].Y)
                {
                    HyperbolaBmpRect.Height += HyperbolaBmpRect.Y - Data[i].Y;
                    HyperbolaBmpRect.Y = Data[i].Y;
                }
                if (HyperbolaBmpRect.Bottom < Data[i].Y)
                    HyperbolaBmpRect.Height = Data[i].Y - HyperbolaBmpRect.Y;
            }
            HyperbolaBmpRect.X -= 1;
            HyperbolaBmpRect.Width += 2;
            HyperbolaBmpRect.Y -= 1;
            HyperbolaBmpRect.Height += 2;

            HyperbolaBmp = new Bitmap(HyperbolaBmpRect.Width, HyperbolaBmpRect.Height);
            Graphics gx = Graphics.FromImage(HyperbolaBmp);
            if (MF.CanvasBmp != null)
                gx.DrawImage(MF.CanvasBmp, new Rectangle(0, 0, HyperbolaBmpRect.Width, HyperbolaBmpRect.Height),
                    HyperbolaBmpRect, GraphicsUnit.Pixel);
            gx.Dispose();
        }

        public void HideHyperbola()
        {
            // Paints the saved background back so the previous curve and buttons disappear, then
            // releases the bitmap. Nulling the field makes a second call do nothing.
            if (HyperbolaBmp != null)
            {
                MF.gxBuffer.DrawImage(HyperbolaBmp, HyperbolaBmpRect.X, HyperbolaBmpRect.Y);
                HyperbolaBmp.Dispose();
            }
            HyperbolaBmp = null;
        }
    }
}
