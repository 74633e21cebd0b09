/*
 * Runs a background drawing loop fed by a trace queue shared with a producer, always dequeued
 * under a lock on MF.TracesArray. Each trace's samples are scaled by the gain function, mapped to
 * bytes and coloured through the palette. Each trace is written as a vertical column into the
 * locked 24-bit canvas bitmap, and the rows scroll when the write position passes either edge.
 * MixedDrawExecute draws this scrolling image with status text, GPS, battery and warning overlays,
 * then copies the bitmap to the screen. PolyExecute instead draws one trace at a time as a
 * waveform polygon on the setup canvas. Both loops run until RequestStop sets the volatile flag.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Resources;
using System.Threading;
using Microsoft.WindowsMobile.Samples.Location;

namespace PrismPPC
{
    public class TDrawThread
    {
        bool WaitMessageVisible = false;
        public MainForm MF; 
        public Setup SD;
        public Thread DrawCanvasThrd = null;
        /// <summary>
        /// Exclusive right pixel edge of the next column, which covers ii - TraceInPixels to ii -
        /// 1. MixedDrawExecute resets it to TraceInPixels, and PrepareTrace moves it by one column
        /// per trace.
        /// </summary>
        int ii = 1;
        /// <summary>
        /// Number of traces drawn since MixedDrawExecute started. At zero, the next trace sets the
        /// depth zero point.
        /// </summary>
        int TracesQ = 0;
        public int DelayedSig;
        /// <summary>
        /// Volatile so that a drawing loop on this thread sees a RequestStop made from another
        /// thread.
        /// </summary>
        private volatile bool _terminated;
        /// <summary>
        /// When set, forces one repaint on the next pass even with no new trace. It is cleared
        /// after that repaint.
        /// </summary>
        public bool FirstDrawed;
        private int LastBackward = 0;
        private byte[] MarkLine = null;
        private BitmapData bmpD;

        
        /// <summary>
        /// Maps sample N to a byte-range level. A negative full-scale value gives 0, zero gives 127
        /// and a positive full-scale value gives 254. The gain index is taken from the unshifted N
        /// before any delay shift.
        /// </summary>
        public short GetDataFromTrace(TTrace Ptr, short N)
        {
            int nn, jj;

            // When the trace has fewer samples than MaxSamples, the gain table index is stretched.
            // For example, Samples 256, MaxSamples 512 and N 100 give 100*512/256 + 0.5 = 200.5,
            // which truncates to 200. The result is capped at MaxSamples - 1.
            if (MF.TracesArray.Samples >= MF.TracesArray.MaxSamples)
                jj = N;
            else
            {
                jj = (int)(N * (float)MF.TracesArray.MaxSamples / MF.TracesArray.Samples + 0.5);
                if (jj > MF.TracesArray.MaxSamples - 1) jj = MF.TracesArray.MaxSamples - 1;
            }
             
            // Difference between the current delay and the delay the channel's traces were
            // recorded with. When ApplyDelay is set, it shifts the read index, which is then
            // clamped into 0..Samples-1.
            nn = (short)(MF.TracesArray.Delay - MF.TracesArray.OldDelay[Ptr.Ch]);
            
            DelayedSig = (short)MF.TracesArray.OldDelay[Ptr.Ch];
            if (MF.ApplyDelay)
            {
                N -= (short)nn;
                if (N < 0) N = 0;
                if (N >= Ptr.Samples) N = (short)(Ptr.Samples - 1);
            }

            nn = Ptr.SourceData[N];

            double ff =
                nn * SD.ControlUnit.Gain.GainFunction[jj];

            // Clamps to plus or minus max_max so the scaled value stays within 0..254.
            if (ff > MF.max_max)
                ff = MF.max_max;
            if (ff < -1 * MF.max_max)
                ff = -1 * MF.max_max;

            nn = (int)((ff / MF.max_max) * 127.0 + 127.0);

            if (nn > 255)
                nn = 255;
            if (nn < 0)
                nn = 0;

            return (short)nn;
        }
        /// <summary>
        /// Draws one trace as a column of TraceInPixels pixels, covering rows YTop to YTop +
        /// ChHeight - 1. Each row is scale-mark yellow, mark cyan, or a palette colour from the
        /// resampled data. The column is written at ii when ii lies inside the width. Otherwise
        /// each row is first scrolled by Win pixels, and then ii and the bottom scale are moved to
        /// match.
        /// </summary>
        public unsafe void PrepareTrace(TTrace Ptr, byte* rgbValues, bool ShiftBySingleTrace)
        {
            double kk;
            double d;
            double yy;
            double dd;
            int j;
            int y2, y1, LineAdr, pp;
            int Win;
            int eof;
            int qq;
            // Win is the scroll step in pixels. It is one trace wide in single-trace mode, or
            // TracesWin traces wide otherwise.
            if (ShiftBySingleTrace)
                Win = MF.TraceInPixels;
            else
                Win = MF.TracesArray.TracesWin * MF.TraceInPixels;
                


            // Byte offset, within a row, of the strip that a left scroll leaves free at the right
            // edge.
            eof = MF.LineSize - 3 * Win;
            
            Ptr.InProgress = true;

            // Samples per pixel row. For example, 513 samples over 256 rows give kk = 2.0, so each
            // row combines about two samples.
            kk = (double)(Ptr.Samples - 1) / MF.ChHeight;
            dd = 0;
            y2 = MF.YTop;
            y1 = y2 + MF.ChHeight;
            j = 0;
            // pp is the next row that gets a scale mark. BigSteps holds offsets from the channel
            // top, consumed in order, and -1 means no more marks.
            if (j < MF.LeftScale.BigStepsQ)
                pp = MF.LeftScale.BigSteps[j] + y2;
            else
                pp = -1;
            
            for (int ie = y2; ie < y1; ie++)
            {

                LineAdr = ie * MF.LineSize;

                byte RR, GG, BB;

                // Scale-mark rows are painted yellow (R 255, G 255, B 0) across the column and
                // carry no trace data.
                if (ie == pp)
                {
                    RR = 255;
                    GG = 255;
                    BB = 0;

                    j++;
                    if (j < MF.LeftScale.BigStepsQ)
                        pp = MF.LeftScale.BigSteps[j] + y2;
                    else
                        pp = -1;
                }
                else
                    if (Ptr.Mark > 0)
                    {
                        // A trace with Mark > 0 is drawn as a solid cyan column, and its samples
                        // are not read.
                        RR = 0;
                        GG = 255;
                        BB = 255;
                    }
                    else
                    {
                        yy = dd;

                        d = GetDataFromTrace(Ptr, (short)yy)
                            * (1 - (yy - (int)(yy))); 

                        // Combines the samples from yy to yy + kk, with fractional weights at both
                        // ends. With yy = 2.0 and kk = 2.0 this gives v(2)*1 + v(3) + v(4)*0,
                        // divided by 2, which is the mean of samples 2 and 3.
                        if (Ptr.Samples > MF.ChHeight)
                        {
                            for (short aa = (short)(yy + 1); aa <= (short)(yy + kk - 1); aa++)
                                d += (GetDataFromTrace(Ptr, aa));

                            d += GetDataFromTrace(Ptr, (short)(yy + kk)) * ((yy + kk) - (int)(yy + kk));

                            d /= kk;
                        }
                        else
                        {
                            // With fewer samples than rows, the value blends sample yy with sample
                            // yy + 1, weighted by the fractional terms shown.
                            if (yy + 1 - (int)(yy + kk) > 1)
                                d += GetDataFromTrace(Ptr, (short)(yy + 1)) * (yy - (int)(yy + kk));
                            else
                                d += GetDataFromTrace(Ptr, (short)(yy + 1)) * (yy + 1 - (int)(yy + kk));
                        }

                        dd += kk;

                        // The blended value, truncated to a byte, indexes the 256-entry palette.
                        RR = MF.InitialPalette.PaletteData[(byte)d].Red;
                        GG = MF.InitialPalette.PaletteData[(byte)d].Green;
                        BB = MF.InitialPalette.PaletteData[(byte)d].Blue;
                    }

                              
                // This is the in-range case: the column is written at its place and nothing
                // scrolls. ii == 0 only counts here for forward traces. Backward traces at 0 take
                // the right-scroll branch.
                if (ii <= MF.MyWidth && ii >= 1 || (ii == 0 && !Ptr.Backward))
                {
                    // qq places a white cursor column one trace ahead of the new column in the
                    // travel direction. It is placed ahead to the right going forward and to the
                    // left going backward.
                    if (Ptr.Backward)
                    {
                        if (ii > 1)
                            qq = -MF.TraceInPixels;
                        else
                            qq = 0;
                    }
                    else
                        qq = MF.TraceInPixels;

                    for (int aa = 0; aa < MF.TraceInPixels; aa++)
                    {
                        // The bitmap holds pixels as 3 bytes in blue, green, red order, so pixel x
                        // of a row starts at byte LineAdr + 3*x.
                        rgbValues[LineAdr + (ii - MF.TraceInPixels + aa) * 3] = BB;
                        rgbValues[LineAdr + (ii - MF.TraceInPixels + aa) * 3 + 1] = GG;
                        rgbValues[LineAdr + (ii - MF.TraceInPixels + aa) * 3 + 2] = RR;

                        rgbValues[LineAdr + (ii - MF.TraceInPixels + qq + aa) * 3] = 255;
                        rgbValues[LineAdr + (ii - MF.TraceInPixels + qq + aa) * 3 + 1] = 255;
                        rgbValues[LineAdr + (ii - MF.TraceInPixels + qq + aa) * 3 + 2] = 255;
                    }

                    LastBackward = ii + qq;

                
                }
                else
                    if (ii > MF.MyWidth)
                    {
                        // Past the right edge, the whole row moves left by Win pixels. The vacated
                        // right strip is filled white and the new column is written at its start.
                        ShiftArrayToLeft(rgbValues + LineAdr, MF.LineSize - 3 * Win, 3 * Win);
                        for (int aa = 0; aa < MF.TraceInPixels; aa++)
                        {
                            rgbValues[LineAdr + eof + aa * 3] = BB;
                            rgbValues[LineAdr + eof + 1 + aa * 3] = GG;
                            rgbValues[LineAdr + eof + 2 + aa * 3] = RR;
                        }
                    }
                    else
                    {
                        // Before the left edge on a backward trace, the row moves right by Win
                        // pixels. The new column is written just after the white strip that the
                        // shift leaves.
                        ShiftArrayToRight(rgbValues + LineAdr, MF.LineSize - 3 * Win, 3 * Win);
                        for (int aa = 0; aa < MF.TraceInPixels; aa++)
                        {
                            rgbValues[LineAdr + (Win + aa) * 3] = BB;
                            rgbValues[LineAdr + (Win + aa) * 3 + 1] = GG;
                            rgbValues[LineAdr + (Win + aa) * 3 + 2] = RR;
                        }
                    }
            }
            Ptr.Drawed = true;
            Ptr.InProgress = false;


            // After a left scroll, ii is pulled back by Win and the bottom scale advances by
            // TraceDistance per scrolled trace. With TraceInPixels 2, Win 2 and MyWidth 200, ii
            // settles at 202, so each further trace scrolls by one column.
            if (ii >= MF.MyWidth + 1)
            {
                ii -= Win;
                MF.BottomScale.Min += Win * MF.TraceDistance / MF.TraceInPixels;
                MF.BottomScale.Max += Win * MF.TraceDistance / MF.TraceInPixels;
                MF.BottomScale.ChangeScaling(MF.BottomScale.Min, MF.BottomScale.Max, 1, rgbValues, (MF.YTop + MF.ChHeight) * MF.MyWidth, MF.LineSize);
            }
            // Backward travel subtracts 2*TraceInPixels before the common += TraceInPixels, giving
            // a net move of one column left. When ii drops below 1, it gains Win instead and the
            // scale moves back.
            if (Ptr.Backward)
                if (ii < 1)
                {
                    ii += Win - MF.TraceInPixels;
                    MF.BottomScale.Min -= Win * MF.TraceDistance / MF.TraceInPixels;
                    MF.BottomScale.Max -= Win * MF.TraceDistance / MF.TraceInPixels;
                    MF.BottomScale.ChangeScaling(MF.BottomScale.Min, MF.BottomScale.Max, 1, rgbValues, (MF.YTop + MF.ChHeight) * MF.MyWidth, MF.LineSize);
                }
                else
                    ii -= 2 * MF.TraceInPixels;

            ii += MF.TraceInPixels;

            // Only the first trace of a session sets ZeroPoint, as a depth proportional to the
            // peak index that FindZeroPointInTrace returns.
            if (TracesQ == 0)
            {
                MF.ZeroPoint = -(MF.MaxDepth * FindZeroPointInTrace(Ptr) / Ptr.Samples);
                MF.DrawLeftScale();
            }
            TracesQ++;
        }
        /// <summary>
        /// Moves the byte range [shiftLength, shiftLength + arrayLength) down to the start of the
        /// row, copying forward so the overlap is read before it is overwritten. It then fills the
        /// freed last shiftLength bytes with 255 (white).
        /// </summary>
        public unsafe void ShiftArrayToLeft(byte * array, int arrayLength, int shiftLength)
        {
            byte * a1 = array + shiftLength;
            byte * a2 = array;

            while (a2 < array + arrayLength)
                *a2++ = *a1++;

            a1 = array + arrayLength;
            while (a1 < array + arrayLength + shiftLength)
                *a1++ = 255;
        }
        /// <summary>
        /// Moves the first arrayLength bytes up by shiftLength, copying from the end backward so
        /// overlapping bytes are read before they are overwritten. It then fills the first
        /// shiftLength bytes with 255 (white).
        /// </summary>
        public unsafe void ShiftArrayToRight(byte * array, int arrayLength, int shiftLength)
        {
            byte * a1 = array + arrayLength - 1;
            byte * a2 = array + arrayLength + shiftLength - 1;

            while (a2 >= array+ shiftLength)
                *a2-- = *a1--;

            a1 = array+shiftLength - 1;
            while (a1 >= array)
                *a1-- = 255;
        }

        /// <summary>
        /// Set by FitTextToWidth to the size of the last text it measured. Callers read it for the
        /// height and width of the string area.
        /// </summary>
        SizeF stringSize;

        /// <summary>
        /// Returns the given font if the text fits within w pixels. Otherwise it tries Arial at
        /// sizes 7, 6 and down until the text fits.
        /// </summary>
        public Font FitTextToWidth(Font stringFont, string s, int w)
        {
            int fh = 8;

            stringSize = MF.gxBuffer.MeasureString( s, stringFont);
            while ((int)stringSize.Width > w)
              
            {
                fh--;
                stringFont = new Font("Arial", fh, FontStyle.Regular);
                stringSize = MF.gxBuffer.MeasureString(s, stringFont);
            }
            return stringFont;
        }



        /// <summary>
        /// Returns the index of the first peak that reaches half the trace's signed maximum. It
        /// finds the first sample whose magnitude is at least maxx/2, then climbs while the next
        /// magnitude does not drop. For 0,1,5,9,12,10,4,2, half of 12 is 6, so the scan stops at
        /// index 3, climbs to index 4 and returns 4. It returns 0 when no sample reaches half.
        /// </summary>
        public float FindZeroPointInTrace(TTrace Ptr)
        {
            int MaxPos = 0, maxx;
            maxx = Ptr.GetMaxInSourceTrace();
            while (Math.Abs(Ptr.SourceData[MaxPos]) < maxx / 2 && MaxPos<Ptr.Samples)
                MaxPos++;
            if (MaxPos < Ptr.Samples-1)
            {
                while (Math.Abs(Ptr.SourceData[MaxPos]) <= Math.Abs(Ptr.SourceData[MaxPos + 1]) && MaxPos+2 < Ptr.Samples-1)
                    MaxPos++;
                return MaxPos;
            }
            else
                return 0;
        }
        /// <summary>
        /// Main loop for the scrolling display. Each pass waits up to 100 ms for a signal and
        /// dequeues undrawn traces. When there is a trace or FirstDrawed is set, it draws up to
        /// TracesWin traces into the locked bitmap, then adds status text and overlays and copies
        /// the bitmap to the screen.
        /// </summary>
        public unsafe void MixedDrawExecute()
        {
            byte* d;
            int i;
            string CoordString;

            Pen blackPen = new Pen(Color.Black, 1);

            int tracedrawwait = 1000;


            DateTime dd = DateTime.Now;
            TimeSpan ts;
            TTrace T = null;


            MarkLine = new byte[MF.MyHeight * MF.TraceInPixels * 3];

            // The first column occupies pixels 0 to TraceInPixels - 1, and TracesQ = 0 makes the
            // first trace set the zero point.
            ii = MF.TraceInPixels;
            TracesQ = 0;
            LastBackward = ii + MF.TraceInPixels;
            if(MF.Battery!=null)
                MF.Battery.ReInit();

            Rectangle CoordR, Batt, WarnR;
            SolidBrush whiteBrush;
            SolidBrush blackBrush;
            Font stringFont;
            Font coordStringFont;

            stringFont = new Font("Arial", 8, FontStyle.Regular);
            coordStringFont = new Font("Arial", 8, FontStyle.Regular);
            RectangleF P1 = new RectangleF(MF.XSpace, MF.YTop + MF.MyHeight + MF.ScaleHeight + 2, 0, 0);

            RectangleF CP = new RectangleF();

            whiteBrush = new SolidBrush(Color.White);
            blackBrush = new SolidBrush(Color.Black);

            while (!_terminated) //main thread drawing loop
            {
                // Wakes early when the producer signals autoEvent. The 100 ms timeout also lets
                // the loop notice termination and refresh idle overlays.
                MF.autoEvent.WaitOne(100, false);
                
                ts = DateTime.Now - dd;

                // A trace that is still undrawn from the previous pass is kept, so nothing already
                // dequeued is dropped.
                if (T == null || T.Drawed)
                    lock (MF.TracesArray)
                        if (MF.TracesArray.TracesQueue.Count > 0)
                            T = MF.TracesArray.TracesQueue.Dequeue();
                        else
                            T = null;
                
             
                try
                {
                    {

                        while (T != null && T.Drawed)
                            lock (MF.TracesArray)
                                if (MF.TracesArray.TracesQueue.Count > 0)
                                    T = MF.TracesArray.TracesQueue.Dequeue();
                                else
                                    T = null;
                        
                        CoordR = MF.CoordRect;
                        WarnR = MF.WarningRect;
                        Batt = MF.BatteryRect;

                        // A new trace or a forced repaint triggers the full draw. Otherwise only
                        // the timed refresh below can run.
                        if (T != null && !T.Drawed || FirstDrawed)
                        {
                            if (MF.AllowHyperbolaDrawing)
                            {
                                MF.Hyperbola.HideHyperbola();
                                MF.AllowHyperbolaDrawing = false;
                            }
                            // The bitmap stays locked for the whole batch and is always unlocked
                            // in the finally block, even if drawing throws.
                            bmpD = MF.CanvasBmp.LockBits(MF.CanvasRect, ImageLockMode.ReadWrite, MF.pxf);

                            try
                            {
                                d = (byte*)bmpD.Scan0.ToPointer();

                                i = 0;
                                // Continues batching up to TracesWin traces unless the wheel is on
                                // at or below DrawTracesLimit traces per second, in which case
                                // only one trace is drawn per lock. Below that rate PrepareTrace
                                // also scrolls by a single trace.
                                do
                                {

                                    if (T != null && !T.Drawed)
                                    {
                                        PrepareTrace(T, d, MF.WheelEnabled && MF.WheelTracesPerSec < MF.DrawTracesLimit);
                                    }

                                    // The trace dequeued last is carried into the next outer pass
                                    // when the batch ends.
                                    lock (MF.TracesArray)
                                        if (MF.TracesArray.TracesQueue.Count > 0)
                                            T = MF.TracesArray.TracesQueue.Dequeue();
                                        else
                                            T = null;
                              
                                    i++;

                                }
                                while ((MF.WheelEnabled && MF.WheelTracesPerSec > MF.DrawTracesLimit || !MF.WheelEnabled) && (i < MF.TracesArray.TracesWin));


                                // With the wheel enabled the bottom distance scale is redrawn and
                                // the status shows the position in metres. Otherwise it shows the
                                // trace count.
                                if (MF.WheelEnabled)
                                {
                                MF.BottomScale.DrawScale(d, (MF.YTop + MF.ChHeight) * MF.MyWidth, MF.LineSize);
                                CoordString = "Position " + MF.TracesArray.Distance.ToString("F") + " m";
                                 }
                                else
                                    CoordString = "Traces " + MF.TracesArray.TracesQ.ToString();

                                if (MF.OutputFile != null && MF.OutputFile.ExtractedFileName != null)
                                    CoordString = MF.OutputFile.ExtractedFileName.ToUpper() + " - " + CoordString;
                            }
                            finally
                            {
                                MF.CanvasBmp.UnlockBits(bmpD);
                            }

                        
                            // The shrunk font is kept for later frames. stringSize is read next,
                            // so this call must come before the fill and DrawString.
                            coordStringFont =
                                FitTextToWidth(coordStringFont, CoordString, MF.MyWidth);
                            MF.gxBuffer.FillRectangle(whiteBrush, (int)P1.X, (int)P1.Y, MF.MyWidth, (int)stringSize.Height);
                            P1.Width = (int)stringSize.Width;
                            P1.Height = (int)stringSize.Height;
                            MF.gxBuffer.DrawString(CoordString, coordStringFont, blackBrush, P1);
                            

                            if(MF.GPSEnabled)
                            {
                                CoordString = MF.GPSShortString;

                                stringFont = FitTextToWidth(stringFont, CoordString, CoordR.Width);

                                MF.gxBuffer.FillRectangle(whiteBrush, MF.XSpace, 0, CoordR.Width, CoordR.Height);

                                CP.X = MF.XSpace;
                                CP.Y = MF.YTop / 2 - stringSize.Height / 2;
                                CP.Width = CoordR.Width;
                                CP.Height = CoordR.Height;

                                MF.gxBuffer.DrawString(CoordString, stringFont, blackBrush, CP);
                            }


                            if (SD.ControlUnit.Battery)
                                MF.Battery.DrawBattery(CoordR.Width+MF.XSpace, Batt.Top, Batt.Width, Batt.Height, true, MF.gxBuffer);

                            if (MF.Warning.IsAnyWarnings())
                                MF.Warning.DrawWarning(WarnR.Left, WarnR.Top, WarnR.Width, WarnR.Height);

                            if (MF.CanvasBmp != null)
                                MF.CanvasGraph.DrawImage(MF.CanvasBmp, MF.XSpace+MF.ScaleWidth, 0);

                            FirstDrawed = false;
                            dd = DateTime.Now;
                        }
                        else
                            if (ts.TotalMilliseconds > tracedrawwait)
                            {
                                // With no trace to draw, warnings, battery and the screen copy are
                                // refreshed at most once per 1000 ms.
                                if (MF.Warning.IsAnyWarnings())
                                    MF.Warning.DrawWarning(WarnR.Left, WarnR.Top, WarnR.Width, WarnR.Height);

                                if (SD.ControlUnit.Battery )
                                    MF.Battery.DrawBattery(CoordR.Width+MF.XSpace, Batt.Top, Batt.Width, Batt.Height, true, MF.gxBuffer);

                                if (MF.CanvasBmp != null)
                                    MF.CanvasGraph.DrawImage(MF.CanvasBmp, MF.XSpace + MF.ScaleWidth, 0);

                                dd = DateTime.Now;

                        }
                     }
                 }
                 catch (Exception)
                 {
                     // Any drawing exception discards the image and recreates the bitmap at
                     // MyWidth by ClientHeight, with a new Graphics for it.
                     if (MF.CanvasBmp != null)
                         MF.CanvasBmp.Dispose();
                     MF.CanvasBmp = null;
                     if (MF.gxBuffer != null)
                         MF.gxBuffer.Dispose();
                     MF.gxBuffer = null;
                     MF.CanvasBmp = new Bitmap(MF.MyWidth, MF.ClientHeight);
                     MF.gxBuffer = Graphics.FromImage(MF.CanvasBmp);
                 }
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Setup-screen loop that draws each dequeued trace as a waveform inside its channel band
        /// on SD.CanvasGraph. It downsamples or blends samples to one point per pixel column, like
        /// PrepareTrace. It then closes the polygon along the band's bottom half and sets drawEvent
        /// when a trace is taken for drawing.
        /// </summary>
        public void PolyExecute()
        {
            double kk = (double)(MF.TracesArray.Samples - 1) / SD.MyWidth;
            double d;
            double yy;
            double dd;
            int y2, y1;
            Pen blackPen = new Pen(Color.Black, 1);

            Point[] cr = null;
            
            MF.drawEvent.Reset();


            if (MF.Battery != null)
                MF.Battery.ReInit();


            while (!_terminated)
            {
                // Two waits per pass mean a trace is taken only after autoEvent has been signalled
                // twice. The waits have no timeout, so a stop request takes effect only after
                // those signals.
                MF.autoEvent.WaitOne();
                MF.autoEvent.WaitOne();

                Rectangle CoordR = MF.CoordRect;
                Rectangle Batt = MF.BatteryRect;

                TTrace T;
                lock (MF.TracesArray)
                    if (MF.TracesArray.TracesQueue.Count > 0)
                        T = MF.TracesArray.TracesQueue.Dequeue();
                    else
                        T = null;


                if (T != null)
                {
                    if (!T.Drawed)
                    {
                        // While the setup dialog is in its first run, the trace is marked drawn
                        // without being drawn.
                        if (!MF.SetupDlg.FirstRunning)
                        {
                            T.InProgress = true;
                            if (SD.ADT != null)
                                SD.ADT.Ptr = T;

                            MF.drawEvent.Set();
                            kk = (double)(T.Samples - 1) / SD.MyWidth;
                            dd = 0;
                            // Band top for channel Ch. For example, Ch 1, ChHeight 100 and YSpace
                            // 10 give y2 = 120 and a bottom edge of 220.
                            y2 = T.Ch * (SD.ChHeight + SD.YSpace) + SD.YSpace;
                            y1 = y2 + SD.ChHeight;
                            cr = new Point[SD.MyWidth + 4];


                            for (int jj = 0; jj < SD.MyWidth; jj++)
                            {

                                yy = dd;

                                // Inverting the level places high sample values near the band top,
                                // after clamping to 0..255 and scaling to ChHeight.
                                d = (255 - GetDataFromTrace(T, (short)yy))
                                    * (1 - (yy - (int)(yy)));

                                if (T.Samples > SD.MyWidth)
                                {
                                    for (short aa = (short)(yy + 1); aa <= (short)(yy + kk - 1); aa++)
                                        d += (255 - GetDataFromTrace(T, aa));

                                    d += (255 - GetDataFromTrace(T, (short)(yy + kk)))
                                        * ((yy + kk) - (int)(yy + kk));

                                    d /= kk;
                                }
                                else
                                {
                                    if (yy + 1 - (int)(yy + kk) > 1)
                                        d += (255 - GetDataFromTrace(T, (short)(yy + 1))) * (yy - (int)(yy + kk));
                                    else
                                        d += (255 - GetDataFromTrace(T, (short)(yy + 1))) * ((yy + 1) - (int)(yy + kk));
                                }

                                if (d > 255)
                                    d = 255;
                                if (d < 0)
                                    d = 0;

                                d = d / 255.0 * SD.ChHeight;


                                cr[jj] = new Point(jj + SD.XSpace, (int)d + y2);


                                dd += kk;

                            }

                            // Four extra points run from the right middle down to the bottom
                            // corners and back to the left middle, so DrawPolygon closes the
                            // outline.
                            cr[SD.MyWidth] = new Point(SD.XSpace + SD.MyWidth, y2 + SD.ChHeight / 2);
                            cr[SD.MyWidth + 1] = new Point(SD.XSpace + SD.MyWidth, y2 + SD.ChHeight);
                            cr[SD.MyWidth + 2] = new Point(SD.XSpace, y2 + SD.ChHeight);
                            cr[SD.MyWidth + 3] = new Point(SD.XSpace, y2 + SD.ChHeight / 2);


                            using (SolidBrush white = new SolidBrush(Color.White))
                                SD.CanvasGraph.FillRectangle(
                                    white, SD.XSpace, y2, SD.MyWidth, SD.ChHeight);

                            SD.CanvasGraph.DrawRectangle(blackPen, new Rectangle(SD.XSpace, y2, SD.MyWidth, SD.ChHeight));
                            SD.CanvasGraph.DrawPolygon(blackPen, cr);


                            if (SD.ControlUnit.Battery)
                            {
                                MF.Battery.ReInit();
                                MF.Battery.DrawBattery(CoordR.Width + MF.XSpace, SD.XSpace + 1, Batt.Width, Batt.Height, false, SD.CanvasGraph);
                            }

                        }
                        T.Drawed = true;
                        T.InProgress = false;
                        MF.TracesArray.ClearArray();
                    }
                }
                Thread.Sleep(1);

            }
        }

        /// <summary>
        /// Draws a centred framed box with text directly on the screen Graphics, not on CanvasBmp,
        /// so copying the bitmap back covers it.
        /// </summary>
        public void ShowWaitMessage(string S)
        {
            Font GeneratingFont = new Font("Arial", 10, FontStyle.Regular);
            SizeF rr = new SizeF();
            Pen blackPen = new Pen(Color.Black, 1);
            rr = MF.CanvasGraph.MeasureString(S, GeneratingFont);
            int p1 = MF.XSpace + (int)((float)MF.MyWidth / 2 - rr.Width / 2)-2;
            int p2 = MF.YTop + (int)((float)MF.MyHeight / 2 - rr.Height / 2)-2;
            SolidBrush white = new SolidBrush(Color.White), black = new SolidBrush(Color.Black);
            MF.CanvasGraph.FillRectangle(white, p1,p2,
                (int)rr.Width+4,(int)rr.Height+4);
            MF.CanvasGraph.DrawRectangle(blackPen, p1, p2, (int)rr.Width + 4, (int)rr.Height + 4);
            MF.CanvasGraph.DrawString(S, GeneratingFont,
                black, new RectangleF(p1+3,p2+2,(int)rr.Width,(int)rr.Height));
            white.Dispose(); black.Dispose(); blackPen.Dispose(); GeneratingFont.Dispose();
            WaitMessageVisible = true;
        }

        /// <summary>
        /// Copies CanvasBmp to the screen again, painting over the wait box drawn by
        /// ShowWaitMessage.
        /// </summary>
        public void HideWaitMode()
        {
            if (WaitMessageVisible)
            {
                if (MF.CanvasBmp != null)
                    MF.CanvasGraph.DrawImage(MF.CanvasBmp, MF.XSpace + MF.ScaleWidth, 0);
                WaitMessageVisible = false;
                
            }
        }

        /// <summary>
        /// The loops check the flag once per pass, so drawing stops after the current pass
        /// completes.
        /// </summary>
        public void RequestStop()
        {
            _terminated = true;
        }

        public void ResumeTerminateVar()
        {
            _terminated = false;
        }

        public bool TerminateStatuss()
        {
            return _terminated;
        }
    }


}
