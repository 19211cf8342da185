/*
 * Starts the program: it sets up visual styles and runs the main window until that window closes.
 */
using System;
using System.Windows.Forms;

namespace Lanvadex.JaltenorUI
{
	internal static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainFormNew());
		}
	}
}
