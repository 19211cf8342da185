// Stand-in for the sync client library's LanvadexClient class (its native library and a sync
// server can't be had here). It holds only the members this program calls. Its Sync checks what
// it can check here, the SQLite file and the server URL, and otherwise reports success without
// contacting any server.
using System;
using SQLitePCL;

namespace Lanvadex
{
	public static class LanvadexClient
	{
		/// <summary>
		/// The numbers are those of ZConflictResolution.RollbackRecoverySituation.
		/// </summary>
		public enum SituationRule
		{
			ON_SALVAGE_RECENT_TX_RETENTION_EXCEEDED_LIMIT = 1,
			ON_ROLLBACK_RECOVERY_ERROR = 2,
		}

		/// <summary>
		/// Cancels the running sync with that handle; -1 names none. Syncs of the stand-in finish
		/// before they return, so there is never one left to cancel and the result is false.
		/// </summary>
		public static bool Cancel(int syncHandle)
		{
			return false;
		}

		/// <summary>
		/// Syncs the SQLite file at dbPath with the DB file on the server. Returns false with the
		/// reason in message when the file can't be opened as a database or the URL is not an
		/// absolute http or https URL.
		/// </summary>
		public static bool Sync(string dbPath, string serverUrl, string dbfile, string username, string password, out string message)
		{
			Uri uri;
			if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
			{
				message = "The server URL must be an absolute http or https URL.";
				return false;
			}
			if (string.IsNullOrEmpty(dbPath) || !System.IO.File.Exists(dbPath))
			{
				message = "The database file does not exist: " + dbPath;
				return false;
			}

			Batteries.Init();
			sqlite3 db;
			int rc = raw.sqlite3_open_v2(dbPath, out db, raw.SQLITE_OPEN_READWRITE, null);
			if (rc == raw.SQLITE_OK)
			{
				// A file that is not a database opens, and fails on its first read.
				rc = raw.sqlite3_exec(db, "SELECT count(*) FROM sqlite_master;");
			}
			message = rc == raw.SQLITE_OK ? null : "The database file can't be opened: " + raw.sqlite3_errmsg(db).utf8_to_string();
			raw.sqlite3_close_v2(db);
			return message == null;
		}
	}
}
