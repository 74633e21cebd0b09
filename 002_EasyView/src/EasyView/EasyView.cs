/*
 * Reads ground-radar data stored as SEG-Y files and offers a touch-style picker for such files.
 * TSEG_Y_Reader opens the file in its constructor. ReadHeader must run next: it parses the
 * 3200-byte text header and the 400-byte binary header and sets Samples, Traces and the sample
 * format. Each ReadTrace call then consumes one 240-byte trace header plus its samples from the
 * same stream, carrying Distance, ZeroPoint and OldVal across calls. BrowseFolder lists folders
 * and .sgy files from the root in a tree, filling each folder only when it is expanded, and closes
 * with OK once an existing file is picked.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Resources;

namespace EasyView
{ //--------------------------------------------------------
	///<summary>
	///TSEG_Y_Reader
	///</summary>
	public class TSEG_Y_Reader
	{
		public string FileName;
		public string ExtractedFileName;
		/// <summary>
		/// Scratch buffer, replaced or overwritten by each header and trace read.
		/// </summary>
		private byte[] Buf;
		StringBuilder sb;
		FileStream InFS;

		public double Permitivity;
		public string TextInfo;
		public bool DoubleStt;
		public TGainFunction Gain;

		private int sample_format;
		private int bytes_to_read;
		public int Samples;
		public int Traces;
		public float TimeRange;

		public float MaxDepth;

		public float ZeroPoint;
		public float Distance;

		/// <summary>
		/// Any failure to open leaves InFS null; IsFileOpened reports it and ReadHeader then does
		/// nothing.
		/// </summary>
		public TSEG_Y_Reader(string Filename)
		{
			  FileName = Filename;
			  sb = new StringBuilder(3200);
			  ZeroPoint = 0;
			  Distance = 0;
			  OldVal = 0;
			  try
			  {InFS = new FileStream(FileName, FileMode.Open, FileAccess.Read);
			  }
			  catch(Exception)
			  {InFS = null;
			  }
		}
		public void CloseFile()
		{   if(InFS != null)
					InFS.Close();
		    InFS = null;
		}
		public bool IsFileOpened()
		{ if(InFS != null)
			    return true;
		  return false;
		}
		/// <summary>
		/// Loops because Read may return fewer bytes than asked. At end of stream it zero-fills the
		/// rest and returns false: with count 240 and 100 bytes left, bytes 100..239 become zero.
		/// </summary>
		private bool ReadBlock(byte[] buf, int count)
		{ int btr = 0, n;
		  while(btr < count)
		  { n = InFS.Read(buf, btr, count - btr);
		    if(n <= 0)
		    { Array.Clear(buf, btr, count - btr);
		      return false;
		    }
		    btr += n;
		  }
		  return true;
		}
		public void ReadHeader()
		{ int btr, i, nokh;
		  float f;
		  string txt;
		  char[] Ss;

		    if(InFS != null)
			{ Buf = new byte[3200];
			  ReadBlock(Buf, 3200);
			  Ss = Encoding.ASCII.GetString(Buf, 0, 3200).ToCharArray();
			  sb.Append(Ss);
			  txt = sb.ToString(0, 3200);
			  Permitivity = 5;
			  TextInfo = "";
			  DoubleStt = false;

			  Gain = new TGainFunction(512, 512);
			  Gain.GainPointsCount = 2;
			  // Permittivity, settings text and gain points are parsed only when the text header
			  // starts with this marker; otherwise the defaults set above stay.
			  if(txt.IndexOf("This SEG-Y") == 0)
			  {try
			   {btr = txt.IndexOf(": E=", 0);
				if(btr > 0)
				{btr += 4;
				 if((btr > 9) && (btr < 3000))
				 {nokh = txt.IndexOf("\r\n", btr);
				  if(nokh > 0)
					 Permitivity = Convert.ToDouble(txt.Substring(btr, nokh-btr), CultureInfo.InvariantCulture);
				 }
				}
			   }
			   catch(Exception)
			   {;
			   }
			   btr = txt.IndexOf("\r\nGeoradar's settings information:\r\n\r\n");

			   if(btr > 0)
			   {btr += 38;
				nokh =  txt.IndexOf("   ", btr);
				if(nokh > 0)
					  TextInfo = txt.Substring(btr, nokh-btr);
			   }

			   // A 'D' here makes ReadTrace read coordinates as doubles at offsets 182/190 instead
			   // of floats at 72/76.
			   if(Ss[3116] =='D')
				   DoubleStt = true;

				// Byte 3118 holds the point count, clamped to MaxGainPointsCount. Points are read
				// only for 1..10, each 8 bytes: float x, then float y scaled by MaxGain; three
				// points sit at 3119, 3127 and 3135.
				btr = Buf[3118];
				if(btr > Gain.MaxGainPointsCount)
					btr = Gain.MaxGainPointsCount;

				Gain.GainPointsCount = (byte)btr;
				if((btr < 11) && (btr > 0))
				{ for(i = 0; i < btr; i++)
				  { f = BitConverter.ToSingle(Buf, 3119+i*8);
				    Gain.GainPoints[i].x = f;
				    f = BitConverter.ToSingle(Buf, 3119+i*8+4);
					f *= Gain.MaxGain;
				    Gain.GainPoints[i].y = f;
				  }
				}
			  }

			  // Binary header overwrites the first 400 bytes of Buf: interval at 16, sample count
			  // at 20, format code at 24.
			  ReadBlock(Buf, 400);
			  sample_format = BitConverter.ToInt16(Buf, 24);
			  Samples = BitConverter.ToInt16(Buf, 20);
			  if(Samples < 0)
				  Samples = 0;
			  btr = BitConverter.ToInt16(Buf, 16);
			  // With interval 100 and 512 samples, TimeRange = 0.1 * 512 = 51.2; MaxDepth treats
			  // it as nanoseconds.
			  TimeRange = (btr / 1000F) * Samples;

			  // Two-way travel at light speed slowed by sqrt(permittivity): 51.2 ns with
			  // permittivity 4 gives 51.2e-9 * 3e8 / 2 / 2 = 3.84.
			  MaxDepth = (float)(TimeRange * 1.0e-9 * 3.0e+8 / 2.0 / Math.Sqrt(Permitivity));

				// Formats 1, 2 and 4 use 4-byte samples, 3 uses 2-byte ones; any other code gives
				// 0, which makes IsHeaderReaded false.
				switch(sample_format)
				{case 1:
				 case 2:
				 case 4: bytes_to_read = Samples * 4;
						 break;
				 case 3: bytes_to_read = Samples * 2;
						 break;
				 default:bytes_to_read = 0;
						 break;
				}
				// Integer division drops a partial last trace; 512 samples in format 3 give 240 +
				// 1024 = 1264 bytes per trace.
				Traces = (int)((InFS.Length - 3200 - 400) / (240 + bytes_to_read));

				Gain.MySamples = Samples;
				Gain.TimeRangeSamples = Samples;
			}
		}

		public bool IsHeaderReaded()
		{ if((Samples == 0) || (Traces == 0) || (bytes_to_read == 0))
								return false;
          return true;
		}

		/// <summary>
		/// Last absolute distance seen; starting at 0, the first trace's step is its whole
		/// distance.
		/// </summary>
		double OldVal;
		public TTrace ReadTrace()
		{  TTrace P = null;
		   int btr, dl;
		   double v;

			if(IsHeaderReaded())
			{switch(sample_format)
				{case 1:
				 case 2:
				 // TTrace gets 24 for 4-byte formats and 16 for the rest.
				 case 4: dl = 24;
						 break;
				 case 3:
				 default:dl = 16;
						 break;
				}

				P = new TTrace(Samples, dl);

				Buf =new byte[240];

				// Null at end of file tells the caller to stop.
				if(!ReadBlock(Buf, 240))
					return null;

				// Set only while still 0, from the short at 108 turned into a sample index: 5000
				// gives 5 / 51.2 * 511 ≈ 49.9.
				if(ZeroPoint == 0)
				{ btr = BitConverter.ToInt16(Buf, 108);
				  if(TimeRange > 0)
						  ZeroPoint = (btr / 1000F) / TimeRange * (Samples-1);
				}

				// Only when the short at 236 equals 21845 is the short at 238 kept, cut to a byte,
				// as the trace mark.
				btr = BitConverter.ToInt16(Buf, 236);
				if(btr == 21845)
				{ btr = BitConverter.ToInt16(Buf, 238);
				  P.Mark = (byte)btr;
				}

				btr = BitConverter.ToInt16(Buf, 48);
				if(btr < 0)
					P.Backward = true;
				else
					P.Backward = false;
				// Flag 1 means offset 72 holds distance in thousandths: raw 1500 then 2250 give
				// 1.5 and 2.25, a step of 0.75, added to Distance or subtracted for backward
				// traces.
				btr = BitConverter.ToInt16(Buf, 88);
				if(btr == 1)
				{v = BitConverter.ToInt32(Buf, 72) / 1000.0;
				 P.TraceDistance = v - OldVal;
				 if(P.Backward)
						 Distance -= (float)P.TraceDistance;
				 else
						 Distance += (float)P.TraceDistance;
				 OldVal = v;
				}
				else
				{ //координаты или Z
				  if(DoubleStt)
				  {P.Longitude = BitConverter.ToDouble(Buf, 182);
				   P.Latitude = BitConverter.ToDouble(Buf, 190);
				  }
				  else
				  {P.Longitude = BitConverter.ToSingle(Buf, 72);
				   P.Latitude = BitConverter.ToSingle(Buf, 76);
				  }
				  P.Z = BitConverter.ToSingle(Buf, 40);
				  P.Z_Geoid = BitConverter.ToSingle(Buf, 44);
				}

				Buf = new byte[bytes_to_read];

				if(!ReadBlock(Buf, bytes_to_read))
					return null;
				// Format 1 floats are truncated to int; formats 2 and 4 are int32; format 3 is
				// int16.
				for(btr = 0; btr < Samples; btr++)
				{ switch(sample_format)
					{case 1:P.SourceData[btr] = (int)BitConverter.ToSingle(Buf, btr * 4);
						  break;
					 case 2:P.SourceData[btr] = BitConverter.ToInt32(Buf, btr * 4);
						  break;
					 case 3:P.SourceData[btr] = BitConverter.ToInt16(Buf, btr * 2);
						  break;
					 case 4:P.SourceData[btr] = BitConverter.ToInt32(Buf, btr * 4);
						  break;
					}
				}
			}
			// Null also when the header was not read or is unusable.
			return P;
		}
		  }//TSEG_Y_Reader
		  //---------------------------------------------------------
	public class BrowseFolder : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.TreeView FolderTView;
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		/// <summary>
		/// A file path; on activation its folder chain is reopened in the tree.
		/// </summary>
		public string InitialFolder="";
		/// <summary>
		/// Selected path; folders end with a backslash.
		/// </summary>
		public string FolderName="";

		public BrowseFolder()
		{  InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{ if(disposing && (components != null))
			{    components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{ System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BrowseFolder));
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.FolderTView = new System.Windows.Forms.TreeView();
			this.imageList1 = new System.Windows.Forms.ImageList();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem1,
																					  this.menuItem2});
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
			// FolderTView
			// 
			this.FolderTView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.FolderTView.ImageIndex = 0;
			this.FolderTView.ImageList = this.imageList1;
			this.FolderTView.Indent = 35;
			this.FolderTView.Location = new System.Drawing.Point(0, 0);
			this.FolderTView.Name = "FolderTView";
			this.FolderTView.SelectedImageIndex = 0;
			this.FolderTView.Size = new System.Drawing.Size(480, 536);
			this.FolderTView.TabIndex = 0;
			this.FolderTView.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.FolderTView_BeforeExpand);
			this.FolderTView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.FolderTView_AfterSelect);
			// 
			// imageList1
			// 
			this.imageList1.ImageSize = new System.Drawing.Size(32, 32);
			this.imageList1.Images.Clear();
			this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource"))));
			this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource1"))));
			this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource2"))));
			this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource3"))));
			this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource4"))));
			// 
			// BrowseFolder
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(192, 192);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(480, 536);
			this.Controls.Add(this.FolderTView);
			this.Location = new System.Drawing.Point(0, 52);
			this.Menu = this.mainMenu1;
			this.Name = "BrowseFolder";
			this.Text = "Browse File";
			this.Activated += new System.EventHandler(this.BrowseFolder_Activated);
			this.ResumeLayout(false);

		}

		/// <summary>
		/// Runs on each activation: rebuilds the root level, then walks InitialFolder segment by
		/// segment, selecting and expanding the matching node, which fills its children through
		/// BeforeExpand. "\Storage\Data\a.sgy" becomes "\Storage\Data\" and yields "Storage" then
		/// "Data".
		/// </summary>
		private void BrowseFolder_Activated(object sender, System.EventArgs e)
		{ char[] d = {'\\'};
		  string Cur, S;
		  int l, b;
		  TreeNodeCollection tn;
		  int i;

			menuItem2.Enabled = false;
			FolderTView.Nodes.Clear();
			ProcessDirectory(null, "\\", "*.sgy");

			FolderTView.PathSeparator = "\\";
			if((InitialFolder != "") && File.Exists(InitialFolder))
			{l = InitialFolder.LastIndexOf('\\', InitialFolder.Length-1);
			 if(l > 0)
					InitialFolder = InitialFolder.Substring(0, l+1);
				 else
					 InitialFolder = "";

			  l = 0;
			  // Ends when no further backslash is found (b = -1) or the end of the string is
			  // reached.
			  while((l >= 0) && (l < InitialFolder.Length))
			  {b = InitialFolder.IndexOf('\\', l+1);
			   if(b > 1)
			   {S = InitialFolder.Substring(l, b-l);
			    Cur = S.Trim(d);
			    if(FolderTView.SelectedNode == null)
							tn = FolderTView.Nodes;
				else
					tn = FolderTView.SelectedNode.Nodes;

					for(i = 0; i < tn.Count; i++)
					{   if(tn[i].Text == Cur)
						{ FolderTView.SelectedNode = tn[i];
						  FolderTView.SelectedNode.Expand();
						}
					}
					l = b+1;
			   }
			   else
				  l = b;
			  }
			}
		}

		/// <summary>
		/// Replaces the children of tn0, or the roots when null, with subfolders and files matching
		/// the mask. Each subfolder gets one placeholder child, its first subfolder or matching
		/// file, so it shows an expand button; expanding replaces it with real content.
		/// </summary>
		private void ProcessDirectory(TreeNode tn0, string target, string mask)
		{ string dirname;
		  int s;
		  string[] dir;
		  TreeNode tn2;
		  string[] a, s3;

			if(tn0 == null)
					FolderTView.Nodes.Clear();
			else
					 tn0.Nodes.Clear();

			dir = Directory.GetDirectories(target);
			foreach(string file in dir)
			{s = file.LastIndexOfAny(new char[] {'\\', '/'});
			 if(s >= 0)
					 dirname = file.Substring(s+1);
			 else
					 dirname = file;
			 if(tn0 == null)
					 tn2 = FolderTView.Nodes.Add(dirname);
			 else
					 tn2 = tn0.Nodes.Add(dirname);

			 // Image 2 for a folder, 3 for a temporary folder, 4 for anything else.
			 tn2.ImageIndex = 2 + DetectImageIndex(target + dirname);
			 a = Directory.GetDirectories(target + dirname + @"\");
			 if(a.Length > 0)
						tn2.Nodes.Add(a[0]);

			 a = GetFiles(target + dirname + @"\", mask);
			 if(a.Length > 0)
						tn2.Nodes.Add(a[0]);
			};

			if((mask != null) && (mask.Length > 0))
			{ s3 = GetFiles(target, mask);
				foreach(string file in s3)
				{s = file.LastIndexOfAny(new char[] {'\\', '/'});
				 if(s >= 0)
						 dirname = file.Substring(s+1);
				 else
						 dirname = file;
				 if(tn0 == null)
						 tn2 = FolderTView.Nodes.Add(dirname);
				 else
					 tn2 = tn0.Nodes.Add(dirname);

				 tn2.ImageIndex = 2 + DetectImageIndex(target + dirname);
			  };
			}
		}
		// Matches the mask's ending in any case, as on a file system that does not tell case apart.
		private string[] GetFiles(string dir, string mask)
		{ return Array.FindAll(Directory.GetFiles(dir), delegate(string f) { return f.ToLower().EndsWith(mask.TrimStart('*').ToLower()); });
		}
		/// <summary>
		/// 0 for a folder, 1 for a temporary folder, 2 otherwise.
		/// </summary>
		private int DetectImageIndex(string dir)
		{  int res;
		   DirectoryInfo di = new DirectoryInfo(dir);

			if(((di.Attributes & FileAttributes.Temporary) == FileAttributes.Temporary) &&
							 ((di.Attributes & FileAttributes.Directory) == FileAttributes.Directory))
				 res = 1;
			else
			{ if((di.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
					 res = 0;
			  else
					 res = 2;
			}
			return res;
		}

		private void menuItem1_Click(object sender, System.EventArgs e)
		{ DialogResult = DialogResult.Cancel;
		}

		private void FolderTView_BeforeExpand(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
		{ TreeNode tn = e.Node;

			FolderTView.PathSeparator = "\\";
			// Rebuilds the absolute path from the node's text chain, matching the "\" root used on
			// activation.
			ProcessDirectory(tn, "\\" + tn.FullPath + @"\", "*.sgy");
		}

		/// <summary>
		/// Accepts only a path that exists as a file and is not a directory.
		/// </summary>
		private void menuItem2_Click(object sender, System.EventArgs e)
		{ DirectoryInfo di = new DirectoryInfo(FolderName);

			if(File.Exists(FolderName) &&
							((di.Attributes & FileAttributes.Directory) != FileAttributes.Directory))
					DialogResult = DialogResult.OK;
			else
					MessageBox.Show("Selected file is invalid!");
		}

		/// <summary>
		/// Folders get a trailing backslash and disable Select; a file enables Select and is
		/// submitted at once, so tapping a valid file closes the dialog.
		/// </summary>
		private void FolderTView_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{ TreeNode tn = e.Node;
		  int a;

			if(tn.FullPath != "")
			{ FolderTView.PathSeparator = "\\";
			  a = DetectImageIndex(FolderTView.PathSeparator + tn.FullPath);
			  FolderName = FolderTView.PathSeparator + tn.FullPath;
			  FolderTView.SelectedImageIndex = 2;
			  if(a < 2)
				{ FolderName += @"\";
				  FolderTView.SelectedImageIndex = 0;
				}
			  // Files end up with image 4, folders with 0 or 1.
			  FolderTView.SelectedImageIndex += a;
			  if(a >= 2)
			  { menuItem2.Enabled = true;
				 menuItem2_Click(sender, null);
			  }
			  else
					menuItem2.Enabled = false;
			}
			else
					menuItem2.Enabled = false;
	}
	} //Class BrowseFolder

} //my namespace

/// <summary>
/// Direction of a scale.
/// </summary>
public enum ScaleOrientation : int
{ soHorizontal = 0,
  soVertical = 1,
}

/// <summary>
/// One gain-curve point; ReadHeader stores x as read and y already multiplied by MaxGain.
/// </summary>
public struct TGainPoint
{ public float x;
  public float y;
}
