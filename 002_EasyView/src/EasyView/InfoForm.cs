/*
 * Read-only properties view. The constructor reads EWForm.Profile once and writes its file name,
 * sizes, time range, permittivity, depth and distance, followed by the profile's own text, into a
 * scrolling multiline box. The text is not refreshed if the profile changes later.
 */
using System;
using System.Windows.Forms;

namespace EasyView
{
	/// <summary>
	/// Properties dialog: the details of the profile that EWForm has open.
	/// </summary>
	public class InfoForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
		public System.Windows.Forms.TextBox InfoText;

		public InfoForm(EWForm p)
		{
			InitializeComponent();
			TSEG_Y_Reader pr = p.Profile;
			// With no profile open, only a notice is shown.
			if(pr == null)
			{
				InfoText.Text = "No profile is open.";
				return;
			}
			InfoText.Text = "File: " + pr.FileName + "\r\n" +
				"Samples: " + pr.Samples.ToString() + "\r\n" +
				"Traces: " + pr.Traces.ToString() + "\r\n" +
				"Time range: " + pr.TimeRange.ToString("F1") + " ns\r\n" +
				"Permittivity: " + pr.Permitivity.ToString("F2") + "\r\n" +
				"Maximum depth: " + pr.MaxDepth.ToString("F2") + " m\r\n" +
				"Distance: " + pr.Distance.ToString("F2") + " m\r\n\r\n" +
				pr.TextInfo;
		}

		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.InfoText = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuItem1);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "Close";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			// 
			// InfoText
			// 
			this.InfoText.Dock = System.Windows.Forms.DockStyle.Fill;
			this.InfoText.Multiline = true;
			this.InfoText.ReadOnly = true;
			this.InfoText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			// 
			// InfoForm
			// 
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.InfoText);
			this.Menu = this.mainMenu1;
			this.Text = "Properties";
			this.ResumeLayout(false);
		}

		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			Close();
		}
	}
}
