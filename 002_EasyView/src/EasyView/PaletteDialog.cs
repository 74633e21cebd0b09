/*
 * Lets the user edit a ten-stop colour gradient held in CurrentPalette and choose from six presets
 * stored in the registry. On first activation the dialog copies the owner's InitialPalette and
 * loads the presets. ApplyPalette then mirrors the stops into a column of checkboxes and numbered
 * buttons. Selecting a stop bounds the vertical slider between its neighbours, slider moves
 * rewrite that stop's position, and each change is redrawn through DrawPalette. A single tap on a
 * preset loads it once the double-click interval has passed, and a double tap saves the current
 * palette into that slot; closing with Select hands the edited copy back to the owner.
 */
namespace EasyView 
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	public class PaletteDialog : System.Windows.Forms.Form
	{
		/// <summary>
		/// True while no preset tap is pending; the first MouseDown clears it and starts timer1,
		/// and either a second tap or the timer tick sets it back.
		/// </summary>
		private bool                    PalettesFirstHit = true;
		private int                     SelectedColorIndex = 0;
		/// <summary>
		/// Slider bounds for the selected stop: tMax is the lowest allowed slider value, taken from
		/// the next stop, and tMin the highest, taken from the previous stop.
		/// </summary>
		private int                     tMax;
		private int                     tMin;
		/// <summary>
		/// Preset picture box from the pending first tap, read by timer1_Tick.
		/// </summary>
		private PictureBox              pb;
		/// <summary>
		/// Indexed 0 to 9 by a control's Tag minus one, and filled on first activation, so handlers
		/// that use them must not run before that.
		/// </summary>
		private CheckBox[]              ColorCBoxes;
		private Button[]                ColorButtons;
		private PictureBox[]            PalettesPic;

		/// <summary>
		/// Palette being edited; Palettes holds the six presets, with slot i stored under the
		/// registry value "Palette" followed by i.
		/// </summary>
		private TPalette				CurrentPalette;
		private TPalette[]				Palettes;

		public EWForm					MF;
		/// <summary>
		/// Guards the one-time setup in PaletteDialog_Activated, because Activated fires every time
		/// the form regains focus.
		/// </summary>
		private bool					FirstRunned;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.Windows.Forms.MainMenu mainMenu1;
		/// <summary>
		/// Large editor button that mirrors the selected stop; its Tag carries that stop's number
		/// and decides which stop colour changes go to.
		/// </summary>
		private System.Windows.Forms.Button ColorButton;
		private System.Windows.Forms.PictureBox pictureBox4;
		private System.Windows.Forms.PictureBox pictureBox5;
		private System.Windows.Forms.PictureBox pictureBox6;
		private System.Windows.Forms.PictureBox pictureBox3;
		private System.Windows.Forms.PictureBox pictureBox2;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.CheckBox ColorCBox10;
		private System.Windows.Forms.Button ColorButton10;
		private System.Windows.Forms.CheckBox ColorCBox8;
		private System.Windows.Forms.Button ColorButton8;
		private System.Windows.Forms.CheckBox ColorCBox6;
		private System.Windows.Forms.Button ColorButton6;
		private System.Windows.Forms.CheckBox ColorCBox4;
		private System.Windows.Forms.Button ColorButton4;
		private System.Windows.Forms.CheckBox ColorCBox2;
		private System.Windows.Forms.Button ColorButton2;
		private System.Windows.Forms.CheckBox ColorCBox9;
		private System.Windows.Forms.Button ColorButton9;
		private System.Windows.Forms.CheckBox ColorCBox7;
		private System.Windows.Forms.Button ColorButton7;
		private System.Windows.Forms.CheckBox ColorCBox5;
		private System.Windows.Forms.Button ColorButton5;
		private System.Windows.Forms.CheckBox ColorCBox3;
		private System.Windows.Forms.Button ColorButton3;
		private System.Windows.Forms.CheckBox ColorCBox1;
		private System.Windows.Forms.Button ColorButton1;
		/// <summary>
		/// Vertical 0 to 255 slider whose value is 255 minus the selected stop's position.
		/// </summary>
		private System.Windows.Forms.TrackBar PalleteTBar;
		private System.Windows.Forms.PictureBox PalettePBox;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// MF supplies InitialPalette on activation and receives the edited palette on Select.
		/// </summary>
		public PaletteDialog(EWForm p)
		{
			MF = p;
			FirstRunned = false;

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		private void pictureBox1_DoubleClick(object sender, System.EventArgs e)
		{
			// Tags "1" to "6" give slots 0 to 5. The palette is saved first and then read back
			// into the preset, so the thumbnail shows what the registry now holds.
			int i = System.Convert.ToInt16((sender as PictureBox).Tag) - 1;
			CurrentPalette.SavePaletteToRegistry(EWForm.keyName, "Palette" + i.ToString());
			Palettes[i].LoadPaletteFromRegistry(EWForm.keyName, "Palette" + i.ToString());
			PalettesPic[i].Refresh();
		}

		private void pictureBox1_MouseDown_1(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			int i = System.Convert.ToInt16((sender as PictureBox).Tag) - 1;
			if (PalettesFirstHit == true)
			{
				// Waits slightly longer than the system double-click time; if no second tap
				// arrives, timer1_Tick treats the tap as a single tap and loads the preset.
				timer1.Interval = System.Windows.Forms.SystemInformation.DoubleClickTime + 20;
				timer1.Enabled = true;
				pb = sender as PictureBox;
				PalettesFirstHit = false;
			}
			else
			{
				// The timer is stopped before saving, so the pending single tap does not also load
				// a preset over the palette just saved.
				timer1.Enabled = false;
				pictureBox1_DoubleClick(sender, null);
				PalettesFirstHit = true;
			}
		}

		#region Palette

		/// <summary>
		/// Renders pal as a vertical strip inside a one-pixel frame, black when active (the editor)
		/// and gray for preset thumbnails. Each row takes one colour from PaletteData, and the
		/// index steps by 255 over the inner height. For example, the 249 inner rows of the editor
		/// strip step by about 1.024, so the last row reads index 253. PaletteData needs at least
		/// 255 entries.
		/// </summary>
		unsafe private void DrawPalette(Graphics gx, TPalette pal, Rectangle r, bool active)
		{
			if (pal == null) return;

			int width = r.Width;
			int height = r.Height;

			Rectangle ready = new Rectangle(0, 0, width - 2, height - 2);
			float Y = 255f / (height - 2);

			Bitmap bmp = new Bitmap(width - 2, height - 2);
			// Format24bppRgb stores each pixel as three bytes in blue, green, red order, and rows
			// are Stride bytes apart.
			System.Drawing.Imaging.BitmapData bmpData = bmp.LockBits(ready, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
			byte *ptr = (byte *)bmpData.Scan0.ToPointer();
			int stride = bmpData.Stride;

			float yIndex = 0;
			for (int y = 0; y < height - 2; y++) // image row
			{
				Color c = pal.PaletteData[(int)yIndex].PaletteColor;
				for (int x = 0; x < width - 2; x++) // image column
				{
					ptr[y * stride + x * 3] = c.B;
					ptr[y * stride + x * 3 + 1] = c.G;
					ptr[y * stride + x * 3 + 2] = c.R;
				}
				yIndex += Y;
			}

			// Pixels must be unlocked before the bitmap can be drawn.
			bmp.UnlockBits(bmpData);

			gx.DrawImage(bmp, 1, 1);

			Pen p;
			if (active == true)
				p = new Pen(Color.Black);
			else
				p = new Pen(Color.Gray);

			gx.DrawRectangle(p, new Rectangle(0, 0, width - 1, height - 1));
			p.Dispose();

			bmp.Dispose();

		}

		private void pictureBox1_Paint_1(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			int i = System.Convert.ToInt16((sender as PictureBox).Tag) - 1;

			DrawPalette(e.Graphics, Palettes[i], new Rectangle(0, 0, (sender as PictureBox).Width, (sender as PictureBox).Height), false);
		}

		private void ColorButton1_Click_1(object sender, System.EventArgs e)
		{
			int i = System.Convert.ToInt32((sender as Button).Tag) - 1;

			// For a checked stop, rerunning the checkbox handler recomputes tMin and tMax around
			// this stop, so the clamp in PalleteTBar_ValueChanged_1 uses the right neighbours.
			if (ColorCBoxes[i].Checked == true)
			{
				this.ColorCBox1_Click_1(ColorCBoxes[i], null);
				TPaletteColor col = CurrentPalette.PaletteColors.GetForce(i);
				if (col != null)
				{
					// SelectedColorIndex is set before the slider value, because that assignment
					// fires ValueChanged, which moves whichever stop is selected.
					SelectedColorIndex = i;
					PalleteTBar.Value = 255 - col.Position;
				}
				else ColorCBoxes[i].Checked = false;

				PalettePBox.Refresh();
			}

			// End stops 0 and 9 keep their positions, so the slider stays disabled for them.
			if ((i == 0) || (i == 9))
				PalleteTBar.Enabled = false;
			else
				PalleteTBar.Enabled = ColorCBoxes[i].Checked;

			ColorButton.Text = (sender as Button).Text;
			ColorButton.BackColor = (sender as Button).BackColor;
			ColorButton.ForeColor = (sender as Button).ForeColor;
			// Copying Tag makes later colour picks and checkbox clicks target this stop.
			ColorButton.Tag = (sender as Button).Tag;
			ColorButton.Focus();
		}

		private void ColorCBox1_Click_1(object sender, System.EventArgs e)
		{
			int ie = System.Convert.ToInt32((sender as CheckBox).Tag) - 1;
			int value;
			// Stop currently shown in the editor button; the slider is only retargeted when the
			// clicked checkbox belongs to that stop.
			int shownStop = System.Convert.ToInt32(ColorButton.Tag) - 1;

			// End stops cannot be unchecked; clicking them sets the check again.
			if ((ie == 0) || (ie == 9))
			{
				ColorCBoxes[ie].Checked = true;
			}

			if ((ColorCBoxes[ie].Checked == false) && ((ie > 0) && (ie < 9)))
			{
				CurrentPalette.Uncheck((Byte)ie);
			}
			else
			{
				// Bounds are in slider units: a previous stop at position 40 and a next stop at
				// 120 give tMin 215 and tMax 135.
				TPaletteColor prevcol = CurrentPalette.PaletteColors.GetPrevious(ie);
				// With no stop above, the bound is the top of the slider (255). With no stop
				// below, it is 0.
				if (prevcol != null)
					tMin = 255 - prevcol.Position;
				else
					tMin = 255;

				TPaletteColor nextcol = CurrentPalette.PaletteColors.GetNext(ie);
				if (nextcol != null)
					tMax = 255 - nextcol.Position;
				else
					tMax = 0;

				TPaletteColor col = CurrentPalette.PaletteColors.GetForce(ie);
				if (col != null)
					value = 255 - col.Position;
				else
				{
					// A new stop goes midway between its neighbours; with the bounds above, that
					// is value 175, which is position 80.
					value = (tMin + tMax) / 2;
					col = new TPaletteColor(ColorButtons[ie].BackColor, (Byte)(255 - value));
				}

				// The colour comes from the stop's button, so a colour picked while the stop was
				// unchecked is kept.
				col.PaletteColor = ColorButtons[ie].BackColor;
				CurrentPalette.Assign(col, ie);
				if (ie == shownStop)
				{
					SelectedColorIndex = ie;
					PalleteTBar.Value = value;
					PalleteTBar.Enabled = true;
				}
			}

			PalettePBox.Refresh();
		}

		/// <summary>
		/// The button colours always change, but the palette only changes when the stop exists and
		/// is checked; otherwise the colour waits on the button until the stop is checked.
		/// </summary>
		private void ColorButton_Click_1(object sender, System.EventArgs e)
		{
			ColorDialog dlg = new ColorDialog();
			dlg.Color = ColorButton.BackColor;
			if (dlg.ShowDialog() == DialogResult.OK)
			{
				int i = System.Convert.ToInt32(ColorButton.Tag) - 1;
				Color col = dlg.Color;
				ColorButton.BackColor = ColorButtons[i].BackColor = col;
				// Text colour is the RGB inverse of the fill, so the stop number stays readable.
				ColorButton.ForeColor = ColorButtons[i].ForeColor = Color.FromArgb(255 - col.R, 255 - col.G, 255 - col.B);

				TPaletteColor tcol = CurrentPalette.PaletteColors.GetForce(i);
				if ((tcol != null) && (ColorCBoxes[i].Checked == true))
				{
					CurrentPalette.ChangeColor(i, col);
					PalettePBox.Refresh();
				}
			}
		}

		private void PalettePBox_Paint_1(object sender, System.Windows.Forms.PaintEventArgs e)
		{

			DrawPalette(e.Graphics, CurrentPalette, new Rectangle(0, 0, (sender as PictureBox).Width, (sender as PictureBox).Height), true);
		}

		private void PalleteTBar_ValueChanged_1(object sender, System.EventArgs e)
		{
			// Clamping keeps the stop between its neighbours; the inner assignment re-enters this
			// handler once with the in-range value.
			if (PalleteTBar.Value < tMax)
				PalleteTBar.Value = tMax;
			else if (PalleteTBar.Value > tMin)
				PalleteTBar.Value = tMin;

			CurrentPalette.ChangePosition(SelectedColorIndex, (Byte)(255 - PalleteTBar.Value));

			PalettePBox.Refresh();
		}
		#endregion Palette

		/// <summary>
		/// No second tap came within the double-click time, so the tap loads the preset slot from
		/// pb into the editor.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e)
		{
			timer1.Enabled = false;
			int i = System.Convert.ToInt16(pb.Tag) - 1;
			CurrentPalette.LoadPaletteFromRegistry(EWForm.keyName, "Palette" + i.ToString());
			ApplyPalette(CurrentPalette);
			PalettesFirstHit = true;
		}

		/// <summary>
		/// Rebuilds all stop controls from pal and checks only the stops that exist and are checked
		/// in pal. It then selects stop 0 through ColorButton1_Click_1, which leaves the slider
		/// disabled.
		/// </summary>
		private bool ApplyPalette(TPalette pal)
		{
			for (int i = 1; i < 9; i++)
			{
				ColorCBoxes[i].Checked = false;
				ColorButtons[i].BackColor = Color.White;
				ColorButtons[i].ForeColor = Color.Black;
			}

			TPaletteColor col = null;

			for (int i = 0; i < 10; i++)
			{
				col = pal.PaletteColors.GetForce(i);
				if ((col != null) && (pal.CheckState((Byte)i) == true))
				{
					ColorCBoxes[i].Checked = true;

					ColorButtons[i].BackColor = col.PaletteColor;
					Byte R = col.Red;
					Byte G = col.Green;
					Byte B = col.Blue;
					ColorButtons[i].ForeColor = Color.FromArgb(255 - R, 255 - G, 255 - B);
				}
				else
				{
					ColorCBoxes[i].Checked = false;

					ColorButtons[i].BackColor = Color.White;
					ColorButtons[i].ForeColor = Color.Black;
				}
			}

			ColorButton1_Click_1(ColorButtons[0], null);

			return true;
		}

		private void PaletteDialog_Activated(object sender, System.EventArgs e)
		{
			if (FirstRunned == false)
			{
				FirstRunned = true;
				ColorCBoxes = new CheckBox[10];
				ColorCBoxes[0] = ColorCBox1;
				ColorCBoxes[1] = ColorCBox2;
				ColorCBoxes[2] = ColorCBox3;
				ColorCBoxes[3] = ColorCBox4;
				ColorCBoxes[4] = ColorCBox5;
				ColorCBoxes[5] = ColorCBox6;
				ColorCBoxes[6] = ColorCBox7;
				ColorCBoxes[7] = ColorCBox8;
				ColorCBoxes[8] = ColorCBox9;
				ColorCBoxes[9] = ColorCBox10;
				ColorButtons = new Button[10];
				ColorButtons[0] = ColorButton1;
				ColorButtons[1] = ColorButton2;
				ColorButtons[2] = ColorButton3;
				ColorButtons[3] = ColorButton4;
				ColorButtons[4] = ColorButton5;
				ColorButtons[5] = ColorButton6;
				ColorButtons[6] = ColorButton7;
				ColorButtons[7] = ColorButton8;
				ColorButtons[8] = ColorButton9;
				ColorButtons[9] = ColorButton10;

				PalettesPic = new PictureBox[6];
				PalettesPic[0] = pictureBox1;
				PalettesPic[1] = pictureBox2;
				PalettesPic[2] = pictureBox3;
				PalettesPic[3] = pictureBox4;
				PalettesPic[4] = pictureBox5;
				PalettesPic[5] = pictureBox6;
				Palettes = new TPalette[6];
				// Each preset slot is read from the registry into its own TPalette.
				for (int j = 0; j < 6; j++)
				{
					Palettes[j] = new TPalette();
					Palettes[j].LoadPaletteFromRegistry(EWForm.keyName, "Palette" + j.ToString());
				}
				
				PalleteTBar.Enabled = false;
				SelectedColorIndex = 0;
				// Edits go to a copy, so Cancel leaves the form's palette as it was.
				CurrentPalette = new TPalette();
				// Only checked stops are copied, each as a new TPaletteColor.
				for (byte j = 0; j < TPaletteColors.Max; j++)
					if (MF.InitialPalette.CheckState(j))
						CurrentPalette.Assign(new TPaletteColor(MF.InitialPalette.PaletteColors.GetForce(j).PaletteColor, MF.InitialPalette.PaletteColors.GetForce(j).Position), j);
				ApplyPalette(CurrentPalette);
			}
		}

		private void PaletteDialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// This runs on every close; only Select keeps the edited palette.
			if (CurrentPalette != null && this.DialogResult == DialogResult.OK)
				MF.InitialPalette = CurrentPalette;
			// Clearing this makes the next showing reload the presets and copy the owner's palette
			// again.
			FirstRunned = false;
		}

		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			// Setting DialogResult on a modal form closes it, which runs PaletteDialog_Closing.
			this.DialogResult = DialogResult.Cancel;
		}

		private void menuItem2_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.OK;
		}
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.ColorButton = new System.Windows.Forms.Button();
			this.pictureBox4 = new System.Windows.Forms.PictureBox();
			this.pictureBox5 = new System.Windows.Forms.PictureBox();
			this.pictureBox6 = new System.Windows.Forms.PictureBox();
			this.pictureBox3 = new System.Windows.Forms.PictureBox();
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.ColorCBox10 = new System.Windows.Forms.CheckBox();
			this.ColorButton10 = new System.Windows.Forms.Button();
			this.ColorCBox8 = new System.Windows.Forms.CheckBox();
			this.ColorButton8 = new System.Windows.Forms.Button();
			this.ColorCBox6 = new System.Windows.Forms.CheckBox();
			this.ColorButton6 = new System.Windows.Forms.Button();
			this.ColorCBox4 = new System.Windows.Forms.CheckBox();
			this.ColorButton4 = new System.Windows.Forms.Button();
			this.ColorCBox2 = new System.Windows.Forms.CheckBox();
			this.ColorButton2 = new System.Windows.Forms.Button();
			this.ColorCBox9 = new System.Windows.Forms.CheckBox();
			this.ColorButton9 = new System.Windows.Forms.Button();
			this.ColorCBox7 = new System.Windows.Forms.CheckBox();
			this.ColorButton7 = new System.Windows.Forms.Button();
			this.ColorCBox5 = new System.Windows.Forms.CheckBox();
			this.ColorButton5 = new System.Windows.Forms.Button();
			this.ColorCBox3 = new System.Windows.Forms.CheckBox();
			this.ColorButton3 = new System.Windows.Forms.Button();
			this.ColorCBox1 = new System.Windows.Forms.CheckBox();
			this.ColorButton1 = new System.Windows.Forms.Button();
			this.PalleteTBar = new System.Windows.Forms.TrackBar();
			this.PalettePBox = new System.Windows.Forms.PictureBox();
			this.timer1 = new System.Windows.Forms.Timer();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuItem1);
			this.mainMenu1.MenuItems.Add(this.menuItem2);
			// 
			// ColorButton
			// 
			this.ColorButton.BackColor = System.Drawing.SystemColors.Window;
			this.ColorButton.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.ColorButton.ForeColor = System.Drawing.SystemColors.WindowText;
			this.ColorButton.Location = new System.Drawing.Point(54, 119);
			this.ColorButton.Name = "ColorButton";
			this.ColorButton.Size = new System.Drawing.Size(30, 30);
			this.ColorButton.TabIndex = 52;
			this.ColorButton.Tag = "1";
			this.ColorButton.Text = "1";
			this.ColorButton.Click += new System.EventHandler(this.ColorButton_Click_1);
			// 
			// pictureBox4
			// 
			this.pictureBox4.Location = new System.Drawing.Point(154, 139);
			this.pictureBox4.Name = "pictureBox4";
			this.pictureBox4.Size = new System.Drawing.Size(21, 124);
			this.pictureBox4.Tag = "4";
			this.pictureBox4.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseDown_1);
			this.pictureBox4.Paint += new System.Windows.Forms.PaintEventHandler(this.pictureBox1_Paint_1);
			// 
			// pictureBox5
			// 
			this.pictureBox5.Location = new System.Drawing.Point(184, 139);
			this.pictureBox5.Name = "pictureBox5";
			this.pictureBox5.Size = new System.Drawing.Size(21, 124);
			this.pictureBox5.Tag = "5";
			this.pictureBox5.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseDown_1);
			this.pictureBox5.Paint += new System.Windows.Forms.PaintEventHandler(this.pictureBox1_Paint_1);
			// 
			// pictureBox6
			// 
			this.pictureBox6.Location = new System.Drawing.Point(213, 139);
			this.pictureBox6.Name = "pictureBox6";
			this.pictureBox6.Size = new System.Drawing.Size(21, 124);
			this.pictureBox6.Tag = "6";
			this.pictureBox6.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseDown_1);
			this.pictureBox6.Paint += new System.Windows.Forms.PaintEventHandler(this.pictureBox1_Paint_1);
			// 
			// pictureBox3
			// 
			this.pictureBox3.Location = new System.Drawing.Point(213, 9);
			this.pictureBox3.Name = "pictureBox3";
			this.pictureBox3.Size = new System.Drawing.Size(21, 124);
			this.pictureBox3.Tag = "3";
			this.pictureBox3.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseDown_1);
			this.pictureBox3.Paint += new System.Windows.Forms.PaintEventHandler(this.pictureBox1_Paint_1);
			// 
			// pictureBox2
			// 
			this.pictureBox2.Location = new System.Drawing.Point(184, 9);
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.Size = new System.Drawing.Size(21, 124);
			this.pictureBox2.Tag = "2";
			this.pictureBox2.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseDown_1);
			this.pictureBox2.Paint += new System.Windows.Forms.PaintEventHandler(this.pictureBox1_Paint_1);
			// 
			// pictureBox1
			// 
			this.pictureBox1.Location = new System.Drawing.Point(154, 9);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(21, 124);
			this.pictureBox1.Tag = "1";
			this.pictureBox1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseDown_1);
			this.pictureBox1.Paint += new System.Windows.Forms.PaintEventHandler(this.pictureBox1_Paint_1);
			// 
			// ColorCBox10
			// 
			this.ColorCBox10.BackColor = System.Drawing.Color.White;
			this.ColorCBox10.ForeColor = System.Drawing.SystemColors.InfoText;
			this.ColorCBox10.Location = new System.Drawing.Point(90, 243);
			this.ColorCBox10.Name = "ColorCBox10";
			this.ColorCBox10.Size = new System.Drawing.Size(15, 15);
			this.ColorCBox10.TabIndex = 49;
			this.ColorCBox10.Tag = "10";
			this.ColorCBox10.Click += new System.EventHandler(this.ColorCBox1_Click_1);
			// 
			// ColorButton10
			// 
			this.ColorButton10.BackColor = System.Drawing.SystemColors.Window;
			this.ColorButton10.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.ColorButton10.ForeColor = System.Drawing.SystemColors.WindowText;
			this.ColorButton10.Location = new System.Drawing.Point(109, 243);
			this.ColorButton10.Name = "ColorButton10";
			this.ColorButton10.Size = new System.Drawing.Size(24, 20);
			this.ColorButton10.TabIndex = 50;
			this.ColorButton10.Tag = "10";
			this.ColorButton10.Text = "10";
			this.ColorButton10.Click += new System.EventHandler(this.ColorButton1_Click_1);
			// 
			// ColorCBox8
			// 
			this.ColorCBox8.BackColor = System.Drawing.Color.White;
			this.ColorCBox8.ForeColor = System.Drawing.SystemColors.InfoText;
			this.ColorCBox8.Location = new System.Drawing.Point(90, 191);
			this.ColorCBox8.Name = "ColorCBox8";
			this.ColorCBox8.Size = new System.Drawing.Size(15, 15);
			this.ColorCBox8.TabIndex = 45;
			this.ColorCBox8.Tag = "8";
			this.ColorCBox8.Click += new System.EventHandler(this.ColorCBox1_Click_1);
			// 
			// ColorButton8
			// 
			this.ColorButton8.BackColor = System.Drawing.SystemColors.Window;
			this.ColorButton8.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.ColorButton8.ForeColor = System.Drawing.SystemColors.WindowText;
			this.ColorButton8.Location = new System.Drawing.Point(109, 191);
			this.ColorButton8.Name = "ColorButton8";
			this.ColorButton8.Size = new System.Drawing.Size(24, 20);
			this.ColorButton8.TabIndex = 46;
			this.ColorButton8.Tag = "8";
			this.ColorButton8.Text = "8";
			this.ColorButton8.Click += new System.EventHandler(this.ColorButton1_Click_1);
			// 
			// ColorCBox6
			// 
			this.ColorCBox6.BackColor = System.Drawing.Color.White;
			this.ColorCBox6.ForeColor = System.Drawing.SystemColors.InfoText;
			this.ColorCBox6.Location = new System.Drawing.Point(90, 139);
			this.ColorCBox6.Name = "ColorCBox6";
			this.ColorCBox6.Size = new System.Drawing.Size(15, 15);
			this.ColorCBox6.TabIndex = 41;
			this.ColorCBox6.Tag = "6";
			this.ColorCBox6.Click += new System.EventHandler(this.ColorCBox1_Click_1);
			// 
			// ColorButton6
			// 
			this.ColorButton6.BackColor = System.Drawing.SystemColors.Window;
			this.ColorButton6.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.ColorButton6.ForeColor = System.Drawing.SystemColors.WindowText;
			this.ColorButton6.Location = new System.Drawing.Point(109, 139);
			this.ColorButton6.Name = "ColorButton6";
			this.ColorButton6.Size = new System.Drawing.Size(24, 20);
			this.ColorButton6.TabIndex = 42;
			this.ColorButton6.Tag = "6";
			this.ColorButton6.Text = "6";
			this.ColorButton6.Click += new System.EventHandler(this.ColorButton1_Click_1);
			// 
			// ColorCBox4
			// 
			this.ColorCBox4.BackColor = System.Drawing.Color.White;
			this.ColorCBox4.ForeColor = System.Drawing.SystemColors.InfoText;
			this.ColorCBox4.Location = new System.Drawing.Point(90, 87);
			this.ColorCBox4.Name = "ColorCBox4";
			this.ColorCBox4.Size = new System.Drawing.Size(15, 15);
			this.ColorCBox4.TabIndex = 37;
			this.ColorCBox4.Tag = "4";
			this.ColorCBox4.Click += new System.EventHandler(this.ColorCBox1_Click_1);
			// 
			// ColorButton4
			// 
			this.ColorButton4.BackColor = System.Drawing.SystemColors.Window;
			this.ColorButton4.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.ColorButton4.ForeColor = System.Drawing.SystemColors.WindowText;
			this.ColorButton4.Location = new System.Drawing.Point(109, 87);
			this.ColorButton4.Name = "ColorButton4";
			this.ColorButton4.Size = new System.Drawing.Size(24, 20);
			this.ColorButton4.TabIndex = 38;
			this.ColorButton4.Tag = "4";
			this.ColorButton4.Text = "4";
			this.ColorButton4.Click += new System.EventHandler(this.ColorButton1_Click_1);
			// 
			// ColorCBox2
			// 
			this.ColorCBox2.BackColor = System.Drawing.Color.White;
			this.ColorCBox2.ForeColor = System.Drawing.SystemColors.InfoText;
			this.ColorCBox2.Location = new System.Drawing.Point(90, 35);
			this.ColorCBox2.Name = "ColorCBox2";
			this.ColorCBox2.Size = new System.Drawing.Size(15, 15);
			this.ColorCBox2.TabIndex = 33;
			this.ColorCBox2.Tag = "2";
			this.ColorCBox2.Click += new System.EventHandler(this.ColorCBox1_Click_1);
			// 
			// ColorButton2
			// 
			this.ColorButton2.BackColor = System.Drawing.SystemColors.Window;
			this.ColorButton2.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.ColorButton2.ForeColor = System.Drawing.SystemColors.WindowText;
			this.ColorButton2.Location = new System.Drawing.Point(109, 35);
			this.ColorButton2.Name = "ColorButton2";
			this.ColorButton2.Size = new System.Drawing.Size(24, 20);
			this.ColorButton2.TabIndex = 34;
			this.ColorButton2.Tag = "2";
			this.ColorButton2.Text = "2";
			this.ColorButton2.Click += new System.EventHandler(this.ColorButton1_Click_1);
			// 
			// ColorCBox9
			// 
			this.ColorCBox9.BackColor = System.Drawing.Color.White;
			this.ColorCBox9.ForeColor = System.Drawing.SystemColors.InfoText;
			this.ColorCBox9.Location = new System.Drawing.Point(90, 217);
			this.ColorCBox9.Name = "ColorCBox9";
			this.ColorCBox9.Size = new System.Drawing.Size(15, 15);
			this.ColorCBox9.TabIndex = 47;
			this.ColorCBox9.Tag = "9";
			this.ColorCBox9.Click += new System.EventHandler(this.ColorCBox1_Click_1);
			// 
			// ColorButton9
			// 
			this.ColorButton9.BackColor = System.Drawing.SystemColors.Window;
			this.ColorButton9.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.ColorButton9.ForeColor = System.Drawing.SystemColors.WindowText;
			this.ColorButton9.Location = new System.Drawing.Point(109, 217);
			this.ColorButton9.Name = "ColorButton9";
			this.ColorButton9.Size = new System.Drawing.Size(24, 20);
			this.ColorButton9.TabIndex = 48;
			this.ColorButton9.Tag = "9";
			this.ColorButton9.Text = "9";
			this.ColorButton9.Click += new System.EventHandler(this.ColorButton1_Click_1);
			// 
			// ColorCBox7
			// 
			this.ColorCBox7.BackColor = System.Drawing.Color.White;
			this.ColorCBox7.ForeColor = System.Drawing.SystemColors.InfoText;
			this.ColorCBox7.Location = new System.Drawing.Point(90, 165);
			this.ColorCBox7.Name = "ColorCBox7";
			this.ColorCBox7.Size = new System.Drawing.Size(15, 15);
			this.ColorCBox7.TabIndex = 43;
			this.ColorCBox7.Tag = "7";
			this.ColorCBox7.Click += new System.EventHandler(this.ColorCBox1_Click_1);
			// 
			// ColorButton7
			// 
			this.ColorButton7.BackColor = System.Drawing.SystemColors.Window;
			this.ColorButton7.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.ColorButton7.ForeColor = System.Drawing.SystemColors.WindowText;
			this.ColorButton7.Location = new System.Drawing.Point(109, 165);
			this.ColorButton7.Name = "ColorButton7";
			this.ColorButton7.Size = new System.Drawing.Size(24, 20);
			this.ColorButton7.TabIndex = 44;
			this.ColorButton7.Tag = "7";
			this.ColorButton7.Text = "7";
			this.ColorButton7.Click += new System.EventHandler(this.ColorButton1_Click_1);
			// 
			// ColorCBox5
			// 
			this.ColorCBox5.BackColor = System.Drawing.Color.White;
			this.ColorCBox5.ForeColor = System.Drawing.SystemColors.InfoText;
			this.ColorCBox5.Location = new System.Drawing.Point(90, 113);
			this.ColorCBox5.Name = "ColorCBox5";
			this.ColorCBox5.Size = new System.Drawing.Size(15, 15);
			this.ColorCBox5.TabIndex = 39;
			this.ColorCBox5.Tag = "5";
			this.ColorCBox5.Click += new System.EventHandler(this.ColorCBox1_Click_1);
			// 
			// ColorButton5
			// 
			this.ColorButton5.BackColor = System.Drawing.SystemColors.Window;
			this.ColorButton5.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.ColorButton5.ForeColor = System.Drawing.SystemColors.WindowText;
			this.ColorButton5.Location = new System.Drawing.Point(109, 113);
			this.ColorButton5.Name = "ColorButton5";
			this.ColorButton5.Size = new System.Drawing.Size(24, 20);
			this.ColorButton5.TabIndex = 40;
			this.ColorButton5.Tag = "5";
			this.ColorButton5.Text = "5";
			this.ColorButton5.Click += new System.EventHandler(this.ColorButton1_Click_1);
			// 
			// ColorCBox3
			// 
			this.ColorCBox3.BackColor = System.Drawing.Color.White;
			this.ColorCBox3.ForeColor = System.Drawing.SystemColors.InfoText;
			this.ColorCBox3.Location = new System.Drawing.Point(90, 61);
			this.ColorCBox3.Name = "ColorCBox3";
			this.ColorCBox3.Size = new System.Drawing.Size(15, 15);
			this.ColorCBox3.TabIndex = 35;
			this.ColorCBox3.Tag = "3";
			this.ColorCBox3.Click += new System.EventHandler(this.ColorCBox1_Click_1);
			// 
			// ColorButton3
			// 
			this.ColorButton3.BackColor = System.Drawing.SystemColors.Window;
			this.ColorButton3.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.ColorButton3.ForeColor = System.Drawing.SystemColors.WindowText;
			this.ColorButton3.Location = new System.Drawing.Point(109, 61);
			this.ColorButton3.Name = "ColorButton3";
			this.ColorButton3.Size = new System.Drawing.Size(24, 20);
			this.ColorButton3.TabIndex = 36;
			this.ColorButton3.Tag = "3";
			this.ColorButton3.Text = "3";
			this.ColorButton3.Click += new System.EventHandler(this.ColorButton1_Click_1);
			// 
			// ColorCBox1
			// 
			this.ColorCBox1.BackColor = System.Drawing.Color.White;
			this.ColorCBox1.ForeColor = System.Drawing.SystemColors.InfoText;
			this.ColorCBox1.Location = new System.Drawing.Point(90, 9);
			this.ColorCBox1.Name = "ColorCBox1";
			this.ColorCBox1.Size = new System.Drawing.Size(15, 15);
			this.ColorCBox1.TabIndex = 31;
			this.ColorCBox1.Tag = "1";
			this.ColorCBox1.Click += new System.EventHandler(this.ColorCBox1_Click_1);
			// 
			// ColorButton1
			// 
			this.ColorButton1.BackColor = System.Drawing.SystemColors.Window;
			this.ColorButton1.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.ColorButton1.ForeColor = System.Drawing.SystemColors.WindowText;
			this.ColorButton1.Location = new System.Drawing.Point(109, 9);
			this.ColorButton1.Name = "ColorButton1";
			this.ColorButton1.Size = new System.Drawing.Size(24, 20);
			this.ColorButton1.TabIndex = 32;
			this.ColorButton1.Tag = "1";
			this.ColorButton1.Text = "1";
			this.ColorButton1.Click += new System.EventHandler(this.ColorButton1_Click_1);
			// 
			// PalleteTBar
			// 
			this.PalleteTBar.AutoSize = false;
			this.PalleteTBar.LargeChange = 10;
			this.PalleteTBar.Location = new System.Drawing.Point(6, 2);
			this.PalleteTBar.Maximum = 255;
			this.PalleteTBar.Name = "PalleteTBar";
			this.PalleteTBar.Orientation = System.Windows.Forms.Orientation.Vertical;
			this.PalleteTBar.Size = new System.Drawing.Size(20, 264);
			this.PalleteTBar.TabIndex = 51;
			this.PalleteTBar.TabStop = false;
			this.PalleteTBar.Tag = "1";
			this.PalleteTBar.TickStyle = System.Windows.Forms.TickStyle.None;
			this.PalleteTBar.Value = 171;
			this.PalleteTBar.ValueChanged += new System.EventHandler(this.PalleteTBar_ValueChanged_1);
			// 
			// PalettePBox
			// 
			this.PalettePBox.Location = new System.Drawing.Point(28, 9);
			this.PalettePBox.Name = "PalettePBox";
			this.PalettePBox.Size = new System.Drawing.Size(21, 251);
			this.PalettePBox.Paint += new System.Windows.Forms.PaintEventHandler(this.PalettePBox_Paint_1);
			// 
			// timer1
			// 
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "Cancel";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Text = "Select";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// PaletteDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.ColorButton);
			this.Controls.Add(this.pictureBox4);
			this.Controls.Add(this.pictureBox5);
			this.Controls.Add(this.pictureBox6);
			this.Controls.Add(this.pictureBox3);
			this.Controls.Add(this.pictureBox2);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.ColorCBox10);
			this.Controls.Add(this.ColorButton10);
			this.Controls.Add(this.ColorCBox8);
			this.Controls.Add(this.ColorButton8);
			this.Controls.Add(this.ColorCBox6);
			this.Controls.Add(this.ColorButton6);
			this.Controls.Add(this.ColorCBox4);
			this.Controls.Add(this.ColorButton4);
			this.Controls.Add(this.ColorCBox2);
			this.Controls.Add(this.ColorButton2);
			this.Controls.Add(this.ColorCBox9);
			this.Controls.Add(this.ColorButton9);
			this.Controls.Add(this.ColorCBox7);
			this.Controls.Add(this.ColorButton7);
			this.Controls.Add(this.ColorCBox5);
			this.Controls.Add(this.ColorButton5);
			this.Controls.Add(this.ColorCBox3);
			this.Controls.Add(this.ColorButton3);
			this.Controls.Add(this.ColorCBox1);
			this.Controls.Add(this.ColorButton1);
			this.Controls.Add(this.PalleteTBar);
			this.Controls.Add(this.PalettePBox);
			this.Menu = this.mainMenu1;
			this.Name = "PaletteDialog";
			this.Text = "PaletteDialog";
			this.Activated += new System.EventHandler(this.PaletteDialog_Activated);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.PaletteDialog_Closing);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
