using System;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
	/// <summary>
	/// Runs a window the way the programs do (Application.Run on a thread of its own) and the
	/// test's steps once it is shown; the window is closed after them.
	/// </summary>
	public static class Gui
	{
		public static void Run<T>(Func<T> create, Action<T> steps) where T : Form
		{
			Exception err = null;
			Thread th = new Thread(delegate ()
			{
				T f = null;
				// An error inside an event handler ends the run instead of showing an error dialog.
				Application.ThreadException += delegate (object o, ThreadExceptionEventArgs e) { err = e.Exception; Application.ExitThread(); };
				try
				{
					f = create();
					f.Shown += delegate
					{
						try { steps(f); }
						catch (Exception e) { err = e; }
						f.Close();
					};
					Application.Run(f);
				}
				catch (Exception e) { if (err == null) err = e; }
			});
			th.SetApartmentState(ApartmentState.STA);
			th.Start();
			th.Join();
			if (err != null) throw new Exception(err.Message, err);
		}

		// Pumps the window's events until done() holds or the time is up.
		public static bool Wait(Func<bool> done, int seconds)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!done() && DateTime.Now < end)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			return done();
		}

		// Does act to the first window of type T that opens while a dialog runs.
		public static void WhenOpen<T>(Func<T, bool> act) where T : Form
		{
			System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer();
			tm.Interval = 200;
			tm.Tick += delegate
			{
				foreach (Form f in new System.Collections.ArrayList(Application.OpenForms))
					if (f is T && act((T)f)) { tm.Stop(); return; }
			};
			tm.Start();
		}
	}
}
