/*
 * Base for moving a database from one primary database to another. It exposes the outcome as
 * warning, error and auth lists and reports progress through an optional callback. Create always
 * builds the SQL Server implementation.
 */
using System.Collections.Generic;

namespace Lanvadex.JaltenorLib.DB
{
    public abstract class ZMigration
    {
        public abstract List<string> Warnings { get; }
        public abstract List<string> Errors { get; }
        public abstract List<string> AuthDBFiles { get; }
        public abstract List<string> AuthTables { get; }
        public abstract bool MigrateUsers { get; set; }
        public abstract bool FuzzPasswords { get; set; }

        public abstract bool Migrate();

        public static ZMigration Create(DbImplType type, ZPrimaryDatabase sourcePrimary, ZDatabase sourceDB, ZPrimaryDatabase targetPrimary, ZDatabase targetDB, string dbfilename, string targetDBFilename = null) {
            return new Lanvadex.JaltenorLib.DB.SqlServer.SqlServerMigration(sourcePrimary, sourceDB, targetPrimary, targetDB, dbfilename, targetDBFilename);
        }

		protected MigrationProgress _mp;

		public MigrationProgress Progress {
			set { _mp = value; }
		}

		/// <summary>
		/// Does nothing when no Progress callback was set, so migration steps can report without
		/// checking.
		/// </summary>
		protected void ProgressUpdate(string msg) {
			if (_mp != null) {
				_mp(msg);
			}
		}
	}
}
