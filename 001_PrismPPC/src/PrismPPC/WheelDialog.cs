/*
 * Modal form for the odometer wheel: three text boxes that the caller fills and reads back through
 * the public fields and Value. OK closes only if all three parse as invariant-culture numbers;
 * otherwise it shows a hint and stays open. Cancel closes without any check. Default restores the
 * diameter and pulses from the two Default fields, which the caller must set. The trace distance
 * is left alone.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace PrismPPC
{
	/// <summary>
	/// Wheel settings: wheel diameter, pulses per revolution and trace distance. Default puts back
	/// the wheel's factory values.
	/// </summary>
	public class WheelDialog : System.Windows.Forms.Form
	{
		/// <summary>
		/// These stay 0 until a caller assigns them, and Default would then write 0.
		/// </summary>
		public double DefaultWheelDiameter;
		public int DefaultPulsesPerRevolution;
		public System.Windows.Forms.TextBox DiameterEdit;
		public System.Windows.Forms.TextBox PulsesEdit;
		public System.Windows.Forms.TextBox DistanceEdit;
		private System.Windows.Forms.Button DefaultButton;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;

		public WheelDialog()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.DiameterEdit = new System.Windows.Forms.TextBox();
			this.PulsesEdit = new System.Windows.Forms.TextBox();
			this.DistanceEdit = new System.Windows.Forms.TextBox();
			this.DefaultButton = new System.Windows.Forms.Button();
			this.mainMenu1.MenuItems.Add(this.menuItem1);
			this.mainMenu1.MenuItems.Add(this.menuItem2);
			this.menuItem1.Text = "Cancel";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			this.menuItem2.Text = "OK";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			AddRow("Wheel diameter, m", DiameterEdit, 8);
			AddRow("Pulses per revolution", PulsesEdit, 38);
			AddRow("Trace distance, m", DistanceEdit, 68);
			this.DefaultButton.Location = new System.Drawing.Point(150, 100);
			this.DefaultButton.Size = new System.Drawing.Size(80, 22);
			this.DefaultButton.Text = "Default";
			this.DefaultButton.Click += new System.EventHandler(this.DefaultButton_Click);
			this.Controls.Add(this.DefaultButton);
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Menu = this.mainMenu1;
			this.Text = "Wheel";
		}

		/// <summary>
		/// The caption goes at x = 4 and the 80-px box at x = 150. The label sits 2 px lower to
		/// line up with the box text.
		/// </summary>
		private void AddRow(string caption, TextBox edit, int y)
		{
			Label l = new Label();
			l.Location = new System.Drawing.Point(4, y + 2);
			l.Size = new System.Drawing.Size(140, 20);
			l.Text = caption;
			edit.Location = new System.Drawing.Point(150, y);
			edit.Size = new System.Drawing.Size(80, 21);
			this.Controls.Add(l);
			this.Controls.Add(edit);
		}

		public double Value(TextBox edit)
		{
			// Invariant culture reads "0.126" as 0.126 whatever the device's locale. Text that is
			// not a number throws.
			return Convert.ToDouble(edit.Text, CultureInfo.InvariantCulture);
		}

		private void DefaultButton_Click(object sender, System.EventArgs e)
		{
			DiameterEdit.Text = DefaultWheelDiameter.ToString(CultureInfo.InvariantCulture);
			PulsesEdit.Text = DefaultPulsesPerRevolution.ToString();
		}

		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
		}

		private void menuItem2_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The results are discarded; these calls only validate. The first one that throws
				// skips DialogResult, so the form stays open.
				Value(DiameterEdit); Value(PulsesEdit); Value(DistanceEdit);
				this.DialogResult = DialogResult.OK;
			}
			catch (Exception)
			{
				MessageBox.Show("Please enter numbers, e.g. 0.126");
			}
		}
	}
}
