/*
 * Checks the viewer end to end on SEG-Y files built by SegyFile.Write, whose arguments the asserts
 * show to be samples, traces, time range, permittivity and the traces to mark. Most tests open a
 * file in EWForm and read back the parsed header, the view range and pixels of the drawn bitmaps.
 * Dialogs are driven through Gui.WhenOpen handlers that reach private controls and handlers by
 * reflection. TScale, TPalette and TGainFunction are also tested alone with hand-worked numbers.
 */
extern alias viewer;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using viewer::EasyView;
using Xunit;
using TPalette = viewer::TPalette;
using TPaletteColor = viewer::TPaletteColor;
using TGainFunction = viewer::TGainFunction;
using TScale = viewer::TScale;
using ScaleOrientation = viewer::ScaleOrientation;

namespace Tests
{
	/// <summary>Lets a test press and drag the mouse on the viewer's window.</summary>
	public class DragEWForm : EWForm
	{
		public DragEWForm(string s) : base(s) { }
		/// <summary>
		/// Only a down and an up event are sent, with no move in between, so the form must take the
		/// whole offset from that pair.
		/// </summary>
		public void Drag(int x0, int y0, int x1, int y1)
		{
			OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x0, y0, 0));
			OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x1, y1, 0));
		}
	}

	public class ViewerTests
	{
		/// <summary>
		/// Reads a private instance field by name. GetField returns null for an unknown name, so a
		/// misspelt name ends in a NullReferenceException. The lookup uses the runtime type, so
		/// private fields declared in a base class are not found.
		/// </summary>
		static object Field(object o, string name)
		{
			return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		[Fact]
		public void StartWithFileShowsProfileFittedWithScales()
		{
			string file = SegyFile.Write(480, 301, 50, 9.0, new int[] { 10 });
			EWForm ew = new EWForm(file);
			Assert.NotNull(ew.Profile);
			Assert.Equal(480, ew.Profile.Samples);
			Assert.Equal(301, ew.Profile.Traces);
			Assert.InRange(ew.Profile.TimeRange, 49.5f, 50.5f);
			Assert.Equal(9.0, ew.Profile.Permitivity);
			// Fits 0.3 m/ns × 50 / 2 / √9 = 2.5 m.
			Assert.InRange(ew.Profile.MaxDepth, 2.4f, 2.6f);
			// 301 traces × 0.05 m = 15.05 m.
			Assert.Equal(15.05f, ew.Profile.Distance, 2);
			Assert.StartsWith("Control unit: Test unit", ew.Profile.TextInfo);
			Assert.True(ew.FitToScreen);
			// Fitting to the screen shows every trace and every sample.
			Assert.Equal(301, ew.TraceTo - ew.TraceFrom);
			Assert.Equal(480, ew.SampleTo - ew.SampleFrom);
			Assert.Equal(304, ew.ProfBmp.Width);
			// The marked trace is drawn cyan, the others through the palette.
			Assert.Equal(Color.FromArgb(0, 255, 255), ew.ProfBmp.GetPixel(10, 5));
			Assert.Equal(ew.InitialPalette.PaletteData[127].PaletteColor.ToArgb(), ew.ProfBmp.GetPixel(11, 5).ToArgb());
			ew.Dispose();
			// A device with a decimal comma reads the header's "9.00" all the same; a gain curve of
			// one point reads too.
			byte[] one = File.ReadAllBytes(file);
			one[3118] = 1;
			File.WriteAllBytes(file, one);
			System.Globalization.CultureInfo was = System.Threading.Thread.CurrentThread.CurrentCulture;
			// The German culture writes decimals with a comma. The finally block restores the
			// culture so later tests on this thread still parse with the old one.
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
			try
			{
				using (EWForm de = new EWForm(file))
				{
					Assert.Equal(9.0, de.Profile.Permitivity);
					Assert.Equal(1, de.Profile.Gain.GainPointsCount);
				}
			}
			finally { System.Threading.Thread.CurrentThread.CurrentCulture = was; }
		}

		/// <summary>
		/// True if any pixel in r has a red channel below 100, so a pure blue pixel counts as dark.
		/// r must lie inside the bitmap, or GetPixel throws.
		/// </summary>
		static bool Dark(Bitmap b, Rectangle r)
		{
			for (int x = r.Left; x < r.Right; x++)
				for (int y = r.Top; y < r.Bottom; y++)
					if (b.GetPixel(x, y).R < 100) return true;
			return false;
		}

		[Fact]
		public void ShortProfileOpensWithBothScalesBelowTheToolbar()
		{
			// 60 traces 5 cm apart: 3 m, too short for a tick step taken from the length.
			string file = SegyFile.Write(128, 60, 50, 5.0, new int[0]);
			string text = Path.Combine(Path.GetDirectoryName(file), "TEXT.SGY");
			// 100 bytes of text beside the profile: a file the viewer cannot read as a profile.
			File.WriteAllText(text, new string('x', 100));
			Gui.Run(delegate { return new EWForm(file); }, delegate (EWForm ew)
			{
				ew.Refresh();
				Control bar = (Control)Field(ew, "toolBar1");
				// Both the profile area and the depth scale must start below the toolbar's bottom
				// edge.
				Assert.True(ew.OutRect.Top > bar.Bottom && ew.LeftScaleRect.Top > bar.Bottom);
				// The bottom scale numbers 1 m and 2 m; it ends at 3 m * 60 traces / bitmap width.
				double px = ew.BottomScaleBmp.Width / (3.0 * 60 / ew.ProfRectInit.Width);
				Assert.True(Dark(ew.BottomScaleBmp, new Rectangle((int)px - 6, 7, 12, 12)));
				Assert.True(Dark(ew.BottomScaleBmp, new Rectangle((int)(2 * px) - 6, 7, 12, 12)));
				// A file that is no profile leaves nothing to draw.
				ew.OpenProfile(text, true);
				Assert.Null(ew.Profile);
				// A failed open must also hide the progress bar.
				Assert.False(((Control)Field(ew, "progressBar1")).Visible);
				// Opening with FileShare.None throws IOException if any handle on the file is
				// still open, so the failed open must have released it.
				using (new FileStream(text, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
				// Painting with no profile must not throw.
				ew.Refresh();
			});
		}

		// Numbers follow their ticks: from 1.5 the numbers are those from 0.5, 20 pixels further
		// left, and from -2.5 those from -0.5, 40 pixels further right.
		[Fact]
		public unsafe void ScaleNumbersSitOnTheirTicks()
		{
			// Builds a 200-pixel scale over 10 units, so one unit is 20 pixels. Ticks go into a
			// buffer that is then dropped, and the returned bitmap holds only the labels on white.
			Func<double, Bitmap> draw = delegate (double min)
			{
				TScale s = new TScale(ScaleOrientation.soHorizontal, new Rectangle(0, 0, 200, 40), min, min + 10, 0.1, null);
				fixed (byte* p = new byte[200 * 41 * 3])
					s.DrawScale(p, 0, 600);
				Bitmap bmp = new Bitmap(200, 40);
				using (Graphics g = Graphics.FromImage(bmp))
				{
					g.Clear(Color.White);
					s.DrawTextLabels(g, false);
				}
				return bmp;
			};
			Bitmap a = draw(0.5), b = draw(1.5), c = draw(-0.5), d = draw(-2.5);
			// x stops at 159 so that x + 40 stays inside the 200-pixel width.
			for (int x = 0; x < 160; x++)
				for (int y = 0; y < 40; y++)
				{
					Assert.Equal(a.GetPixel(x + 20, y), b.GetPixel(x, y));
					Assert.Equal(c.GetPixel(x, y), d.GetPixel(x + 40, y));
				}
		}

		[Fact]
		public void OpenWalksFromRootAndOpensPickedFile()
		{
			string file = SegyFile.Write(128, 40, 50, 5.0, new int[0]);
			EWForm ew = new EWForm("");
			// A path like /tmp/a/x.sgy gives the names tmp, a and x.sgy, which are matched against
			// the tree from its root nodes down.
			string[] parts = file.Trim('/').Split('/');
			Gui.WhenOpen<BrowseFolder>(delegate (BrowseFolder bf)
			{
				TreeView tv = (TreeView)Field(bf, "FolderTView");
				TreeNodeCollection nodes = tv.Nodes;
				TreeNode found = null;
				foreach (string part in parts)
				{
					found = null;
					// If two nodes share a name, the last one wins.
					foreach (TreeNode n in nodes)
						if (n.Text == part) found = n;
					// The walk stops as soon as a name is missing.
					if (found == null) return false;
					found.Expand();
					nodes = found.Nodes;
				}
				tv.SelectedNode = found;
				return true;
			});
			ew.Open_Click();
			Assert.NotNull(ew.Profile);
			Assert.Equal(40, ew.Profile.Traces);
			// The stored name joins the parts with backslashes: \tmp\a\x.sgy.
			Assert.Equal("\\" + string.Join("\\", parts), ew.Profile.FileName);
			ew.Close();
		}

		[Fact]
		public void BrowseFolderRefusesAFolder()
		{
			BrowseFolder bf = new BrowseFolder();
			bf.FolderName = "\\tmp\\";
			string shown = null;
			Gui.WhenOpen<Form>(delegate (Form f)
			{
				// The message box is recognised only by its type name.
				if (!f.GetType().Name.Contains("MessageBox")) return false;
				shown = f.Text;
				f.Close();
				return true;
			});
			// The private select handler is called with a null sender and null arguments.
			MethodInfo select = typeof(BrowseFolder).GetMethod("menuItem2_Click", BindingFlags.NonPublic | BindingFlags.Instance);
			select.Invoke(bf, new object[] { null, null });
			// The dialog keeps no result, so it stays open, and a message box was shown.
			Assert.Equal(DialogResult.None, bf.DialogResult);
			Assert.NotNull(shown);
		}

		[Fact]
		public void ProfileOver2500TracesIsCut()
		{
			string file = SegyFile.Write(16, 2600, 50, 5.0, new int[0]);
			EWForm ew = new EWForm(file);
			Assert.Equal(EWForm.MaximumAllowedTraces, ew.Profile.Traces);
			// The bitmap is a few pixels wider than the 2500 traces it holds.
			Assert.Equal(2504, ew.ProfBmp.Width);
			ew.Dispose();
		}

		[Fact]
		public void PropertiesShowTheOpenProfile()
		{
			string file = SegyFile.Write(256, 120, 100, 4.0, new int[0]);
			EWForm ew = new EWForm(file);
			string text = new InfoForm(ew).InfoText.Text;
			Assert.Contains("Samples: 256", text);
			Assert.Contains("Traces: 120", text);
			Assert.Contains("Permittivity: 4.00", text);
			Assert.Contains("Control unit: Test unit", text);
			// Both strings have their separators made backslashes and the leading one dropped, so
			// either path style matches.
			Assert.Contains(file.Replace('/', '\\').TrimStart('\\'), text.Replace('/', '\\'));
			ew.Dispose();
			Assert.Equal("No profile is open.", new InfoForm(new EWForm("")).InfoText.Text);
		}

		[Fact]
		public void PaletteSelectRedrawsProfileAndExitSavesIt()
		{
			string file = SegyFile.Write(64, 20, 50, 5.0, new int[0]);
			EWForm ew = new EWForm(file);
			// Puts a red stop at palette position 128 in slot 5.
			ew.InitialPalette.Assign(new TPaletteColor(Color.Red, 128), 5);
			Gui.WhenOpen<PaletteDialog>(delegate (PaletteDialog pd) { pd.DialogResult = DialogResult.OK; return true; });
			ew.Palette_Click();
			// Sample value 0 maps to entry 127, next to the red stop at 128.
			Assert.Equal(Color.FromArgb(255, 1, 1), ew.ProfBmp.GetPixel(3, 5));
			// Edits left with Cancel change nothing.
			Gui.WhenOpen<PaletteDialog>(delegate (PaletteDialog pd)
			{
				// Waits until the dialog has built its check boxes before editing.
				if (Field(pd, "ColorCBoxes") == null) return false;
				((TPalette)Field(pd, "CurrentPalette")).Assign(new TPaletteColor(Color.Blue, 128), 5);
				pd.DialogResult = DialogResult.Cancel;
				return true;
			});
			ew.Palette_Click();
			Assert.Equal(Color.Red.ToArgb(), ew.InitialPalette.PaletteData[128].PaletteColor.ToArgb());
			((MenuItem)Field(ew, "menuItem9")).PerformClick();
			EWForm again = new EWForm("");
			Assert.Equal(Color.Red.ToArgb(), again.InitialPalette.PaletteData[128].PaletteColor.ToArgb());
			again.InitialPalette = new TPalette();
			again.Show();
			again.Close();
		}

		[Fact]
		public void ActualSizeDragAndFitToScreen()
		{
			string file = SegyFile.Write(600, 1000, 50, 5.0, new int[0]);
			DragEWForm ew = new DragEWForm(file);
			ew.Show();
			// At actual size each trace takes one pixel column.
			ew.ActualSize_Click();
			Assert.False(ew.FitToScreen);
			Assert.Equal(ew.OutRect.Width, ew.TraceTo - ew.TraceFrom);
			Assert.Equal(0, ew.TraceFrom);
			// The pointer moves 60 left and 20 up, so the view starts at trace 150 − 90 = 60 and
			// sample 100 − 80 = 20.
			ew.Drag(150, 100, 90, 80);
			Assert.Equal(60, ew.TraceFrom);
			Assert.Equal(20, ew.SampleFrom);
			// A drag past the start stops at the profile edge.
			ew.Drag(90, 80, 400, 400);
			Assert.Equal(0, ew.TraceFrom);
			Assert.Equal(0, ew.SampleFrom);
			// A tap in the overview centres the view there.
			ew.Drag(ew.ZoomWinRect.Right - 2, ew.ZoomWinRect.Bottom - 2, ew.ZoomWinRect.Right - 2, ew.ZoomWinRect.Bottom - 2);
			Assert.True(ew.TraceFrom > 0);
			ew.FitToScreen_Click();
			Assert.Equal(0, ew.TraceFrom);
			Assert.Equal(1000, ew.TraceTo);
			ew.Dispose();
		}

		[Fact]
		public void ActualSizeFillsTheRectangleOfItsScales()
		{
			// 128 samples, fewer than the output has rows; the layer is at sample 64.
			string file = SegyFile.Write(128, 600, 50, 5.0, new int[0]);
			Gui.Run(delegate { return new EWForm(file); }, delegate (EWForm ew)
			{
				ew.ActualSize_Click();
				Bitmap shot = new Bitmap(ew.ClientSize.Width, ew.ClientSize.Height);
				// Redirects painting into shot so that Refresh leaves a readable image.
				ew.CanvasGraph = Graphics.FromImage(shot);
				ew.Refresh();
				Rectangle r = ew.OutRect;
				// The bottom of the output area shows the colour for sample value 0 (entry 127)
				// rather than being left unpainted.
				Assert.Equal(ew.InitialPalette.PaletteData[127].PaletteColor.ToArgb(), shot.GetPixel(r.X + 10, r.Bottom - 3).ToArgb());
				// The middle rows, where the layer at sample 64 of 128 lies, must hold a dark
				// pixel.
				Assert.True(Dark(shot, new Rectangle(r.X + 10, r.Y + r.Height / 2 - 2, 1, 5)));
			});
		}

		[Fact]
		public void NewPaletteStopLandsMidwayBetweenItsNeighbours()
		{
			EWForm ew = new EWForm("");
			ew.InitialPalette.Assign(new TPaletteColor(Color.Red, 100), 3);
			ew.InitialPalette.Assign(new TPaletteColor(Color.Blue, 200), 7);
			int slider = 0;
			Gui.WhenOpen<PaletteDialog>(delegate (PaletteDialog pd)
			{
				if (Field(pd, "ColorCBoxes") == null) return false;
				// Stop 6 is picked, then ticked.
				MethodInfo pick = typeof(PaletteDialog).GetMethod("ColorButton1_Click_1", BindingFlags.NonPublic | BindingFlags.Instance);
				MethodInfo tick = typeof(PaletteDialog).GetMethod("ColorCBox1_Click_1", BindingFlags.NonPublic | BindingFlags.Instance);
				// Stop 6 is index 5 in PaletteColors, between the red stop at 100 and the blue one
				// at 200.
				pick.Invoke(pd, new object[] { Field(pd, "ColorButton6"), null });
				CheckBox box = (CheckBox)Field(pd, "ColorCBox6");
				box.Checked = true;
				tick.Invoke(pd, new object[] { box, null });
				slider = ((TrackBar)Field(pd, "PalleteTBar")).Value;
				pd.DialogResult = DialogResult.OK;
				return true;
			});
			ew.Palette_Click();
			// The new stop lands at (100 + 200) / 2 = 150.
			Assert.Equal(150, (int)((TPaletteColor)ew.InitialPalette.PaletteColors.GetForce(5)).Position);
			// The track bar runs the other way: 255 − 150 = 105.
			Assert.Equal(255 - 150, slider);
			ew.Dispose();
		}

		[Fact]
		public void GainCurveInterpolatesAmplitudeBetweenPoints()
		{
			TGainFunction g = new TGainFunction(100, 100);
			g.GainPoints[0].x = 0; g.GainPoints[0].y = 0;
			g.GainPoints[1].x = 1; g.GainPoints[1].y = 20;
			g.GainPointsCount = 2;
			// The curve rises linearly from 1 to 10 over 100 samples: sample i gets 1 + 9·i/100. A
			// y of 20 gives a factor of 10, as 20 dB in amplitude.
			Assert.Equal(1.0, g.GainFunction[0], 6);
			Assert.Equal(5.5, g.GainFunction[50], 6);
			Assert.Equal(1 + 9 * 0.99, g.GainFunction[99], 6);
			// A time range past the samples is cut to them.
			new TGainFunction(100, 200).GainPointsCount = 2;
		}

		[Fact]
		public void PaletteMixesColoursBetweenStops()
		{
			TPalette p = new TPalette();
			Assert.Equal(Color.White.ToArgb(), p.PaletteData[0].PaletteColor.ToArgb());
			Assert.Equal(Color.Black.ToArgb(), p.PaletteData[255].PaletteColor.ToArgb());
			p.Assign(new TPaletteColor(Color.FromArgb(255, 0, 0), 100), 4);
			// Halfway from white at 0 to red at 100, green and blue fall from 255 to 127.
			Assert.Equal(Color.FromArgb(255, 127, 127).ToArgb(), p.PaletteData[50].PaletteColor.ToArgb());
			Assert.Equal(255, p.PaletteData[100].Red);
			p.Uncheck(4);
			// With the red stop unchecked, the fade runs white to black over 255 entries: 255 −
			// 100 = 155.
			Assert.Equal(155, p.PaletteData[100].Red);
		}

		[Fact]
		public void ScaleStepGrowsUntilTicksFit()
		{
			TScale s = new TScale(ScaleOrientation.soHorizontal, new Rectangle(0, 0, 200, 40), 0, 1000, 1, "Traces");
			// Range 1000 over 200 pixels: step 1 grows tenfold to 10, then to 30 so that small
			// ticks are at least 3 pixels apart.
			Assert.Equal(30, s.Step);
			// The big step is ten small steps: 10 × 30 = 300.
			Assert.Equal(300, s.BigStep);
			TScale v = new TScale(ScaleOrientation.soVertical, new Rectangle(0, 0, 36, 100), 0, 5, 0.1, "Depth, m");
			// 5 m over 100 pixels is 0.05 m per pixel, so the small step must cover at least 3
			// pixels.
			Assert.True(v.SmallStep / (5.0 / 100) >= 3);
			// Labels too wide for a narrow scale stop at the smallest font.
			using (Graphics g = Graphics.FromImage(new Bitmap(6, 100)))
				new TScale(ScaleOrientation.soVertical, new Rectangle(0, 0, 6, 100), 0, 5, 0.1, "Depth, m").DrawTextLabels(g, false);
		}
	}
}
