/*
 * Draws a ruler into a raw 24-bit pixel buffer and labels its big ticks with Graphics text, on a
 * horizontal or vertical axis. The constructor or ChangeScaling fixes the value range, the units
 * per pixel (dpx), and a Step widened until ticks are at least a few pixels apart. DrawScale then
 * walks the pixels, draws big, medium and small ticks, and records the big tick positions in
 * BigSteps and BigStepsQ. DrawTextLabels reads those positions to place the numbers, so DrawScale
 * must run before it after every rescale.
 */
using System;
using System.Windows.Forms;	//PictureBox
using System.Drawing;		//Rectangle
using Microsoft.WindowsMobile.Samples.Location;     // GPS API 
using System.Runtime.InteropServices;	//bitmaps



namespace PrismPPC
{
    public class TScale
    {
        public MainForm MF;
        public ScaleOrientation soType;

        public double Max;	//Maximum Value
        public double Min;	//Minimum Value
        public double Step;	//Step
        public double BigStepMult = 10;
        public double SmallStepMult = 0.5;
        public double BigStep;	//Big step
        public double SmallStep; //Small step
        public Rectangle Rect;

        /// <summary>
        /// Pixel positions of the big ticks, filled by DrawScale, with one slot per pixel along the
        /// scale.
        /// </summary>
        public int[] BigSteps;
        public int BigStepsQ;

        private int Width;		//picture box WidtH
        private int Height;		//picture box Height
        private double dpx;	//Delta per pixel <- Actualy Res



        public TScale(MainForm MF, ScaleOrientation so, Rectangle rect, double min, double max, double step)
        {
            this.MF = MF;
            this.soType = so;
            this.Rect = rect;
            this.Max = max;
            this.Min = min;
            Width = rect.Width;
            Height = rect.Height;
            dpx = max - min;
            // A non-positive step is automatic: 0.1, or 0.01 for a range below 1; the loops below
            // then grow it.
            if (step <= 0) //автомат
            {
                step = 0.1;
                if ((max - min) < 1)
                    step /= 10;

            }
            if (this.soType == ScaleOrientation.soHorizontal)
            {
                BigSteps = new int[Width];
                // Grows step tenfold until there are no more steps than pixels. For a range of
                // 0..50 over 200 pixels, starting at 0.1, there are 500 steps; with step 1 there
                // are 50.
                while (Math.Abs(max - min) / step > Width)
                    step *= 10;
            }
            else //soVertical
            {
                BigSteps = new int[Height];
                while (Math.Abs(max - min) / step > Height)
                    step *= 10;
            }
            Step = step;
            ChangeScaling(min, max, step);
        }

        /// <summary>
        /// dpx becomes units per pixel. Step is then tried as step × 1, 2, 3, … until a small step
        /// (half a Step by default) spans at least 3 pixels, and BigStep is ten Steps. For 0..50
        /// over 200 pixels with step 1, dpx = 0.25; ×1 gives a 2-pixel small step and ×2 gives 4,
        /// so Step = 2 and BigStep = 20. A step of 0 or less runs the loop once.
        /// </summary>
        public void ChangeScaling(double min, double max, double step)
        {
            Max = max;
            Min = min;
            Step = step;
            dpx = max - min;


            if (soType == ScaleOrientation.soHorizontal)
                dpx /= Width;
            else
                dpx /= Height;
            BigStepsQ = 0;
            int c = 1;
            do
            {
                Step = step * c;
                BigStep = Step * BigStepMult;
                SmallStep = Step * SmallStepMult;
                c++;
            }
            while (step > 0 && SmallStep/dpx < 3);
        }

        public unsafe void ChangeScaling(double min, double max, double step,
            byte* rgbValues, int sp, int LineSize)
        {
            ChangeScaling(min, max, step);

            // Sets LineSize × Height bytes to white, starting at pixel sp (3 bytes per pixel),
            // which covers the rows the ruler uses.
            if (rgbValues != null)
            {
                int w = LineSize * this.Height;
                sp *= 3;
                for (int e = 0; e < w; e++)
                    rgbValues[sp + e] = 255;
            }
        }

        public unsafe void DrawScale(byte* rgbValues, int sp, int LineSize)
        {
            int c, e, w, t;
            // Three accumulators track the distance since the last big, medium and small tick.
            // Each starts at Min's remainder for its step, plus one step when Min is 0 or
            // negative, so ticks fall on multiples of each step. With Min = −5 and BigStep 20,
            // StepBg starts at 15 and the big tick lands at value 0.
            double StepV = this.Min,
                   StepSm = this.Min;
            double StepBg = this.Min;

            if (this.Min <= 0)
            {
                StepBg = StepBg % this.BigStep + this.BigStep;
                StepV = StepV % this.Step + this.Step;
                StepSm = StepSm % this.SmallStep + this.SmallStep;
            }
            else
            {
                StepBg %= this.BigStep;
                StepV %= this.Step;
                StepSm %= this.SmallStep;
            }

            if (soType == ScaleOrientation.soHorizontal)
                w = Width;
            else
                w = Height;

            BigStepsQ = 0;

            // Each pixel gets the largest tick that is due. A big tick (10 px) also uses up the
            // medium and small steps so they are not drawn on top of it, a medium tick (6 px) uses
            // up the small step, and a small tick is 4 px.
            for (c = 0; c < w; c++)
            {
                //выбираем тип деления
                if (StepBg >= BigStep)	//если большое
                {
                    if (StepBg > 0)
                    {
                        StepBg -= BigStep;
                        StepV -= Step;
                        StepSm -= SmallStep;
                    }
                    BigSteps[BigStepsQ] = c;
                    BigStepsQ++;
                    t = 10;

                }
                else if (StepV >= Step)	//если среднее
                {
                    StepV -= Step;
                    StepSm -= SmallStep;
                    t = 6;
                }
                else if (StepSm >= SmallStep)	//если маленкое
                {
                    StepSm -= SmallStep;
                    t = 4;
                }
                else
                    t = 0;

                // The accumulators advance by one pixel's worth of value after the choice is made.
                StepSm += dpx;
                StepV += dpx;
                StepBg += dpx;

                //если есть с чем работать
                for (int k = 0; k < t; k++)
                {
                    // Horizontal ticks run down from the top row at column sp + c, and vertical
                    // ticks run left from column sp at row c + 1. Each tick is drawn on pixel c
                    // and on the previous pixel, so it is 2 pixels wide.
                    if (soType == ScaleOrientation.soHorizontal) //для X
                        e = ((sp + c) * 3 + k * LineSize);
                    else //для Y
                        e = (sp - k - 1) * 3 + (c + 1) * LineSize;

                    rgbValues[e] = 0x00;
                    rgbValues[e + 1] = 0x00;
                    rgbValues[e + 2] = 0x00;
                    if (c > 0)
                    {
                        if (soType == ScaleOrientation.soHorizontal) 
                            e -= 3;
                        else 
                            e -= LineSize;

                        rgbValues[e] = 0x00;
                        rgbValues[e + 1] = 0x00;
                        rgbValues[e + 2] = 0x00;
                    }
                }

            }
        }
        /// <summary>
        /// Draws integer labels at the positions DrawScale stored. The font shrinks from 6 points
        /// until the widest label fits Width − 12 (vertical) or its height fits Height − 12
        /// (horizontal), never going below 1.
        /// </summary>
        public void DrawTextLabels(Graphics gxBuffer, bool Frame)
        {
            Font f = null;
            SizeF psize = new SizeF();
            Pen p = new Pen(Color.Black, 1);
            SolidBrush black = new SolidBrush(Color.Black);
            int i;
            int t;
            // No label is wider than |Min| + BigStep × tick count, so that is used as the widest
            // text for choosing the font size.
            int MaxVal = (int)this.BigStep * this.BigStepsQ + (int)Math.Abs(this.Min);
            int p1;
            string pstr = MaxVal.ToString();

            if (Frame)//рисуем рамку
                gxBuffer.DrawRectangle(p, new Rectangle(0, 0, Rect.Width - 1, Rect.Height - 1));

            //собственно, само деление, координаты и т.д.
            if (soType == ScaleOrientation.soVertical) //вертикальная
            {
                t = 7;
                do
                {
                    t--;
                    if (f != null) f.Dispose();
                    f = new Font("Arial", t, FontStyle.Bold);
                    psize = gxBuffer.MeasureString(pstr, f);
                }
                while ((int)psize.Width > Width - 12 && t > 1);
                // The first label is the first big tick DrawScale draws: the next multiple of
                // BigStep above a positive Min, the one at or above a negative Min.
                if (this.Min == 0)
                    p1 = 0;
                else if (this.Min > 0)
                    p1 = (int)Math.Round(this.Min - this.Min % this.BigStep + this.BigStep);
                else
                    p1 = (int)Math.Round(this.Min - this.Min % this.BigStep);
                for (i = 0; i < BigStepsQ; i++)
                {
                    //Если это - большое деление
                    pstr = p1.ToString("G");
                    psize = gxBuffer.MeasureString(pstr, f);
                    // Each label is right-aligned 11 pixels from the right edge, beside the
                    // 10-pixel ticks, and centred on its tick.
                    gxBuffer.DrawString(pstr, f, black,
                        new RectangleF((int)(Width - psize.Width - 11), BigSteps[i] - ((int)psize.Height >> 1),
                                         (int)psize.Width, (int)psize.Height)
                        );
                    p1 += (int)this.BigStep;
                }
            }
            else //горизонтальная
            {
                t = 7;
                do
                {
                    t--;
                    if (f != null) f.Dispose();
                    f = new Font("Arial", t, FontStyle.Bold);
                    psize = gxBuffer.MeasureString(pstr, f);
                }
                while ((int)psize.Height > Height - 12 && t > 1);
                // Gives the same first value as the vertical case; Min = 0 gives 0 here too, since
                // 0 % BigStep is 0.
                if (this.Min > 0)
                    p1 = (int)Math.Round(this.Min - this.Min % this.BigStep + this.BigStep);
                else
                    p1 = (int)Math.Round(this.Min - this.Min % this.BigStep);
                for (i = 0; i < BigStepsQ; i++)
                {
                    //Если это - большое деление
                    pstr = p1.ToString("G");
                    psize = gxBuffer.MeasureString(pstr, f);
                    // Each label is centred under its tick and starts 11 pixels down, below the
                    // 10-pixel ticks.
                    gxBuffer.DrawString(pstr, f, black,
                        new RectangleF(BigSteps[i] - ((int)psize.Width >> 1),
                                        11,
                                         (int)psize.Width, (int)psize.Height)
                                    );
                    p1 += (int)this.BigStep;
                }
            }
            f.Dispose();
            black.Dispose();
            p.Dispose();
        }
    }
}
