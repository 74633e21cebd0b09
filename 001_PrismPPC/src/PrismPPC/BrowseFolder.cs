/*
 * Lets the user pick a folder on the device through a tree that is filled as it is expanded. On
 * activation the root level is listed, then the tree is walked down to InitialFolder by selecting
 * and expanding each matching node. Each expand rebuilds that node's children from disk. Selecting
 * a node stores its path in FolderName with a leading and a trailing backslash. Select closes the
 * dialog with OK only while FolderName exists on disk, and Cancel closes it with Cancel.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.WindowsMobile.Samples.Location;
using System.IO;

namespace PrismPPC
{
	public class BrowseFolder : System.Windows.Forms.Form
	{
        public string InitialFolder = "";
        /// <summary>
        /// Built from the selected node as "\" + FullPath + "\", so a node "Data" under "My
        /// Documents" gives "\My Documents\Data\".
        /// </summary>
        public string FolderName = "";
        

        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.TreeView FolderTView;
	    private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;

	    protected override void Dispose(bool disposing)
		{
		    if (disposing && (components != null))
		    {
			    components.Dispose();
		    }
		    base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BrowseFolder));
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.FolderTView = new System.Windows.Forms.TreeView();
            this.imageList1 = new System.Windows.Forms.ImageList();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItem1);
            this.mainMenu1.MenuItems.Add(this.menuItem2);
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
            // 
            // BrowseFolder
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(480, 536);
            this.Controls.Add(this.FolderTView);
            this.Location = new System.Drawing.Point(0, 52);
            this.Menu = this.mainMenu1;
            this.Name = "BrowseFolder";
            this.Text = "Browse Folder";
            this.Activated += new System.EventHandler(this.BrowseFolder_Activated);
            this.ResumeLayout(false);

        }
		#endregion
		private System.ComponentModel.IContainer components = null;
		
		public BrowseFolder()
		{
			InitializeComponent();
		}

        /// <summary>
        /// Runs on each activation, so the tree is rebuilt and the selection is re-derived from
        /// InitialFolder every time the form regains focus.
        /// </summary>
        private void BrowseFolder_Activated(object sender, System.EventArgs e)
        {
            menuItem2.Enabled = false;
           FolderTView.Nodes.Clear();
            ProcessDirectory(null, @"\");
            FolderTView.PathSeparator = @"\";


            // An empty InitialFolder stays empty, because LastIndexOf returns -1 and Length - 1 is
            // also -1. The Exists check below then skips the walk.
            if (InitialFolder.LastIndexOf(@"\") != InitialFolder.Length - 1)
                InitialFolder += @"\";

            if (InitialFolder != "" && Directory.Exists(InitialFolder))
            {

                // Walks one path segment per pass. For "\My Documents\Data\": p=0 finds i=13 and
                // segment "My Documents", then p=14 finds i=18 and segment "Data", then p=19
                // reaches Length and the loop ends. A missing backslash gives i=-1, which stops
                // the loop.
                int p = 0;
                string ss, s;
                while (p >= 0 && p < InitialFolder.Length)
                {
                    int i = InitialFolder.IndexOf(@"\", p+1);
                    if (i > 1)
                    {
                        s = InitialFolder.Substring(p, i - p);
                        ss = s.Trim(@"\".ToCharArray());
                        TreeNodeCollection tn;
                        if (FolderTView.SelectedNode == null)
                            tn = FolderTView.Nodes;
                        else
                            tn = FolderTView.SelectedNode.Nodes;

                        // Selecting and expanding a match fires BeforeExpand, which loads its
                        // children, so the next segment is searched in the new SelectedNode.Nodes.
                        // A segment with no match leaves the selection unchanged.
                        for (int k = 0; k < tn.Count; k++)
                            if (tn[k].Text == ss)
                            {
                                FolderTView.SelectedNode = tn[k];
                                FolderTView.SelectedNode.Expand();
                            }
                        p = i + 1;
                    }
                    else
                        p = i;
                }
            }
        }

        /// <summary>
        /// target must end with a backslash, because child names are appended to it directly. tn0
        /// null means the root level.
        /// </summary>
        void ProcessDirectory(TreeNode tn0, string target)
        {
            char[] sep = @"\".ToCharArray();
            string itemName;
            int l;
            String[] subDirs1;
            TreeNode tn1;

            if (tn0 == null)
                FolderTView.Nodes.Clear();
            else
                tn0.Nodes.Clear();

            subDirs1 = Directory.GetDirectories(target);

            foreach (string subDir1 in subDirs1)
            {
             
                l = subDir1.LastIndexOfAny(@"\/".ToCharArray());
                if (l >= 0)
                    itemName = subDir1.Substring(l + 1);
                else
                    itemName = subDir1;

                if (tn0 == null)
                    tn1 = FolderTView.Nodes.Add(itemName);
                else
                    tn1 = tn0.Nodes.Add(itemName);

                 // Node images are 2 or 3, while the selected image set in AfterSelect is 0 or 1,
                 // from the same DetectImageIndex test.
                 tn1.ImageIndex =  2+DetectImageIndex(target + itemName);

                 String[] subDirs2 = Directory.GetDirectories(target + itemName + '\\');

                // A folder with subfolders gets one placeholder child so the tree shows an expand
                // mark. The placeholder is removed when BeforeExpand calls this method, which
                // clears the node first.
                if (subDirs2.Length >  0)
                    tn1.Nodes.Add(subDirs2[0]);
            }
        }

        private int DetectImageIndex(string dir)
        {
            int retcode;
            DirectoryInfo di = new DirectoryInfo(dir);



            // Returns 1 only when the entry carries both the Temporary and Directory attributes,
            // otherwise 0.
            if ((di.Attributes & FileAttributes.Temporary) == FileAttributes.Temporary &&
                (di.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                retcode = 1;
            else
                retcode = 0;

            return retcode;
        }

        private void menuItem1_Click(object sender, System.EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        private void FolderTView_BeforeExpand(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
        {
            TreeNode tn0 = e.Node;

            FolderTView.PathSeparator = @"\";

            // For a node with FullPath "My Documents\Data" the children are read from "\My
            // Documents\Data\".
            ProcessDirectory(tn0, @"\" + tn0.FullPath + @"\");
           
        }



       
        private void menuItem2_Click(object sender, System.EventArgs e)
        {
              // Setting DialogResult closes a form shown with ShowDialog. An invalid folder keeps
              // the dialog open.
              if(Directory.Exists(FolderName))
                this.DialogResult = DialogResult.OK;
              else
                  MessageBox.Show("Selected folder is invalid!");

              }

        private void FolderTView_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            TreeNode tn = e.Node;
            // An empty FullPath disables Select, so FolderName keeps its previous value.
            if (tn.FullPath != "")
            {
                FolderTView.PathSeparator = @"\";
                FolderName = FolderTView.PathSeparator + tn.FullPath + @"\";
                menuItem2.Enabled = true;
                FolderTView.SelectedImageIndex = DetectImageIndex(FolderTView.PathSeparator+tn.FullPath);
            }
            else
                menuItem2.Enabled = false;
        }

    }

}
