using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Lanvadex.JaltenorUI
{
	internal static class UIHelperRoutines
	{
		/// <summary>
		/// Saved window bounds are usable when they are at least the minimum size, and not empty,
		/// and lie at least partly on a screen that exists now.
		/// </summary>
		public static bool ShouldRestoreSettings(Point pos, Size size, Size minimumSize)
		{
			if (size.Width <= 0 || size.Height <= 0 || size.Width < minimumSize.Width || size.Height < minimumSize.Height)
			{
				return false;
			}
			var bounds = new Rectangle(pos, size);
			return Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(bounds));
		}
	}
}
