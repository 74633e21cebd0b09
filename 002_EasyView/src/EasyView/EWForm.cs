/*
 * Loads a SEG-Y profile through TSEG_Y_Reader, colours every sample through the palette into one
 * 24-bit bitmap, and paints a window of that bitmap into the output area with depth and distance
 * scales and a zoom overview. TraceFrom/TraceTo and SampleFrom/SampleTo hold the visible window in
 * bitmap pixels. The fit, actual-size and mouse handlers set them and call Refresh, and Paint
 * reads them. InitializeRects must run before any drawing and again on every resize, because it
 * rebuilds the scale bitmaps and the canvas Graphics. Colours are fixed into the bitmap at load
 * time, so a palette change reloads the last file.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Imaging;
using Microsoft.Win32;

namespace EasyView
{
	public class EWForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.OpenFileDialog OpenFDialog;
		private System.Windows.Forms.MenuItem menuItem1;
		public Bitmap OutBmp;				// Image used for output
		public Bitmap ScaleBmp;
		public Bitmap ProfBmp;
		public Bitmap BottomScaleBmp;
		public Bitmap ZoomWinBmp;

		public Graphics CanvasGraph;
		public Graphics gxScale;		
		public Graphics gxBottomScale;
		public Graphics gxZoomWin;

		public int		ScaleHeight;
		public int		ScaleWidth;

		public int		ClientWidth;
		public int		MyWidth;
		public int		ClientHeight;
		public int		MyHeight;
		public int		BorderWidth;
		
		public int		numBytes;	// Длина изображения (в байтах)
		public int		ScaleBytes;
		public int		BottomScaleBytes;

		public byte[]	rgbValues;	// RGB-данные без срезов
		public System.Drawing.Rectangle CanvasRect;
		public System.Drawing.Rectangle OutRect;
		public System.Drawing.Rectangle BottomScaleRect;
		public System.Drawing.Rectangle LeftScaleRect;
		public System.Drawing.Rectangle ProfRect;
		/// <summary>
		/// Full size of ProfBmp (dw by Samples); used as the denominator whenever window positions
		/// are mapped into the zoom window or onto the scales.
		/// </summary>
		public System.Drawing.Rectangle ProfRectInit;
		public System.Drawing.Rectangle ZoomWinRect;
		public System.Drawing.Rectangle ZoomWinFrameRect;
		/// <summary>
		/// Red frame inside the zoom window marking the visible part; MouseMove moves it during a
		/// drag and MouseUp reads its last position.
		/// </summary>
		public System.Drawing.Rectangle ZoomWinVisibleRect;
		/// <summary>
		/// Same size as ZoomWinRect but at origin, for drawing into ZoomWinBmp rather than onto the
		/// canvas.
		/// </summary>
		public System.Drawing.Rectangle gxZoomWinRect;
		
		public TSEG_Y_Reader Profile;
		public TPalette InitialPalette;		// Контрастность по умолчанию
		
		/// <summary>
		/// Depth at the last sample and depth at sample 0; both are overwritten from the header on
		/// each successful load.
		/// </summary>
		private double MaxDepth;
		private double ZeroPoint;
		private System.Windows.Forms.ProgressBar progressBar1;
		private string InitialFile;
		private string LastOpened;
		public bool		FitToScreen;
		public bool		ShowZoomWin;
		private bool MouseDowned;
		/// <summary>
		/// Visible window in ProfBmp pixels: From is inclusive, To is exclusive, so the width is To
		/// minus From.
		/// </summary>
		public int SampleFrom, SampleTo, TraceFrom, TraceTo;		
		private PaletteDialog PD;
		private InfoForm IForm;
		/// <summary>
		/// Pointer position at MouseDown; drags are measured from here, not from the previous move
		/// event.
		/// </summary>
		private int X_old, Y_old;
		private System.Windows.Forms.ToolBar toolBar1;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.ToolBarButton toolBarButton1;
		private System.Windows.Forms.ToolBarButton toolBarButton2;
		private System.Windows.Forms.ToolBarButton toolBarButton3;
		private System.Windows.Forms.ToolBarButton toolBarButton4;
		private System.Windows.Forms.ToolBarButton toolBarButton5;
		private System.Windows.Forms.ToolBarButton toolBarButton6;		
		private System.Windows.Forms.ImageList imageList2;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuItem8;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.MenuItem menuItem6;
		private System.Windows.Forms.MenuItem menuItem7;	
		private System.Windows.Forms.ToolBarButton toolBarButton7;
		private System.Windows.Forms.MenuItem menuItem9;

		// Ключ реестра для хранения палитры
		private const string userRoot = "HKEY_CURRENT_USER";
		private const string subkey = "PrismMobile";
		/// <summary>
		/// Registry path under the current user; the palette is loaded from it at start and saved
		/// to it on close.
		/// </summary>
		public const string keyName = userRoot + "\\Software\\" + subkey;

		// Логический режим доступа к DIB
		public const PixelFormat pxf = PixelFormat.Format24bppRgb;

		/// <summary>
		/// Cap on traces read; it also bounds the ProfBmp width to 2504 pixels.
		/// </summary>
		public const int MaximumAllowedTraces = 2500;
		/// <summary>
		/// InitializeComponent has to run first because InitializeRects reads ClientSize and
		/// toolBar1.Height, and InitialFile has to be set before InitializeObjects tries to open
		/// it.
		/// </summary>
		public EWForm(string s)
		{
			InitializeComponent();
			InitialFile = s;
			InitializeObjects();
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Image buttons carry Tag strings "0" to "4" that toolBar1_ButtonClick parses to dispatch;
		/// buttons 7, 5 and 6 start disabled until ApplyButtonMenuStates sees a loaded profile.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EWForm));
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem8 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.menuItem6 = new System.Windows.Forms.MenuItem();
			this.menuItem7 = new System.Windows.Forms.MenuItem();
			this.menuItem9 = new System.Windows.Forms.MenuItem();
			this.OpenFDialog = new System.Windows.Forms.OpenFileDialog();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.toolBar1 = new System.Windows.Forms.ToolBar();
			this.toolBarButton1 = new System.Windows.Forms.ToolBarButton();
			this.toolBarButton7 = new System.Windows.Forms.ToolBarButton();
			this.toolBarButton2 = new System.Windows.Forms.ToolBarButton();
			this.toolBarButton3 = new System.Windows.Forms.ToolBarButton();
			this.toolBarButton4 = new System.Windows.Forms.ToolBarButton();
			this.toolBarButton5 = new System.Windows.Forms.ToolBarButton();
			this.toolBarButton6 = new System.Windows.Forms.ToolBarButton();
			this.imageList2 = new System.Windows.Forms.ImageList();
			this.imageList1 = new System.Windows.Forms.ImageList();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuItem1);
			// 
			// menuItem1
			// 
			this.menuItem1.MenuItems.Add(this.menuItem2);
			this.menuItem1.MenuItems.Add(this.menuItem8);
			this.menuItem1.MenuItems.Add(this.menuItem3);
			this.menuItem1.MenuItems.Add(this.menuItem4);
			this.menuItem1.MenuItems.Add(this.menuItem5);
			this.menuItem1.MenuItems.Add(this.menuItem6);
			this.menuItem1.MenuItems.Add(this.menuItem7);
			this.menuItem1.MenuItems.Add(this.menuItem9);
			this.menuItem1.Text = "Menu";
			// 
			// menuItem2
			// 
			this.menuItem2.Text = "Open";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// menuItem8
			// 
			this.menuItem8.Text = "Properties";
			this.menuItem8.Click += new System.EventHandler(this.menuItem8_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Text = "-";
			// 
			// menuItem4
			// 
			this.menuItem4.Text = "Palette";
			this.menuItem4.Click += new System.EventHandler(this.menuItem4_Click);
			// 
			// menuItem5
			// 
			this.menuItem5.Text = "-";
			// 
			// menuItem6
			// 
			this.menuItem6.Text = "Fit to Screen";
			this.menuItem6.Click += new System.EventHandler(this.menuItem6_Click);
			// 
			// menuItem7
			// 
			this.menuItem7.Text = "Actual size";
			this.menuItem7.Click += new System.EventHandler(this.menuItem7_Click);
			// 
			// menuItem9
			// 
			this.menuItem9.Text = "Exit";
			this.menuItem9.Click += new System.EventHandler(this.menuItem9_Click);
			// 
			// OpenFDialog
			// 
			this.OpenFDialog.FileName = "openFileDialog1";
			this.OpenFDialog.Filter = "SEG-Y files|*.sgy|All files|*.*";
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(38, 123);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(164, 20);
			this.progressBar1.Visible = false;
			// 
			// toolBar1
			// 
			this.toolBar1.Buttons.Add(this.toolBarButton1);
			this.toolBar1.Buttons.Add(this.toolBarButton7);
			this.toolBar1.Buttons.Add(this.toolBarButton2);
			this.toolBar1.Buttons.Add(this.toolBarButton3);
			this.toolBar1.Buttons.Add(this.toolBarButton4);
			this.toolBar1.Buttons.Add(this.toolBarButton5);
			this.toolBar1.Buttons.Add(this.toolBarButton6);
			this.toolBar1.ImageList = this.imageList2;
			this.toolBar1.Name = "toolBar1";
			this.toolBar1.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar1_ButtonClick);
			// 
			// toolBarButton1
			// 
			this.toolBarButton1.ImageIndex = 0;
			this.toolBarButton1.Tag = "0";
			// 
			// toolBarButton7
			// 
			this.toolBarButton7.Enabled = false;
			this.toolBarButton7.ImageIndex = 4;
			this.toolBarButton7.Tag = "1";
			// 
			// toolBarButton2
			// 
			this.toolBarButton2.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// toolBarButton3
			// 
			this.toolBarButton3.ImageIndex = 1;
			this.toolBarButton3.Tag = "2";
			// 
			// toolBarButton4
			// 
			this.toolBarButton4.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// toolBarButton5
			// 
			this.toolBarButton5.Enabled = false;
			this.toolBarButton5.ImageIndex = 2;
			this.toolBarButton5.Tag = "3";
			// 
			// toolBarButton6
			// 
			this.toolBarButton6.Enabled = false;
			this.toolBarButton6.ImageIndex = 3;
			this.toolBarButton6.Tag = "4";
			// 
			// imageList2
			// 
			this.imageList2.ImageSize = new System.Drawing.Size(32, 32);
			this.imageList2.Images.Clear();
			this.imageList2.Images.Add((System.Drawing.Image)resources.GetObject("resource"));
			this.imageList2.Images.Add((System.Drawing.Image)resources.GetObject("resource1"));
			this.imageList2.Images.Add((System.Drawing.Image)resources.GetObject("resource2"));
			this.imageList2.Images.Add((System.Drawing.Image)resources.GetObject("resource3"));
			this.imageList2.Images.Add((System.Drawing.Image)resources.GetObject("resource4"));
			// 
			// imageList1
			// 
			this.imageList1.Images.Clear();
			this.imageList1.Images.Add((System.Drawing.Image)resources.GetObject("resource5"));
			this.imageList1.Images.Add((System.Drawing.Image)resources.GetObject("resource6"));
			this.imageList1.Images.Add((System.Drawing.Image)resources.GetObject("resource7"));
			this.imageList1.Images.Add((System.Drawing.Image)resources.GetObject("resource8"));
			this.imageList1.Images.Add((System.Drawing.Image)resources.GetObject("resource9"));
			// 
			// EWForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.toolBar1);
			this.Controls.Add(this.progressBar1);
			this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
			this.Menu = this.mainMenu1;
			this.Name = "EWForm";
			this.Text = "Prism EasyView";
			this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.EWForm_MouseUp);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.EWForm_Paint);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.EWForm_MouseDown);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.EWForm_Closing);
			this.Resize += new System.EventHandler(this.EWForm_Resize);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.EWForm_MouseMove);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Splits the client area into the left depth scale, the output rectangle, the bottom scale
		/// and the zoom window, and recreates the bitmaps and Graphics that depend on those sizes.
		/// </summary>
		public void		InitializeRects()
		{
			int zwWidth, zwHeight;

			// Draw rects
			ScaleHeight		= 40;		// Высота битмэпа для шкалы сверху
			ScaleWidth		= 36;		// Ширина битмэпа для шкал глубин
			BorderWidth		= 4;		// Ширина пустой рамки

			ClientWidth		= this.ClientSize.Width;
			MyWidth			= ClientWidth - ScaleWidth - BorderWidth * 2;
			// Rounds down to a multiple of 4, so MyWidth*3 bytes is a valid 24-bit stride and the
			// scale bitmaps can be filled as flat buffers; for a 240-wide client, 240-36-8 = 196
			// stays 196.
			MyWidth			= 4 * (MyWidth / 4);
			// Under Mono the toolbar takes the top of the client area, so the output starts below it.
			ClientHeight	= this.ClientSize.Height - toolBar1.Height;
			MyHeight		= ClientHeight - ScaleHeight - BorderWidth * 2;
			// The zoom window is a third of the output width at a 3:2 aspect, e.g. 196 gives 65 by
			// 43.
			zwWidth			= (int)(MyWidth / 3f);
			zwHeight		= (int)(zwWidth * 2.0 / 3.0);

			// Битмэпы
			if(OutBmp != null) OutBmp.Dispose();
			numBytes		= MyWidth*MyHeight*3;	// MyWidth тоже должна быть кратна 4
			rgbValues		= new byte[numBytes];

			if(gxScale != null) gxScale.Dispose();
			if(ScaleBmp != null) ScaleBmp.Dispose();
			ScaleBmp		= new Bitmap(ScaleWidth, MyHeight);
			ScaleBytes		= ScaleWidth * MyHeight * 3;
			gxScale			= Graphics.FromImage(ScaleBmp);

			if(gxBottomScale != null) gxBottomScale.Dispose();
			if(BottomScaleBmp != null) BottomScaleBmp.Dispose();
			BottomScaleBmp = new Bitmap(MyWidth, ScaleHeight);
			BottomScaleBytes = MyWidth * ScaleHeight * 3;
			gxBottomScale	= Graphics.FromImage(BottomScaleBmp);

			if(CanvasGraph != null) CanvasGraph.Dispose();
			// The old canvas Graphics is disposed and a new one is made on each layout pass, so
			// drawing follows the current window size.
			CanvasGraph		= this.CreateGraphics();

			// Рамки
			CanvasRect		= new System.Drawing.Rectangle(0, 0, ClientWidth, ClientHeight);
			OutRect			= new System.Drawing.Rectangle(ScaleWidth + BorderWidth, toolBar1.Height + BorderWidth, MyWidth, MyHeight);
			BottomScaleRect	= new System.Drawing.Rectangle(ScaleWidth + BorderWidth, toolBar1.Height + MyHeight + BorderWidth + 1, MyWidth, ScaleHeight);
			LeftScaleRect	= new System.Drawing.Rectangle(BorderWidth, toolBar1.Height + BorderWidth, ScaleWidth, MyHeight);

			// The frame is anchored at the right edge of the output and the bottom of the bottom
			// scale, overlapping that corner; the inner rect is inset by one pixel from the frame.
			ZoomWinFrameRect = new System.Drawing.Rectangle(OutRect.Right - zwWidth, BottomScaleRect.Bottom - zwHeight, zwWidth, zwHeight);
			ZoomWinRect		= new System.Drawing.Rectangle(OutRect.Right - zwWidth + 1, BottomScaleRect.Bottom - zwHeight + 1, zwWidth - 1, zwHeight - 1);
			gxZoomWinRect	= new System.Drawing.Rectangle(0, 0, ZoomWinRect.Width, ZoomWinRect.Height);
			if(gxZoomWin != null) gxZoomWin.Dispose();
			if(ZoomWinBmp != null) ZoomWinBmp.Dispose();
			ZoomWinBmp		= new Bitmap(ZoomWinRect.Width, ZoomWinRect.Height);
			gxZoomWin		= Graphics.FromImage(ZoomWinBmp);
		}

		public void		InitializeObjects()
		{
			// Прямоугольники вывода окон
			InitializeRects();

			// Профиль 			
			Profile			= null;
			MaxDepth		= 5.0;
			ZeroPoint		= -0.2;
			
			// Функция контрастности
			InitialPalette	= new TPalette();					
			// The palette must be loaded before OpenProfile below, since pixel colours are taken
			// from it while the file is read.
			InitialPalette.LoadPaletteFromRegistry(keyName, "InitialPalette");
			LastOpened		= "";
			TraceTo		= TraceFrom = SampleTo = SampleFrom = 0;
			MouseDowned		= false;
			FitToScreen		= true;
			ShowZoomWin		= true;

			// A null or empty start path skips loading, and alerts are suppressed at startup.
			if(InitialFile != null && InitialFile.Length > 0) 
			{
				OpenProfile(InitialFile, false);
				// LastOpened changes only on a successful load, so the palette reload and the
				// browser start folder always point at a file that opened.
				if(Profile != null) LastOpened = InitialFile;
			}

			// диалог палитры
			PD				= new PaletteDialog(this);

			// Применим состояния кнопок и меню
			ApplyButtonMenuStates();
		}

		public void		ClearCanvas()
		{
			// Очистка - залить всё цветом фона
			CanvasGraph.FillRectangle(new System.Drawing.SolidBrush(this.BackColor), CanvasRect);
		}

		private void menuItem2_Click(object sender, System.EventArgs e)
		{
			Open_Click();
		}

		public void		Open_Click()
		{
			// Выбор файла
			BrowseFolder f = new BrowseFolder();
			f.InitialFolder = LastOpened;

			if(f.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				string s = f.FolderName;
				// A path without a leading backslash is made root-relative.
				if(s[0] != '\\') s = "\\" + s;
				OpenProfile(s, true);
				if(Profile != null) LastOpened = s;
			}
			// Runs whether or not a file was chosen or opened, so the buttons match the current
			// Profile.
			ApplyButtonMenuStates();
		}
		
		/// <summary>
		/// Reads the header, then every trace in order, into a row-major BGR buffer with one column
		/// per trace and one row per sample. It copies that buffer into ProfBmp in one block and
		/// resets the view to fit. On any failure Profile ends up null.
		/// </summary>
		public void		OpenProfile(string FileName, bool ShowAlerts)
		{
			TTrace			tc;
			int				k, i, dw;
			int				n;
			int				calc;
			byte[]			PixelArray;
			int				PixelArrayLen;		// Размер буфера в байтах

			byte			r, g, b;
			BitmapData		bmpData;
			System.IntPtr	Address_From;
			
			// Обновление перед операцией
			Refresh();

			// Прогресс-бар
			progressBar1.Value = 0;
			progressBar1.Visible = true;
			progressBar1.Refresh();
			System.Windows.Forms.Application.DoEvents();


			// Открытие файла
			Profile			= new TSEG_Y_Reader(FileName);
			if(Profile.IsFileOpened() == false) Profile = null;
			if(Profile != null)
			{
				// Чтенние заголовка
				Profile.ReadHeader();	
				if(Profile.IsHeaderReaded() == true)
				{
					// Если трасс больше, чем MaximumAllowedTraces, профиль усекается до MaximumAllowedTraces
					if(Profile.Traces > MaximumAllowedTraces)
					{
						if(ShowAlerts) MessageBox.Show("Profile is too big! Only " + MaximumAllowedTraces.ToString() + " traces will be shown. It's not convinient to proceed big profiles on PDA. Please use Prism software on PC.", "Prism EasyView", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
						// Overwriting Traces makes the loop, the bitmap width, FitToScreen and the
						// trace scale all use the cap.
						Profile.Traces = MaximumAllowedTraces;
					}

					// Прогресс-бар
					progressBar1.Maximum = Profile.Traces + 10;
					// Rounding down to a multiple of 4 and then adding 4 makes dw wider than
					// Traces and makes dw*3 a multiple of 4. That keeps the bitmap stride equal to
					// dw*3, so the single flat copy below lines up row by row; 10 traces give dw =
					// 12 and 36-byte rows.
					dw = 4 * (Profile.Traces / 4);
					dw += 4;		// Курочим выравнивание памяти битмэпа!
					if(ProfBmp != null) ProfBmp.Dispose();
					ProfBmp			= new Bitmap(dw, Profile.Samples, PixelFormat.Format24bppRgb);

					// Буффер пиксельных данных профиля
					PixelArrayLen = dw * Profile.Samples * 3;
					PixelArray		= new byte[PixelArrayLen];

					// Цикл по трассам
					n = 0;
					// A trace that reads as null leaves its column at zero bytes, i.e. black;
					// columns past Traces stay black too.
					for(k = 0; k < Profile.Traces; k++)
					{
						// Чтение трассы
						tc		= Profile.ReadTrace();
						if(tc != null)
						{
							// Цикл по сэмплам
							for(i = 0; i < Profile.Samples; i ++)
							{
								// Нулевой отметчик
								if(tc.Mark != 0)
								{
									// Раскрашивание
									r = 0;
									g = 255;
									b = 255;
								}
								else
								{
									// Здесь же может быть гейн
									calc = tc.GetGainedNormalizedToPaletteData(Profile.Gain.GainFunction, (short)i);

									// Синхронизация битмэпа и буфера PixelArray
									r = this.InitialPalette.PaletteData[(byte)calc].Red;
									g = this.InitialPalette.PaletteData[(byte)calc].Green; 
									b = this.InitialPalette.PaletteData[(byte)calc].Blue;
								}

								// Запись в битмэп в пиксельный буфер
								calc = (i * dw + k) * 3;
								PixelArray[calc] = b;
								PixelArray[calc + 1] = g;
								PixelArray[calc + 2] = r;
							}						
						}
					
						// Прогресс-бар
						if(n >= 15)
						{
							progressBar1.Value += n;
							n = 0;
						}
						n++;
					}
									
					// Выгружаем буфер в битмэп
					Profile.CloseFile();
					ProfRect = new System.Drawing.Rectangle(0, 0, dw, Profile.Samples);
					ProfRectInit = new System.Drawing.Rectangle(0, 0, dw, Profile.Samples);
					// Locks the whole bitmap; Marshal.Copy then writes PixelArrayLen bytes from
					// Scan0 in one block.
					bmpData = ProfBmp.LockBits(ProfRect, ImageLockMode.ReadWrite, pxf);
					Address_From = bmpData.Scan0; 
					System.Runtime.InteropServices.Marshal.Copy(PixelArray, 0, Address_From, PixelArrayLen);
					ProfBmp.UnlockBits(bmpData);

					// Параметры вертикальной шкалы
					MaxDepth = Profile.MaxDepth;
					// Shifts the depth axis so sample Profile.ZeroPoint reads as 0 m; MaxDepth 5,
					// ZeroPoint 20 and 500 samples give -0.2.
					ZeroPoint = -(MaxDepth * Profile.ZeroPoint / Profile.Samples);
					// Запуск кнопки FitToScreen
					FitToScreen_Click();

					// Прогресс-бар
					progressBar1.Value = progressBar1.Maximum;
					progressBar1.Refresh();
					progressBar1.Visible = false;
					System.Windows.Forms.Application.DoEvents();
					// Минус потерянную память!
					System.GC.Collect();
				}
				else { Profile.CloseFile(); Profile = null; }
			}
			progressBar1.Visible = false;
		}

		/// <summary>
		/// Draws through CanvasGraph rather than e.Graphics, using the window fields as set by the
		/// last action.
		/// </summary>
		private void EWForm_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			if(Profile != null && ProfBmp != null)
			{
				// Перерисовка
				ProfRect.X = TraceFrom;
				ProfRect.Y = SampleFrom;
				ProfRect.Width = TraceTo - TraceFrom;
				ProfRect.Height = SampleTo - SampleFrom;
				// Mono draws the image 1:1 in height when source and target are equally wide, so
				// the stretch to OutRect is done by a transform.
				CanvasGraph.TranslateTransform(OutRect.X, OutRect.Y);
				// Stretches the window to fill OutRect; 500 traces into 196 pixels gives an x
				// scale of 0.392.
				CanvasGraph.ScaleTransform((float)OutRect.Width / ProfRect.Width, (float)OutRect.Height / ProfRect.Height);
				CanvasGraph.DrawImage(ProfBmp, new Rectangle(0, 0, ProfRect.Width, ProfRect.Height), ProfRect, GraphicsUnit.Pixel);
				// Resets the transform so the border, scales and zoom window below use plain
				// client coordinates.
				CanvasGraph.ResetTransform();
				CanvasGraph.DrawRectangle(new Pen(Color.Black), OutRect);

				// А теперь вывод шкал глубин
				DrawLeftScale();

				
				// Зум-окно
				if(!FitToScreen && ShowZoomWin)
				{
					CanvasGraph.DrawImage(ProfBmp, ZoomWinRect, ProfRectInit, GraphicsUnit.Pixel);
					CanvasGraph.DrawRectangle(new Pen(Color.Black, 2), ZoomWinFrameRect);

					// На этом фрейме показать видимую область
					ZoomWinVisibleRect.X = ZoomWinRect.X + (int)((float)ZoomWinRect.Width * TraceFrom / ProfRectInit.Width);
					ZoomWinVisibleRect.Y = ZoomWinRect.Y + (int)((float)ZoomWinRect.Height * SampleFrom / ProfRectInit.Height);
					ZoomWinVisibleRect.Width = (int)((float)ZoomWinRect.Width * ProfRect.Width / ProfRectInit.Width);
					ZoomWinVisibleRect.Height = (int)((float)ZoomWinRect.Height * ProfRect.Height / ProfRectInit.Height);
					CanvasGraph.DrawRectangle(new Pen(Color.Red, 1), ZoomWinVisibleRect);
				}

				// Минус потерянную память!
				System.GC.Collect();
			}
			else ClearCanvas();
		}

		/// <summary>
		/// Builds both scales. Tick marks are drawn straight into locked bitmap memory, then text
		/// labels are drawn through Graphics after unlocking, then each bitmap is blitted beside
		/// OutRect.
		/// </summary>
		public unsafe void	DrawLeftScale()
		{
			double min, max;
			double res;
			int i;
			TScale LeftVerticalScale;
			BitmapData bmpData;
			byte *p;
			float len;
			string caption;

			// Вывод левой шкалы

			// Основные параметры шкалы
			min		= ZeroPoint + MaxDepth * SampleFrom / ProfRectInit.Height;
			max		= ZeroPoint + MaxDepth * SampleTo / ProfRectInit.Height;
			LeftVerticalScale = new TScale(ScaleOrientation.soVertical, LeftScaleRect, min, max, 0.1, "Depth, m");
			bmpData = ScaleBmp.LockBits(new Rectangle(0, 0, LeftScaleRect.Width, LeftScaleRect.Height), ImageLockMode.ReadWrite, pxf);
			p = (byte*)bmpData.Scan0.ToPointer();

			// Закрашиваем ScaleBmp белым. А иначе - мусор
			for(i = 0; i < ScaleWidth * MyHeight * 3; i ++)
				p[i] = 255;

			LeftVerticalScale.DrawScale((byte*)bmpData.Scan0.ToPointer(), 0, ScaleWidth * 3);
			ScaleBmp.UnlockBits(bmpData);
			// Labels are drawn through gxScale only after UnlockBits has released the bitmap.
			LeftVerticalScale.DrawTextLabels(gxScale, false);

			// Вывод ScaleBmp на канвас
			CanvasGraph.DrawImage(ScaleBmp, LeftScaleRect.Left, LeftScaleRect.Top);


			// Вывод нижней шкалы

			// Нижняя шкала - горизонтальная. Вывод расстояний или трасс.
			if(Profile.Distance <= 0.0)
			{
				len = Profile.Traces;
				caption = "Traces";
			}
			else 
			{
				len = Profile.Distance;
				caption = "Distance, m";
			}

			// Общая длина в трассах или метрах
			min = len * (double)TraceFrom / ProfRectInit.Width;
			max = len * (double)TraceTo / ProfRectInit.Width;

			// Tick step is len/10 rounded, then divided by 10; 2500 traces give 25, and 37 m gives
			// 0.4.
			res = (int)(0.5 + len / 10.0) / 10.0;
			TScale BottomScale = new TScale(ScaleOrientation.soHorizontal, BottomScaleRect, min, max, res, caption);
			bmpData = BottomScaleBmp.LockBits(new Rectangle(0, 0, BottomScaleRect.Width, BottomScaleRect.Height), ImageLockMode.ReadWrite, pxf);
			p = (byte*)bmpData.Scan0.ToPointer();

			// Закрашиваем ScaleBmp белым. А иначе - мусор
			for(i = 0; i < MyWidth * ScaleHeight * 3; i ++)
				p[i] = 255;

			BottomScale.DrawScale((byte*)bmpData.Scan0.ToPointer(), 0, MyWidth * 3);
			BottomScaleBmp.UnlockBits(bmpData);
			BottomScale.DrawTextLabels(gxBottomScale, false);

			// Вывод ScaleBmp на канвас
			CanvasGraph.DrawImage(BottomScaleBmp, BottomScaleRect.Left, BottomScaleRect.Top);
		}

		private void toolBar1_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			// Separators carry no Tag; any number outside 0 to 4 falls through the switch without
			// action.
			int n = System.Convert.ToInt16(e.Button.Tag.ToString());
			switch(n)
			{
				case 0: // Открыть
					Open_Click();
					break;
				case 1: // Свойства
					Properties_Click();
					break;
				case 2: // Палитра
					Palette_Click();
					break;
				case 3: // FitToScreen
					FitToScreen_Click();
					break;
				case 4: // ActualSize
					ActualSize_Click();
					break;
			}
			ApplyButtonMenuStates();
		}

		public void		Properties_Click()
		{
			IForm = new InfoForm(this);
			IForm.ShowDialog();
			IForm.Dispose();
		}
		/// <summary>
		/// Colours are applied only while a file loads, so after OK the last good file is read
		/// again without alerts; with no file open, nothing else happens.
		/// </summary>
		public void		Palette_Click()
		{
			// Диалог палитры
			if(PD.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				if(LastOpened.Length > 0) OpenProfile(LastOpened, false);
			}
		}
		public void		FitToScreen_Click()
		{
			// Обход пиков выводится в метод Paint
			FitToScreen = true;
			if(Profile != null && ProfBmp != null)
			{
				SampleFrom = 0;
				SampleTo = Profile.Samples;
				TraceFrom = 0;
				// Uses Traces, not dw, so the padding columns on the right are never shown.
				TraceTo = Profile.Traces;
			}
			Refresh();
		}

		/// <summary>
		/// One bitmap pixel per screen pixel, starting at the top-left and capped at OutRect; 2500
		/// traces in a 196-pixel output give TraceTo 196.
		/// </summary>
		public void		ActualSize_Click()
		{
			FitToScreen = false;
			if(Profile != null && ProfBmp != null)
			{
				SampleFrom = 0;
				TraceFrom = 0;
				if(Profile.Traces < OutRect.Width) TraceTo = Profile.Traces; else TraceTo = OutRect.Width;
				if(Profile.Samples < OutRect.Height) SampleTo = Profile.Samples; else SampleTo = OutRect.Height;
			}
			Refresh();
		}
		private void menuItem8_Click(object sender, System.EventArgs e)
		{
			Properties_Click();
			ApplyButtonMenuStates();
		}

		private void menuItem4_Click(object sender, System.EventArgs e)
		{
			Palette_Click();	
			ApplyButtonMenuStates();
		}

		private void menuItem6_Click(object sender, System.EventArgs e)
		{
			FitToScreen_Click();
			ApplyButtonMenuStates();
		}

		private void menuItem7_Click(object sender, System.EventArgs e)
		{
			ActualSize_Click();
			ApplyButtonMenuStates();
		}
		public void		ApplyButtonMenuStates()
		{
			// Применим состояния кнопок и меню

			// Кнопка открыть и палитра всегда доступны
			toolBarButton1.Enabled = menuItem2.Enabled = true;
			toolBarButton3.Enabled = menuItem4.Enabled = true;

			// Остальные зависят от наличия профиля
			if(Profile != null && ProfBmp != null)
			{
				toolBarButton7.Enabled = menuItem8.Enabled = true;
				toolBarButton5.Enabled = menuItem6.Enabled = true;
				toolBarButton6.Enabled = menuItem7.Enabled = true;
			}
			else
			{
				toolBarButton7.Enabled = menuItem8.Enabled = false;
				toolBarButton5.Enabled = menuItem7.Enabled = false;
				toolBarButton6.Enabled = menuItem6.Enabled = false;
			}
		}
	
		/// <summary>
		/// Snapshots the whole profile into ZoomWinBmp, so MouseMove can restore the overview with
		/// one blit before drawing the moving red frame.
		/// </summary>
		private void EWForm_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			MouseDowned = true;
			X_old = e.X;
			Y_old = e.Y;
			if(Profile != null && !FitToScreen && ShowZoomWin)
			{
				ZoomWinVisibleRect.X = ZoomWinRect.X + (int)((float)ZoomWinRect.Width * TraceFrom / ProfRectInit.Width);
				ZoomWinVisibleRect.Y = ZoomWinRect.Y + (int)((float)ZoomWinRect.Height * SampleFrom / ProfRectInit.Height);
				ZoomWinVisibleRect.Width = (int)((float)ZoomWinRect.Width * ProfRect.Width / ProfRectInit.Width);
				ZoomWinVisibleRect.Height = (int)((float)ZoomWinRect.Height * ProfRect.Height / ProfRectInit.Height);
				gxZoomWin.DrawImage(ProfBmp, gxZoomWinRect, ProfRectInit, GraphicsUnit.Pixel);
			}
		}

		/// <summary>
		/// A release inside the zoom window moves the view to the last red-frame position if the
		/// press began on the frame, or else centres it on the release point. A drag that began in
		/// OutRect pans by the pointer distance, inverted, one screen pixel per bitmap pixel.
		/// </summary>
		private void EWForm_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			int dx, c_from, s_from;

			if(MouseDowned && Profile != null && !FitToScreen)
			{
				// Зум-окно
				if(ZoomWinRect.Contains(X_old, Y_old))
				{
					if(ZoomWinVisibleRect.Contains(X_old, Y_old))
					{
						// Смещаемся на дельту координат
						c_from = (int)((float)(ZoomWinVisibleRect.X - ZoomWinRect.X)/ZoomWinRect.Width * ProfRectInit.Width);
						s_from = (int)((float)(ZoomWinVisibleRect.Y - ZoomWinRect.Y)/ZoomWinRect.Height * ProfRectInit.Height);
					}
					else
					{
						// Миганем прям сюда, в круг!
						c_from = (int)((float)(e.X - ZoomWinRect.X - ZoomWinVisibleRect.Width/2)/ZoomWinRect.Width * ProfRectInit.Width);
						s_from = (int)((float)(e.Y - ZoomWinRect.Y - ZoomWinVisibleRect.Height/2)/ZoomWinRect.Height * ProfRectInit.Height);
					}
					// Clamps so the window stays inside the bitmap while keeping its size.
					if(c_from < 0) c_from = 0;
					if(c_from > ProfRectInit.Width - ProfRect.Width - 1) c_from = ProfRectInit.Width - ProfRect.Width - 1;
					if(s_from < 0) s_from = 0;
					if(s_from > ProfRectInit.Height - ProfRect.Height - 1) s_from = ProfRectInit.Height - ProfRect.Height - 1;
					TraceFrom = c_from;
					TraceTo = TraceFrom + ProfRect.Width;
					SampleFrom = s_from;
					SampleTo = SampleFrom + ProfRect.Height;
					Refresh();
				}
				else
				if(e.X != X_old || e.Y != Y_old)
				{
					if(OutRect.Contains(X_old, Y_old))
					{
						// Дельта Y
						dx = Y_old - e.Y;
						// Stops the window at the edges; SampleTo 196, 500 samples and dx 400
						// clamp to 304, giving rows 304 to 500.
						if(dx > 0 && SampleTo + dx >= Profile.Samples) dx = Profile.Samples - SampleTo; else
						if(dx < 0 && SampleFrom + dx < 0) dx = -SampleFrom;
						SampleTo += dx;
						SampleFrom += dx;

						// Дельта X
						dx = X_old - e.X;
						if(dx > 0 && TraceTo + dx >= Profile.Traces) dx = Profile.Traces - TraceTo; else
						if(dx < 0 && TraceFrom + dx < 0) dx = -TraceFrom;
						TraceTo += dx;
						TraceFrom += dx;

						Refresh();
					}
				}
			}
			MouseDowned = false;
		}

		/// <summary>
		/// Preview only: it computes where the window would start and redraws the overview with the
		/// red frame there, but leaves the window fields unchanged until MouseUp.
		/// </summary>
		private void EWForm_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			int dx, dy;
			bool zoomZone, mainZone;
			zoomZone = ZoomWinRect.Contains(X_old, Y_old);
			mainZone = OutRect.Contains(X_old, Y_old);

			if(MouseDowned && Profile != null && !FitToScreen && ShowZoomWin)
			{
				if(!((e.X == X_old && e.Y == Y_old) || (!zoomZone && !mainZone)))
				{
					if(zoomZone)
					{												
						// Pointer movement in the zoom window scales up to bitmap pixels and
						// follows the pointer's direction; in the main area the delta is inverted.
						dx = (int)((float)(e.X - X_old) / ZoomWinRect.Width * ProfRectInit.Width);
						dy = (int)((float)(e.Y - Y_old) / ZoomWinRect.Height * ProfRectInit.Height);
					}
					else
					{
						// Дельта Y
						dx = X_old - e.X;
						dy = Y_old - e.Y;
					}

					// Реагировать будем только при ухода за рамку изображения
					if(dy > 0 && SampleTo + dy >= Profile.Samples) dy = Profile.Samples - SampleTo; else
						if(dy < 0 && SampleFrom + dy < 0) dy = -SampleFrom;
					// From here dy and dx hold the prospective window start, not a delta.
					dy += SampleFrom;

					// Дельта X
					if(dx > 0 && TraceTo + dx >= Profile.Traces) dx = Profile.Traces - TraceTo; else
						if(dx < 0 && TraceFrom + dx < 0) dx = -TraceFrom;
					dx += TraceFrom;

					// Restoring the snapshot erases the previous red frame.
					CanvasGraph.DrawImage(ZoomWinBmp, ZoomWinRect.X, ZoomWinRect.Y);
					ZoomWinVisibleRect.X = ZoomWinRect.X + (int)((float)ZoomWinRect.Width * dx / ProfRectInit.Width);
					ZoomWinVisibleRect.Y = ZoomWinRect.Y + (int)((float)ZoomWinRect.Height * dy / ProfRectInit.Height);
					ZoomWinVisibleRect.Width = (int)((float)ZoomWinRect.Width * ProfRect.Width / ProfRectInit.Width);
					ZoomWinVisibleRect.Height = (int)((float)ZoomWinRect.Height * ProfRect.Height / ProfRectInit.Height);
					using(Pen red = new Pen(Color.Red, 1)) CanvasGraph.DrawRectangle(red, ZoomWinVisibleRect);
				}
			}
		}

		/// <summary>
		/// Saving on close means palette changes persist to the next start.
		/// </summary>
		private void EWForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Сохранение палитры
			if(InitialPalette != null) InitialPalette.SavePaletteToRegistry(keyName, "InitialPalette");
		}

		private void menuItem9_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void EWForm_Resize(object sender, System.EventArgs e)
		{
			// Rebuilds the layout before repainting; the window fields are kept as they are.
			this.InitializeRects();
			Refresh();
		}
	}
}
