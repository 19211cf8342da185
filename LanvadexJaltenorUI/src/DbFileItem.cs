using Lanvadex.JaltenorLib.DB;

namespace Lanvadex.JaltenorUI
{
	/// <summary>
	/// A DB file registered in the primary database, with its default auth scheme.
	/// </summary>
	internal class DbFileItem
	{
		public DbFileItem(ZPrimaryDatabase primaryDB, string dbfile)
		{
			DefaultScheme = primaryDB.GetDefaultScheme(dbfile);
		}

		/// <summary>
		/// Null when the file has no scheme of its own.
		/// </summary>
		public string DefaultScheme { get; }
	}
}
