extern alias acq;
using System;
using System.Reflection;
using System.Windows.Forms;
using Rectangle = System.Drawing.Rectangle;
using acq::PrismPPC;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	/// <summary>Lets a test tap, double tap and drag on the main window.</summary>
	public class TapMainForm : MainForm
	{
		public void Down(int x, int y) { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
		public void Tap(int x, int y) { Down(x, y); OnClick(EventArgs.Empty); OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
		public void DoubleTap(int x, int y) { Down(x, y); OnDoubleClick(EventArgs.Empty); }
		public void Drag(int x, int y) { OnMouseMove(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
		public string Message() { return ((string[])typeof(TWarning).GetField("WarningsStr", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Warning))[3]; }
	}

	public class RadargramTests
	{
		[Fact]
		public void DepthReadoutZeroPointDragAndHyperbola()
		{
			ControlUnitStub unit = new ControlUnitStub();
			unit.Name = "DOUBLE1";
			int port = AcquisitionTests.FreePort();
			unit.Start(port);
			Registry.SetValue(MainForm.keyName, "IPAddress", "127.0.0.1");
			// The zero point a survey in an earlier test found would put the apex above it.
			Registry.SetValue(MainForm.keyName, "ZeroPoint", "-0.35");
			Gui.Run(delegate { TapMainForm f = new TapMainForm(); f.IPPort = (short)port; return f; }, delegate (TapMainForm mf)
			{
				Assert.True(AcquisitionTests.Connected(mf), "connected");
				Rectangle r = mf.LeftScaleRect;

				// A8: a tap halfway down reads the depth there, from the time range and permittivity.
				mf.Tap(r.Right + 50, r.Y + r.Height / 2);
				double eps = mf.Permitivity, y = mf.TimeRange * (double)(r.Height / 2) / r.Height + mf.ZeroPoint / (0.15 / Math.Sqrt(eps));
				double c = 0.35 * Math.Sqrt(eps) / 3e8 * 1e9;
				double depth = y > 0 ? Math.Sqrt(y * y + 2 * y * c) * 0.15 / Math.Sqrt(eps) : 0;
				Assert.Equal("Depth is " + depth.ToString("F"), mf.Message());
				// With no survey drawing, the tap draws the message itself.
				Assert.Equal(System.Drawing.Color.FromArgb(135, 206, 250).ToArgb(), mf.CanvasBmp.GetPixel(mf.WarningRect.X + 2, mf.WarningRect.Y + 2).ToArgb());

				// A9: double tap on the left scale, drag 20 pixels down: the zero point moves up.
				double zero = mf.ZeroPoint;
				mf.DoubleTap(r.X + 5, r.Y + 40);
				Assert.True(mf.AllowLeftScaleMoving);
				mf.Drag(r.X + 5, r.Y + 60);
				Assert.Equal(zero - 20 * mf.MaxDepth / r.Height, mf.ZeroPoint, 6);
				Assert.False(mf.AllowLeftScaleMoving);

				// A10: double tap draws a hyperbola, a tap moves its branch and shows the
				// permittivity; the left button applies it, the depth scale changes with it.
				mf.DoubleTap(r.Right + 100, r.Y + 200);
				Assert.True(mf.AllowHyperbolaDrawing);
				Assert.StartsWith("Permitivity is " + eps.ToString("F"), mf.Message());
				mf.Tap(r.Right + 120, r.Y + 260);
				string shown = mf.Message().Substring("Permitivity is ".Length);
				// Two-way times (ns) at the apex and at the branch, 20 px aside and 60 px lower (the
				// code adds a pixel to each): eps = c²(t1² - t0²)/(4x²).
				double t0 = mf.TimeRange * (200.0 / r.Height + mf.ZeroPoint / mf.MaxDepth), t1 = t0 + mf.TimeRange * 61.0 / r.Height;
				double x = 21 * mf.TraceDistance / mf.TraceInPixels;
				Assert.Equal((0.09 * (t1 * t1 - t0 * t0) / (4 * x * x)).ToString("F"), shown);
				// With the zero point moved, the branch still runs through the tapped point (one
				// pixel further, as the fit counts it).
				System.Drawing.Point[] branch = (System.Drawing.Point[])typeof(THyperbola).GetField("Data", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mf.Hyperbola);
				Assert.InRange(branch[branch.Length / 2 + 21].Y, r.Y + 261 - 2, r.Y + 261 + 1);
				double maxDepth = mf.MaxDepth, zeroPoint = mf.ZeroPoint;
				mf.Tap(r.Right + 100 - 32 + 5, r.Y + 200 - 37 + 5);
				Assert.False(mf.AllowHyperbolaDrawing);
				Assert.Equal(shown, mf.Permitivity.ToString("F"));
				Assert.Equal(mf.TimeRange * 0.15 / Math.Sqrt(mf.Permitivity), mf.MaxDepth, 6);
				Assert.NotEqual(maxDepth, mf.MaxDepth);
				Assert.Equal(zeroPoint * mf.MaxDepth / maxDepth, mf.ZeroPoint, 9);

				// The right button closes a hyperbola and changes nothing.
				eps = mf.Permitivity;
				mf.DoubleTap(r.Right + 100, r.Y + 200);
				mf.Tap(r.Right + 140, r.Y + 260);
				mf.Tap(r.Right + 100 + 5, r.Y + 200 - 37 + 5);
				Assert.False(mf.AllowHyperbolaDrawing);
				Assert.Equal(eps, mf.Permitivity);
			});
			unit.Stop();
		}

		// The depth scale from -0.35 m (the default zero point) to 6.35 m over 536 pixels: 0.1 m
		// steps keep small ticks 4 pixels apart, and big ticks fall on whole metres, 0 m at 28 px.
		// A range too coarse for the step grows it by tens, then by whole multiples.
		[Fact]
		public unsafe void DepthScaleSteps()
		{
			TScale s = new TScale(null, ScaleOrientation.soVertical, new Rectangle(0, 0, 20, 536), -0.35, 6.35, 0.1);
			Assert.Equal(0.1, s.Step, 9);
			Assert.Equal(1.0, s.BigStep, 9);
			fixed (byte* p = new byte[20 * 537 * 3])
				s.DrawScale(p, 20, 60);
			Assert.Equal(7, s.BigStepsQ);
			Assert.InRange(s.BigSteps[0], 27, 29);
			Assert.InRange(s.BigSteps[6], 507, 509);
			s = new TScale(null, ScaleOrientation.soVertical, new Rectangle(0, 0, 20, 100), 0, 100, 0.1);
			Assert.Equal(6.0, s.Step, 9);
			// Labels too wide for a narrow scale stop at the smallest font.
			using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(new System.Drawing.Bitmap(10, 100)))
				new TScale(null, ScaleOrientation.soVertical, new Rectangle(0, 0, 10, 100), 0, 5, 0.1).DrawTextLabels(g, false);
			// A step of 0 is automatic.
			Assert.True(System.Threading.Tasks.Task.Run(delegate { return new TScale(null, ScaleOrientation.soVertical, new Rectangle(0, 0, 20, 100), 0, 5, 0).Step; }).Wait(5000));

			// Numbers sit on their ticks: from 15 (big step 30) they are those from 0, 30 pixels on.
			foreach (ScaleOrientation o in new ScaleOrientation[] { ScaleOrientation.soVertical, ScaleOrientation.soHorizontal })
			{
				Func<double, System.Drawing.Bitmap> draw = delegate (double min)
				{
					Rectangle rc = o == ScaleOrientation.soVertical ? new Rectangle(0, 0, 28, 200) : new Rectangle(0, 0, 200, 28);
					TScale t = new TScale(null, o, rc, min, min + 100, 1);
					fixed (byte* p = new byte[28 * 201 * 3])
						t.DrawScale(p, o == ScaleOrientation.soVertical ? 28 : 0, o == ScaleOrientation.soVertical ? 84 : 600);
					System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(rc.Width, rc.Height);
					using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
					{
						g.Clear(System.Drawing.Color.White);
						t.DrawTextLabels(g, false);
					}
					return bmp;
				};
				System.Drawing.Bitmap a = draw(0), b = draw(15);
				for (int u = 0; u < 140; u++)
					for (int v = 0; v < 28; v++)
						if (o == ScaleOrientation.soVertical)
							Assert.Equal(a.GetPixel(v, u + 30), b.GetPixel(v, u));
						else
							Assert.Equal(a.GetPixel(u + 30, v), b.GetPixel(u, v));
			}
		}

		// The saved box takes in the whole curve and the buttons, drawn Top pixels lower.
		[Fact]
		public void HyperbolaSavesTheAreaUnderCurveAndButtons()
		{
			MainForm mf = (MainForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainForm));
			THyperbola h = new THyperbola(mf, new Rectangle(30, 40, 200, 200));
			BindingFlags any = BindingFlags.NonPublic | BindingFlags.Instance;
			typeof(THyperbola).GetField("ButtonsRect", any).SetValue(h, new Rectangle(100, 10, 64, 32));
			typeof(THyperbola).GetField("HyperbolaBrenchLength", any).SetValue(h, 1);
			System.Drawing.Point[] data = { new System.Drawing.Point(50, 60), new System.Drawing.Point(60, 45), new System.Drawing.Point(70, 60) };
			typeof(THyperbola).GetField("Data", any).SetValue(h, data);
			typeof(THyperbola).GetMethod("GetHyperbolaBitmap", any).Invoke(h, null);
			Rectangle saved = (Rectangle)typeof(THyperbola).GetField("HyperbolaBmpRect", any).GetValue(h);
			Assert.True(saved.Contains(new Rectangle(100, 50, 64, 32)), saved.ToString());
			foreach (System.Drawing.Point pt in data)
				Assert.True(saved.Contains(pt), pt.ToString());
		}
	}
}
