/*
 * A small modal form that shows a read-only request code above a box for the activation key.
 * Nothing in this form fills RequestEdit or reads KeyEdit. Both are public, so whoever shows the
 * dialog sets the code and reads back the key.
 */
using System;
using System.Windows.Forms;

namespace PrismPPC
{
	/// <summary>
	/// Shows the device's request code and takes the activation key that MainForm.CheckIt checks.
	/// </summary>
	public class ActivationDialog : System.Windows.Forms.Form
	{
		public System.Windows.Forms.TextBox RequestEdit;
		public System.Windows.Forms.TextBox KeyEdit;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem1;

		public ActivationDialog()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.RequestEdit = new System.Windows.Forms.TextBox();
			this.KeyEdit = new System.Windows.Forms.TextBox();
			this.mainMenu1.MenuItems.Add(this.menuItem1);
			this.menuItem1.Text = "OK";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			this.label1.Location = new System.Drawing.Point(4, 8);
			this.label1.Size = new System.Drawing.Size(232, 20);
			this.label1.Text = "Request code:";
			this.RequestEdit.Location = new System.Drawing.Point(4, 30);
			this.RequestEdit.Size = new System.Drawing.Size(232, 21);
			// The user can read and select the request code but cannot edit it.
			this.RequestEdit.ReadOnly = true;
			this.label2.Location = new System.Drawing.Point(4, 60);
			this.label2.Size = new System.Drawing.Size(232, 20);
			this.label2.Text = "Activation key:";
			this.KeyEdit.Location = new System.Drawing.Point(4, 82);
			this.KeyEdit.Size = new System.Drawing.Size(232, 21);
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.RequestEdit);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.KeyEdit);
			this.Menu = this.mainMenu1;
			this.Text = "Activation";
		}

		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			// Setting DialogResult on a form shown with ShowDialog closes it and returns OK. The
			// typed key is not checked here.
			this.DialogResult = DialogResult.OK;
		}
	}
}
