/*
 * Loads the program's embedded images by name through one ResourceManager, which is created on
 * first use for this assembly's Properties.Resources set.
 */
using System.Drawing;
using System.Resources;

namespace Lanvadex.JaltenorUI.Properties
{
	/// <summary>
	/// The program's images, from Resources.resx.
	/// </summary>
	internal static class Resources
	{
		static ResourceManager resourceMan;

		internal static ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
				{
					resourceMan = new ResourceManager("Lanvadex.JaltenorUI.Properties.Resources", typeof(Resources).Assembly);
				}
				return resourceMan;
			}
		}

		internal static Bitmap stop
		{
			// GetObject gives null for a name that is not in the set, so the cast then yields
			// null.
			get { return (Bitmap)ResourceManager.GetObject("stop"); }
		}

		internal static Bitmap Sync
		{
			get { return (Bitmap)ResourceManager.GetObject("Sync"); }
		}
	}
}
