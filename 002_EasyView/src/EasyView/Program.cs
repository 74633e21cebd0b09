using System;
using System.Windows.Forms;

namespace EasyView {
	static class Program {
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args) {
			string my_args;
			// The first argument, if any, is a file to open; otherwise an empty string is passed.
			if (args.Length>0)
				my_args = args[0];
			else
				my_args = "";
			Application.Run(new EWForm(my_args));
		}
	}
}
