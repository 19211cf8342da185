namespace Lanvadex.JaltenorLib.DB
{
	public class DBFileUpdateInfo
	{
		public bool IsRemote { get; set; }
		public string DBFileName { get; set; }
		public string UIWarning { get; set; }

		// NOTE:
		// If there is specific SQL Update script needed, it will be here.
		// If format of sync tables change such that codegen is broken,
		//   we need to use a specific version of SQL, codegen, and old client binaries.
		// There is one optimized set of script for ~all customers, and another
		//   specific SQL Update script that applies to a single customer.

		public int CurrentVersion { get; set; }
		/// <summary>
		/// Holds the single-customer update script when one is needed beyond the common update
		/// scripts.
		/// </summary>
		public string Legacy_specific_update_needed { get; set; }

		public string RemoteServer { get; set; }
		public string RemoteDatabase { get; set; }
	}
}
