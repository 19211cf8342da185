/*
 * Defines the contract for a configuration database that records DB files with their host,
 * database, connection string and scheme, along with credentials, and maps a DbImplType to a
 * concrete subclass through static factory methods. Only DbImplType.SqlServer is mapped, and every
 * other value throws NotImplementedException. ChangeDatabase, FindPrimaryDatabase and
 * ExecuteBatchSql all act through the abstract Connection, so a subclass must supply it before
 * they are called. The file also holds FilterException, which builds messages tagged with a JSON
 * reader's position.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lanvadex.JaltenorLib.DB.SqlServer;

namespace Lanvadex.JaltenorLib.DB
{
    /// <summary>
    /// The config database that registers DB files, connection strings, schemes and credentials.
    /// </summary>
    public abstract class ZPrimaryDatabase
    {
        /// <summary>
        /// A null value makes ChangeDatabase and ExecuteBatchSql throw NullReferenceException,
        /// while FindPrimaryDatabase returns false instead.
        /// </summary>
        internal abstract ZDbConnection Connection { get; }
        public abstract string Database { get; }
        public abstract string Host { get; }
        public abstract string SqlScriptDirName { get; }
        public abstract string InsertDBFileScript { get; }
        public abstract string UpdateDBFileScript { get; }

        public abstract void Open();
        public abstract Task OpenAsync(CancellationToken cancellationToken);
        public abstract void Close();

        internal abstract bool DbFilesTableExists();

        public abstract ZDatabase GetDatabaseForDBFile(string dbfile);

        public abstract List<string> GetDbFiles(ZDatabase db);

		public abstract bool DbFileExists(ZDatabase db, string name);

        public abstract System.Data.DataTable GetAllDbFiles();

        public abstract void SaveDBFile(string dbfilename, ZDatabase db, string connectStr);

        /// <summary>
        /// Takes the host and database as plain strings rather than from a ZDatabase; scheme is
        /// optional and defaults to null.
        /// </summary>
        public abstract void SaveDBFile(string dbfilename, string host, string database, string connectStr, string scheme = null);

        public abstract void SaveDBFileScheme(string dbfilename, string scheme);

		public abstract void DeleteDBFile(string dbfilename);
		
		public abstract void UpdateDBFile(string dbfilename, string host, string database, string connectStr, string scheme = null);

        public abstract string GetConnectString(string dbfilename);

        public abstract string GetFullConnectString(string dbfilename);

        public abstract string GetDefaultScheme(string dbfilename);

        public abstract System.Data.DataTable GetCredentials();

        /// <summary>
        /// Removes a credential by its row id; the overload below removes it by username and
        /// scheme.
        /// </summary>
        public abstract void DeleteCredential(long rowid);

        public abstract void DeleteCredential(string username, string scheme);

        public abstract string GetSaveDBFileScript(string declare = null);

        public abstract List<string> GetAllConnectStrings();

        public abstract List<string> GetDatabases();

        public abstract string GetKVTableValue(string key);

        public abstract bool SameHost(ZDatabase db);

        public abstract bool SameDatabase(ZDatabase db);

        /// <summary>
        /// SqlServer is the only type supported; any other type throws NotImplementedException.
        /// </summary>
        public static ZPrimaryDatabase Create(DbImplType implType, string connectionString) {
            switch (implType) {
                case DbImplType.SqlServer:
                    return new SqlServerPrimaryDatabase(connectionString);
                default:
                    throw new NotImplementedException("Unimplemented database type: " + implType.ToString());
            }
        }

        /// <summary>
        /// Maps types the same way as the two-argument overload, but also passes sqlScriptDir to
        /// the SqlServer constructor.
        /// </summary>
        public static ZPrimaryDatabase Create(DbImplType implType, string connectionString, string sqlScriptDir) {
            switch (implType) {
                case DbImplType.SqlServer:
                    return new SqlServerPrimaryDatabase(connectionString, sqlScriptDir);
                default:
                    throw new NotImplementedException("Unimplemented database type: " + implType.ToString());
            }
        }

        /// <summary>
        /// db has to be a SqlServerDatabase, because the cast throws InvalidCastException for any
        /// other type.
        /// </summary>
        public static ZPrimaryDatabase CreateFrom(DbImplType implType, ZDatabase db, string switchTo) {
            switch (implType) {
                case DbImplType.SqlServer:
                    // A null db passes the cast unchanged and reaches the constructor.
                    return new SqlServerPrimaryDatabase((SqlServerDatabase)db, switchTo);
                default:
                    throw new NotImplementedException("Unimplemented database type: " + implType.ToString());
            }
        }

		/// <summary>
		/// Unlike FindPrimaryDatabase, this does not check the connection state, and any failure
		/// reaches the caller.
		/// </summary>
		public void ChangeDatabase(string databaseName) {
			Connection.ChangeDatabase(databaseName);
        }

        /// <summary>
        /// Switches the connection to the first target database it can open, skipping null and
        /// empty names. Returns false when the connection is missing or not open, or when no target
        /// works.
        /// </summary>
        public bool FindPrimaryDatabase(string[] targets) {
            if (Connection == null)
                return false;
            // Any state other than Open, such as Closed or Broken, ends the search before any
            // target is tried.
            if (Connection.State != System.Data.ConnectionState.Open)
                return false;
            var list = new List<string>();
            if (targets != null)
                list.AddRange(targets);
            // "LanvadexConfig" is tried after the caller's targets.
            list.Add("LanvadexConfig");
            bool results = false;
            // The first name that switches successfully wins. For example, with targets {"",
            // "sales", "hr"} the empty name is skipped and "sales" is tried; if it throws, "hr" is
            // tried next, and "LanvadexConfig" comes last.
            foreach (var db in list) {
                if (db != null && db.Length > 0) {
                    // Every exception from ChangeDatabase is swallowed so the loop can go on to
                    // the next name, and the cause of each failure is lost.
                    try {
                        Connection.ChangeDatabase(db);
                        results = true;
                        break;
                    }
                    catch { }
                }
            }

            // False here means every non-empty name, including the fallback, threw.
            return results;
        }

		/// <summary>
		/// Hands the whole string to the connection in one call, with no null or state check on
		/// Connection.
		/// </summary>
		public void ExecuteBatchSql(string sql) {
			Connection.ExecuteBatchSql(sql);
		}
    }

    /// <summary>
    /// Carries only a message; Create adds the JSON reader's position to it.
    /// </summary>
    class FilterException : DrasanexManagerException
    {
        public FilterException(string msg) : base(msg)
        {
        }

        /// <summary>
        /// Appends the reader's line and column to the message when it has them, e.g. "Bad key at
        /// Line 3, Column 7".
        /// </summary>
        public static FilterException Create(string msg, Newtonsoft.Json.JsonTextReader reader)
        {
            // A null reader throws NullReferenceException here; a reader without line info leaves
            // msg unchanged.
            if (reader.HasLineInfo())
            {
                msg = string.Format("{0} at Line {1}, Column {2}", msg, reader.LineNumber, reader.LinePosition);
            }

            return new FilterException(msg);
        }
    }
}
