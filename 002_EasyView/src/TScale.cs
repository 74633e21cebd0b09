/*
 * Draws a ruler along a horizontal or vertical strip. DrawScale writes tick marks straight into a
 * 24-bit pixel buffer, and DrawTextLabels then adds numbers and a caption through Graphics.
 * ChangeScaling must run first, because it sets the units per pixel and the step sizes that
 * DrawScale uses. DrawScale stores each big tick's pixel in BigSteps, and DrawTextLabels places
 * its labels there.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

public class TScale{
	public double Max, Min, Step, BigStep, SmallStep;
	public ScaleOrientation soType;
	public Rectangle Rect;
	public int[] BigSteps;
	public int BigStepsQ;
	public string Caption;

	private int Width, Height;
	private double dpx;
	public double BigStepMult = 10, SmallStepMult = 0.5;

	public TScale(ScaleOrientation so, Rectangle rect, double min, double max, double step, string cap) {
		soType = so;
		Rect = rect;
		Max = max;
		Min = min;
		Caption = cap;
		Width = rect.Width;
		Height = rect.Height;
		dpx = max - min;
		// A step of 0 or less becomes 0.1. The step is then multiplied by 10 until the range has
		// no more steps than pixels, so a range of 0..1000 over 200 pixels turns step 1 into 10.
		if (step <= 0){
			step = 0.1;
		}
		if (soType == ScaleOrientation.soHorizontal) {
			BigSteps = new int[Width];
			while ((Math.Abs(max - min) / step) > Width) {
				step *= 10;
			}
		}else {
			BigSteps = new int[Height];
			while ((Math.Abs(max - min) / step) > Height) {
				step *= 10;
			}
		}
		Step = step;
		ChangeScaling(min, max, step);
	}
	/// <summary>
	/// Chooses the smallest multiple of step whose small step spans at least 3 pixels. At 5 units
	/// per pixel with step 10, the first two multiples fail, so Step becomes 30 and BigStep becomes
	/// 300. A step of 0 or less exits after one pass.
	/// </summary>
	public void ChangeScaling(double min, double max, double step) {
		Max = max;
		Min = min;
		Step = step;
		dpx = max - min;
		if (soType == ScaleOrientation.soHorizontal)
			dpx /= Width;
		else
			dpx /= Height;
		BigStepsQ = 0;
		int i = 1;
		do {
			Step = step*i;
			BigStep = Step * BigStepMult;
			SmallStep = Step * SmallStepMult;
			i++;
		} while (SmallStep / dpx < 3 && step > 0);
	}
	/// <summary>
	/// Before drawing, paints Height rows of LineSize bytes white, starting at pixel sp.
	/// </summary>
	public unsafe void ChangeScaling(double min, double max, double step, byte* rgbValues, int sp, int LineSize) {
		ChangeScaling(min, max, step);
		if (rgbValues!=null){
			int sizen = LineSize * Height;
			sp *= 3;
			for (int i = 0; i < sizen; i++) {
				rgbValues[sp + i] = 255;
			}
		}
	}

	public unsafe void DrawScale(byte* rgbValues, int sp, int LineSize) {
		int maxcount, j, ps, _dx;
		double dxl = Min, dxl1 = Min, dxl2 = Min;
		// C# % keeps the sign of the dividend, so a step is added when Min is 0 or below. Min -250
		// with BigStep 300 starts the accumulator at 50, which reaches 300 at value 0, and Min 0
		// puts a big tick on the first pixel.
		if (Min <= 0) {
			dxl2 = dxl2 % BigStep + BigStep;
			dxl1 = dxl1 % Step + Step;
			dxl = dxl % SmallStep + SmallStep;
		}else {
			dxl2 %= BigStep;
			dxl1 %= Step;
			dxl %= SmallStep;
		}
		if (soType == ScaleOrientation.soHorizontal)
			maxcount = Width;
		else
			maxcount = Height;
		BigStepsQ = 0;
		for (int i = 0; i < maxcount; i++) {
			// A big tick also uses up the other steps so they do not fire on the same pixel. Ticks
			// are 6, 4 or 2 pixels long.
			if (dxl2 >= BigStep){
				if (dxl2 > 0) {
					dxl2 -= BigStep;
					dxl1 -= Step;
					dxl -= SmallStep;
				}
				BigSteps[BigStepsQ] = i;
				BigStepsQ++;
				_dx = 6;
			}else if (dxl1 >= Step){
				dxl1 -= Step;
				dxl -= SmallStep;
				_dx = 4;
			}else if (dxl >= SmallStep){
				dxl -= SmallStep;
				_dx = 2;
			}else _dx = 0;
			dxl += dpx;
			dxl1 += dpx;
			dxl2 += dpx;
			// Horizontal ticks run down from row sp, and vertical ticks run left from column sp.
			// Each tick is two pixels wide.
			for (j = 0; j < _dx; j++) {
				if (soType == ScaleOrientation.soHorizontal)
					ps = (sp + i) * 3 + j * LineSize;
				else
					ps = (sp - j - 1) * 3 + (i + 1) * LineSize;
				rgbValues[ps] = 0;
				rgbValues[ps + 1] = 0;
				rgbValues[ps + 2] = 0;
				if (i > 0) {
					if (soType == ScaleOrientation.soHorizontal)
						ps -= 3;
					else
						ps -= LineSize;
					rgbValues[ps] = 0;
					rgbValues[ps + 1] = 0;
					rgbValues[ps + 2] = 0;
				}
			}
		}
	}

	public void DrawTextLabels(Graphics gxBuffer, bool Frame) {
		Font f = null;
		SizeF ts = new SizeF();
		Pen p = new Pen(Color.Black, 1);
		SolidBrush black = new SolidBrush(Color.Black);
		int dy, dx, az, i;
		int DrawCaption = (((Caption != null) && (Caption.Length > 0)) ? 1 : 0);
		
		// The font size drops from 6, stopping at 1, until this label plus one caption line fits
		// the strip minus 8 pixels.
		int StepsV = (int)BigStep * BigStepsQ;
		int dv; string s = StepsV.ToString();
		Bitmap bm, bm1;
		Graphics gm;
		Rectangle r, rr;
		System.Drawing.Imaging.BitmapData bmData;
		IntPtr Scan0;
		int PixelSize;
		byte[] msrcData;
		byte[] mdestData;

		if (Frame)
			gxBuffer.DrawRectangle(p, new Rectangle(0, 0, this.Rect.Width - 1, this.Rect.Height - 1));
		
		if (soType == ScaleOrientation.soVertical){
			az = 7;
			do {
				az--;
				if (f != null) f.Dispose();
				f = new Font("Arial",az,FontStyle.Bold);
				ts = gxBuffer.MeasureString(s, f);
				dx = (int)(ts.Width + (ts.Height + 1) * DrawCaption);
			} while (dx > (Width - 8) && az > 1);
			// dv equals the first big tick's value, which is 300 for Min 100 and 0 for Min -250.
			if (this.Min == 0)
				dv = 0;
			else if (this.Min > 0)
				dv = (int)Math.Round(this.Min - this.Min % BigStep + BigStep);
			else
				dv = (int)Math.Round(this.Min - this.Min % BigStep);
			for (i = 0; i < BigStepsQ; i++) {
				s = dv.ToString("G");
				ts = gxBuffer.MeasureString(s, f);
				dy = BigSteps[i] - ((int)ts.Height>>1);
				if (dy < 0)
					dy = 0;
				gxBuffer.DrawString(s, f, black, new RectangleF((int)(Width - ts.Width - 7), dy, (int)ts.Width, (int)ts.Height));
				dv += (int)BigStep;
			}
			//Caption
			if (DrawCaption > 0) {
				ts = gxBuffer.MeasureString(Caption, f);
				dx = (int)ts.Width;
				dy = (int)ts.Height;
				// Both sides round up past the text size to a multiple of 4. This way 24-bit rows
				// carry no padding, and the flat byte copies match the bitmap layout.
				dx = 4 + 4 * (int)(dx / 4f);
				dy = 4 + 4 * (int)(dy / 4f);

				bm = new Bitmap(dx, dy);
				bm1 = new Bitmap(dy, dx);
				gm = System.Drawing.Graphics.FromImage(bm);
				r = new Rectangle(0, 0, dx, dy);
				rr = new Rectangle(0, 0, dy, dx);

				using (SolidBrush white = new SolidBrush(Color.White))
					gm.FillRectangle(white, r);
				gm.DrawString(Caption, f, black, r);

				bmData = bm.LockBits(r, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
				Scan0 = bmData.Scan0;
				PixelSize = dx * dy * 3;
				msrcData = new byte[PixelSize];
				mdestData = new byte[PixelSize];
				System.Runtime.InteropServices.Marshal.Copy(Scan0, msrcData, 0, PixelSize);
				
				bm.UnlockBits(bmData);

				// Turns the caption a quarter turn anticlockwise: pixel (i1, j) moves to row dx -
				// i1 - 1, column j, so the text reads from bottom to top.
				for (int i1 = 0; i1 < dx; i1++)
					for (int j = 0; j < dy; j++){
						mdestData[((dx - i1 - 1) * dy + j) * 3] = msrcData[(j * dx + i1) * 3];
						mdestData[((dx - i1 - 1) * dy + j) * 3 + 1] = msrcData[(j * dx + i1) * 3 + 1];
						mdestData[((dx - i1 - 1) * dy + j) * 3 + 2] = msrcData[(j * dx + i1) * 3 + 2];
					}
				bmData = bm1.LockBits(rr, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
				Scan0 = bmData.Scan0;
				System.Runtime.InteropServices.Marshal.Copy(mdestData, 0, Scan0, PixelSize);
				bm1.UnlockBits(bmData);

				// Subtraction runs before the shift, so this centres the rotated caption
				// vertically.
				dx = Height - dy >> 1;
				if (dx < 0)
					dx = 0;
				gxBuffer.DrawImage(bm1, 1, dx);
				gm.Dispose();
				bm.Dispose();
				bm1.Dispose();
			}
		
		}else {
			az = 7;
			do {
				az--;
				if (f != null) f.Dispose();
				f = new Font("Arial",az,FontStyle.Bold);
				ts = gxBuffer.MeasureString(s, f);
				dy = (int)(ts.Height + (ts.Height + 1) * DrawCaption);
			} while (dy > (this.Height - 8) && az > 1);
			if (this.Min == 0)
				dv = 0;
			else if (this.Min > 0)
				dv = (int)Math.Round(this.Min - this.Min % BigStep + BigStep);
			else
				dv = (int)Math.Round(this.Min - this.Min % BigStep);
			for (i = 0; i < BigStepsQ; i++) {
				s = dv.ToString("G");
				ts = gxBuffer.MeasureString(s, f);
				dx = BigSteps[i] - ((int)ts.Width>>1);
				if (dx<0)
					dx = 0;
				// Each label is centred on its tick and drawn 7 pixels down, below the 6-pixel big
				// ticks.
				gxBuffer.DrawString(s, f, black, new RectangleF(dx, 7, (int)ts.Width, (int)ts.Height));
				dv += (int)BigStep;
			}
			//Draw Caption...
			if (DrawCaption > 0) {
				ts = gxBuffer.MeasureString(Caption, f);
				dx = (int)(this.Width - ts.Width) >> 1;
				if (dx < 0) dx = 0;
				gxBuffer.DrawString(Caption, f, black, new RectangleF(dx, 8 + ts.Height, (int)ts.Width, (int)ts.Height));
			}
		}
		f.Dispose();
		black.Dispose();
		p.Dispose();
	}
}
