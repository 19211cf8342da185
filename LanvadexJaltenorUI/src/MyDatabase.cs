using Lanvadex.JaltenorLib.DB;

namespace Lanvadex.JaltenorUI
{
	/// <summary>
	/// The databases the program works on: the connected primary, and the database of the chosen
	/// DB file. Each is null until the main window sets it.
	/// </summary>
	internal static class MyDatabase
	{
		public static ZPrimaryDatabase PrimaryDB { get; set; }

		public static ZDatabase Instance { get; set; }
	}
}
