/*
 * Defines an abstract database layer whose backend-specific queries for tables, users, groups,
 * permissions, filters, host tables and sync rules are left to subclasses, while connection
 * handling is done here by forwarding to the abstract Connection. The static Create factories
 * choose the concrete class from DbImplType, and SqlServer is the only type they accept. Helpers
 * convert column default values between strings and DBNull and build null-terminated UTF-8 buffers
 * for the native entry point. ZDBException and its batch-SQL subclass carry failures out of this
 * layer, with messages written for end users.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

using Newtonsoft.Json;

using Lanvadex.JaltenorLib.DB.SqlServer;

namespace Lanvadex.JaltenorLib.DB
{
	public abstract class ZDatabase
	{
		/// <summary>
		/// Every forwarding member below goes through this connection; ConnectionState and
		/// DataSource check it for null, but Database, BeginTransaction, the batch methods,
		/// ChangeDatabase, Open, OpenAsync, Close and CheckServerVersion call through it directly,
		/// so they need a non-null connection.
		/// </summary>
		internal abstract ZDbConnection Connection { get; }

		internal abstract string ConnectionString { get; }

		public abstract int LatestDBFileVersionNumber { get; }

		public abstract ZConflictResolution ConflictResolution { get; }

		public abstract string SqlScriptDirName { get; }

		public abstract bool ObjectExists(int id);

		public abstract bool ObjectExists(string fullName);

		public abstract IZHostTable GetHostTable(int objectId);

		public abstract IZHostTable GetHostTable(string tblName);

		public abstract bool HasPreparedTables(string dbFileName);

		public abstract bool TableIsPrepared(int tableId);

		public abstract bool TableIsPreparedForDbFile(int tableId, string dbfile);

		public abstract DataTable GetPreparedTables(
			string preparedForDbfile);

		public abstract List<DBFileUpdateInfo> CheckNeedsUpgraded(
			out bool anyTooNew);

		public abstract void UpgradeDBFile(string dbfilename, DBFileUpdateInfo upgrade_operation, Action<string> notifyProgress);

		public abstract System.Collections.Generic.List<string> GetDatabases();

		public abstract DataTable GetTables();

		public abstract void AddLanvadexUsers (DataTable tables);

		/// <summary>
		/// ChangeDatabase calls this after switching the connection, but only when a primary
		/// database is passed to it.
		/// </summary>
		public abstract void SetPrimaryDatabase(ZPrimaryDatabase pdb);

		public abstract bool IsTypeText(byte type_id);

		public abstract string GetCreateDbFileSqlScript(string dbFileName);

		public abstract string GetDeleteDbFileSqlScript(string dbFileName);

		public abstract string GetDbFileSqlScript(string dbFileName, string filename);

		public abstract bool TableExists (string table, DbTransaction tx = null);

		public abstract bool IsView (string view, DbTransaction tx = null);

		public abstract void CreateUserTable ();

		public abstract void CreateGroupTable ();

		public abstract bool UserTableExists (DbTransaction tx = null);

		public abstract bool GroupTableExists (DbTransaction tx = null);
		
		public abstract DataTable GetAllUsers(string table = null);
		
		public abstract DataTable GetAllGroups(string table = null, bool onlyAnyone = false);

		public abstract DataTable GetGroupPriorities(string dbfile);

		public abstract DataTable GetGroupMembers(
				string groupname,
				string table = null);

		public abstract ZPermissions GetUserPermissions (string dbfile, string username);

		public abstract ZPermissions GetUserPermissions (AuthenticationSource authSource, string username);

		public abstract ZPermissions GetGroupPermissions (string dbfile, string groupname);

		public abstract ZPermissions GetGroupPermissions (AuthenticationSource authSource, string groupname);

        public abstract DataTable GetAllPermissionUsers(string dbfile, string scheme);

		public abstract void DeleteUser (
				DatabaseAuthSource authSource, 
				string username,
				DbTransaction tx = null);

		public abstract void DeleteGroup (
				string groupname,
				DbTransaction tx = null);

		public abstract void DeletePermissions(
				string dbfile,
				string who,
				string scheme,
				DbTransaction tx = null);

		public abstract DataTable GetOutboundForeignKeyDetails(int tblObjID);

		// filters

		public abstract List<ZFilter> GetAllFilters (string dbfile);

		public abstract List<ZFilter> GetAllFilters (string dbfile, AuthenticationSource authSource);

		public abstract void DeleteFilter (DbTransaction tx, string dbfile, long ID, string scheme);

		public abstract void DeleteFilterMappings (
				string dbfile,
				string who,
				string scheme,
				DbTransaction tx = null);

		public abstract ZFilter GetFilter (string dbfile, AuthenticationSource authSource);
		
		public abstract ZFilter GetFilter (string dbfile, long id, string JSON, AuthenticationSource authSource);

		public abstract ZFilteredTable GetFilteredTable(IZHostTable hostTable);

		public abstract ZFilteredTable GetFilteredTable(int object_id);

		public abstract ZFilteredTable GetFilteredTable(JsonTextReader reader);

		public abstract ZExcludedColumn GetExcludedColumn(int object_id, int column_id, string lanvadexDefaultValue);

		public abstract string GetTypeStringFromColDefRow(DataRowView drv);

		public abstract ZColumnSpec GetColumnSpec(string name, string typeString, bool nullable, string defaultValue = null, int colid = -1);

		public abstract bool TableHasIpk(long tbl_id);

		public abstract bool ExecuteDBOperationAndCaptureMessages(Action theOperation, out string errors);

		public abstract bool ColumnIsUnprepared(string dbfilename, int tableObjid, string colname);

		/// <summary>
		/// Get the database level rule, but if that rule doesn't exist,
		/// get the instance-level rule.
		///
		/// Note that dbfile == NULL is the instance-level rule.
		/// </summary>

		public abstract bool GetRollbackDataReportingAllowed (string dbfile, string scheme);

		public abstract bool GetRollbackDataRecoveryAllowed (string dbfile, string scheme);

		public abstract ZConflictResolution.ConflictAction GetRuleForRollbackRecoveryFailures (string dbfile);

		public abstract int GetDaysLimitRuleForSalvageData (string dbfile);

		/// <summary>
		/// Save the database level rule for reporting rollback recovery,
		/// or if (dbfile == NULL), save the instance-level.
		///
		/// If allowed == NULL, delete the database level rule,
		/// therein causing the instance-level rule to take effect.
		/// (no-op if calling for the instance-level rule)
		///
		/// We DO let the user save rules for scheme that don't exist.
		/// </summary>

		public abstract void SetRollbackDataReportingAllowed (
				string dbfile, 
				string scheme, 
				string who, 
				bool allowed);

		public abstract void SetRollbackDataRecoveryAllowed (
				string dbfile, 
				string scheme, 
				string who, 
				bool allow);

		/// <summary>
		/// Save the database level rule for rollback data recovery failures,
		/// or if (dbfile == NULL), save the instance-level.
		///
		/// If allowed == NULL, delete the database level rule,
		/// therein causing the instance-level rule to take effect.
		///
		/// Will be called after the ui op, so no extraneous checks for existing db.
		/// </summary>

		public abstract void SetRuleForRollbackRecoveryFailures (
				string dbfile,
				ZConflictResolution.ConflictAction action);

		public abstract void SetDaysLimitRuleForSalvageData (string dbfile, int days);

		public abstract void GetDBFileRule ( 
				string dbfile, 
				int situation, 
				out DrasanexDBFileRule rule);

		public abstract void SetDBFileRule (
				object ctx,
				string dbfile,
				DrasanexDBFileRule rule);

		public abstract void DeleteDBFileRule (
				object ctx,
				string dbfile,
				int situation);

		public abstract void GetDBFileProperties (
				string dbfile,
				out Dictionary<string, string> properties);

		public abstract Task<int> PurgeDBFileHistoryAsync (
				object ctx,
				string dbfile,
				int days_expired,
				bool hardcutoff_purge,
				CancellationToken cancellationToken);

		public abstract void StartCachingHostTables();

		public abstract void StopCachingHostTables();

		/// <summary>
		/// Native entry point imported with the Cdecl convention; its byte-array argument is the
		/// kind of buffer to_utf8 builds, UTF-8 text followed by a zero byte, as a C string
		/// parameter expects.
		/// </summary>
		[DllImport("lanvadex_client_api.dll", EntryPoint = "zum_is_defval_legit", CallingConvention = CallingConvention.Cdecl)]
		protected static extern bool zum_is_defval_legit(
					byte[] psz_defval,
					int systypeid,
					int scale);

		/// <summary>
		/// Only DbImplType.SqlServer yields an instance; any other value throws
		/// NotImplementedException whose message ends with the type's name.
		/// </summary>
		public static ZDatabase Create(DbImplType implType, ZPrimaryDatabase primaryDB, string connectionString)
		{
			if (implType == DbImplType.SqlServer)
			{
				return new Lanvadex.JaltenorLib.DB.SqlServer.SqlServerDatabase(primaryDB, connectionString);
			}

			throw new NotImplementedException("Unimplemented database type: " + implType.ToString());
		}

		/// <summary>
		/// Same selection as the overload above, but the sqlScriptDir argument is also passed on to
		/// the SqlServerDatabase constructor.
		/// </summary>
		public static ZDatabase Create(DbImplType implType, ZPrimaryDatabase primaryDB, string connectionString, string sqlScriptDir)
		{
			if (implType == DbImplType.SqlServer)
			{
				return new Lanvadex.JaltenorLib.DB.SqlServer.SqlServerDatabase(primaryDB, connectionString, sqlScriptDir);
			}

			throw new NotImplementedException("Unimplemented database type: " + implType.ToString());
		}

		//
		// Base Methods
		// 

		public ConnectionState ConnectionState
		{
			get
			{
				// With no connection object the state is reported as Closed instead of failing, so
				// callers can test this before a connection exists.
				if(Connection != null)
				{
					return Connection.State;
				}
				else
				{
					return ConnectionState.Closed;
				}
			}
		}

		public string Database
		{
			get
			{
				// Unlike DataSource there is no null check here, so this needs a connection to
				// exist.
				return this.Connection.Database;
			}
		}

		public string DataSource
		{
			get
			{
				if(Connection != null)
				{
					return Connection.DataSource;
				}
				else
				{
					// A missing connection gives null rather than an empty string.
					return null;
				}
			}
		}

		/// <summary>
		/// The caller receives the provider's transaction and is responsible for committing or
		/// rolling it back.
		/// </summary>
		public DbTransaction BeginTransaction(IsolationLevel isoLevel)
		{
			return this.Connection.BeginTransaction(isoLevel);
		}

		public void ExecuteBatchSql(string sql)
		{
			this.Connection.ExecuteBatchSql(sql);
		}

		public void ExecuteBatchSqlWithRetryOnDeadlock(string sql)
		{
			// Any retrying happens inside the connection's own implementation; this method only
			// forwards the SQL.
			this.Connection.ExecuteBatchSqlWithRetryOnDeadlock(sql);
		}

		/// <summary>
		/// The connection is switched first so that, when pdb is given, SetPrimaryDatabase runs
		/// against the new database; with pdb null, this method leaves the primary database setting
		/// untouched.
		/// </summary>
		public void ChangeDatabase(string databaseName, ZPrimaryDatabase pdb = null)
		{
			this.Connection.ChangeDatabase(databaseName);

			if(pdb != null)
			{
				this.SetPrimaryDatabase(pdb);
			}
		}

		public Task OpenAsync (CancellationToken cancellationToken)
		{
			return this.Connection.OpenAsync (cancellationToken);
		}

		public void CheckServerVersion ()
		{
			string reason;
			// ServerVersionOK fills reason only to explain a failure; when the check passes this
			// method simply returns.
			if (! this.Connection.ServerVersionOK (out reason)) 
			{
				// The reason text becomes the exception message and no inner exception is
				// attached.
				throw new ZDBException (reason, null);
			}
		}

		public void Open()
		{
			this.Connection.Open();
		}

		public void Close()
		{
			this.Connection.Close();
		}

		/// <summary>
		/// A null source gives null, not an empty buffer; an empty string gives a one-byte array
		/// holding only the terminator.
		/// </summary>
		protected static byte[] to_utf8 (
				System.Text.UTF8Encoding enc, 
				string sourceText)
		{
			if (sourceText == null) {
				return null;
			}
			byte[] ba;
			// One extra byte is reserved for the terminator; for "héllo", where é takes two bytes,
			// GetByteCount is 6 and the array length is 7.
			int count = enc.GetByteCount (sourceText) + 1;
			ba = new byte[count];
			// GetBytes returns the number of bytes written, 6 in the example above, which is
			// exactly the index of the spare last slot.
			count = enc.GetBytes (sourceText, 0, sourceText.Length, ba, 0);
			ba [count] = 0; // add null terminator
			return ba;
		}

		internal static object DefaultValueToColVal(object type, string defaultValue)
		{
			// Null, empty and whitespace-only defaults all become DBNull.Value, so a column with
			// such a default is stored as having none.
			if (String.IsNullOrWhiteSpace (defaultValue)) {
				return DBNull.Value;
			}
			// Surrounding whitespace is dropped, so "  0 " is returned as "0".
			return defaultValue.Trim ();
		}

		public static string DefaultValueFromColVal(object defaultColVal)
		{
			// Both null and DBNull map to an empty string, so a whitespace-only default passed
			// through DefaultValueToColVal and back comes out as "".
			if (defaultColVal == null || defaultColVal == DBNull.Value) {
				return "";
			}
			else {
				return defaultColVal.ToString();
			}
		}
	}

	/// <summary>
	/// General exception which indicates a fatal error. Including a message inside indicates a non-fatal error which should be printed
	/// to the end-user. The message inside is not for technical minded readers, and should hopefully be both friendly and useful. Things
	/// like
	/// "Violation of primary key constraint: PK_Something_HearBeat" is a really bad message, because
	/// 1) Only computer geeks can really understand what that means, and
	/// 2) It contains internal details which are useful exactly never.
	/// </summary>
	public class ZDBException : DrasanexManagerException
	{
		/// <summary>
		/// The inner exception's own message is reused, so innerException must be non-null because
		/// its Message is read while calling the base constructor.
		/// </summary>
		public ZDBException(Exception innerException) : base(innerException.Message, innerException)
		{
		}

		/// <summary>
		/// Use this overload to give a friendly message; CheckServerVersion calls it with a null
		/// inner exception.
		/// </summary>
		public ZDBException(string msg, Exception innerException) : base(msg, innerException)
		{
		}
	}

	public class ZDBExecuteBatchSQLException : ZDBException
	{
		/// <summary>
		/// Like the single-argument ZDBException constructor, this reads the inner exception's
		/// message and so needs a non-null argument.
		/// </summary>
		public ZDBExecuteBatchSQLException(Exception innerException) : base(innerException.Message, innerException)
		{
		}
	}
}
