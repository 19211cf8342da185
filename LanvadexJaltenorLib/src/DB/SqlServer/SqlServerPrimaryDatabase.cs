using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Threading;
using System.Threading.Tasks;


namespace Lanvadex.JaltenorLib.DB.SqlServer
{
	/// <summary>
	/// Registry of served database files kept in the lanvadex.dbfiles table of a SQL Server primary
	/// database, plus credential, key/value and database listing helpers that run over one shared
	/// connection.
	/// </summary>
	internal class SqlServerPrimaryDatabase : ZPrimaryDatabase
	{
		private ZSqlServerConn _conn;

		private string _connStr;

		private readonly string _sqlScriptDir;
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="connectionString">Odbc connection string.</param>
		/// <param name="sqlScriptDir"></param>
		internal SqlServerPrimaryDatabase(string connectionString, string sqlScriptDir)
		{
			_connStr = connectionString;
			_sqlScriptDir = sqlScriptDir;
			_conn = new ZSqlServerConn(connectionString);
		}

		internal SqlServerPrimaryDatabase(string connectionString) : this(connectionString, @"DB\SqlServer")
		{
		}

		/// <summary>
		/// Constructor.  Opens a new connection to a primary database using the same server as the source.  This supports
		/// a scenario where we want to change databases but not scur the connection string.
		/// </summary>
		/// <param name="switchTo"></param>
		internal SqlServerPrimaryDatabase(SqlServerDatabase db, string switchTo)
		{
			_sqlScriptDir = db.SqlScriptDirName;

			_conn = new ZSqlServerConn(db.ConnectionString);
			_conn.Open();
			_conn.ChangeDatabase(switchTo);
			_connStr = _conn.ConnectionString;
		}

		/// <summary>
		/// Access to this database's connection
		/// </summary>
		internal override ZDbConnection Connection
		{
			get
			{
				return _conn;
			}
		}

		/// <summary>
		/// Gets the database from the connection.
		/// </summary>
		public override string Database
		{
			get { return _conn.Database; }
		}

		/// <summary>
		/// Gets the host name from the connection string.
		/// </summary>
		public override string Host
		{
			get { return _conn.DataSource; }
		}

		public override bool SameDatabase(ZDatabase db)
		{
			// Compares host and database without regard to case, so a match here does not imply
			// SameHost, which compares the data sources exactly.
			return this.Host.ToLower().Equals(db.DataSource.ToLower())
				&& this.Database.ToLower().Equals(db.Database.ToLower());
		}

		public override bool SameHost(ZDatabase db)
		{
			return this._conn.DataSource == db.Connection.DataSource;
		}

		/// <summary>
		/// Gets the name of the folder to find scripts for generating database content.
		/// </summary>
		public override string SqlScriptDirName
		{
			get { return _sqlScriptDir; }
		}

		#region SQL scripts
		/// <summary>
		/// Gets the SQL script for inserting a record into the dbfiles table.
		/// </summary>
		public override string InsertDBFileScript
		{
			get
			{
				return "INSERT INTO [lanvadex].[dbfiles] ([name], [odbc], [zssm_host], [zssm_database], [scheme], [version]) "
				+ "VALUES (@dbfilename, @odbc, @host, @database, @scheme, @version)";
			}
		}
		/// <summary>
		/// Gets the SQL script for updating the record in the dbfiles table.
		/// </summary>
		public override string UpdateDBFileScript
		{
			get
			{
				return "UPDATE [lanvadex].[dbfiles] set [odbc] = @odbc, [zssm_host] = @host, [zssm_database] = @database, [scheme] = @scheme WHERE [name] = @dbfilename";
			}
		}

		#endregion

		#region database file management

		/// <summary>
		/// Determines whether a specific record exists in the dbfiles table. 
		/// </summary>
		/// <param name="db">optional db environment of wanting to see if the dbfile name compatible.</param>
		public override bool DbFileExists(ZDatabase db, string name)
		{
			// name is dbfile name
			// db is environment where Zssm is running. This value will be used for the zssm_host and zssm_database fields
			// in lanvadex.dbfiles table.
			// The value may be optional.

			// First, check if lanvadex.dbfiles even exists.
			if (!this.DbFilesTableExists())
			{
				// It does not exist.
				return false;
			}
			bool exists = false;
			this._conn.RunCmd((SqlCommand cmd) =>
			{
				SqlParameter p = null;

				// With no environment given, or on a table that lacks the zssm columns, the lookup
				// falls back to matching by name alone.
				if (db == null || IsOldDbfilesTable())
				{
					// The environment information is not given, or 
					// we still use old dbfiles table. Then just search by just name.
					cmd.CommandText = "SELECT CAST(CASE WHEN EXISTS(SELECT * from lanvadex.dbfiles WHERE name = @name) THEN 1 ELSE 0 END AS BIT)";
				}
				else
				{
					string hostextra = "";
					string dbextra = "";

					// When the caller runs against this same primary database, rows with a null
					// host or database also count, as do rows whose odbc value is a 'zssdb:'
					// alias; other environments match only their own host or such an alias.
					if (this.SameDatabase(db))
					{
						hostextra = " OR (zssm_host is null) OR (odbc like 'zssdb:%') ";
						dbextra = " OR (zssm_database is null) ";
					}
					else
					{
						hostextra = " OR (odbc like 'zssdb:%') ";
					}
					// Only fixed SQL fragments are formatted into the text, and every caller value
					// goes in as a parameter.
					cmd.CommandText = string.Format("SELECT CAST(CASE WHEN EXISTS(SELECT * FROM lanvadex.dbfiles WHERE name = @name AND (zssm_host = @host {0}) AND (zssm_database = @database {1})) THEN 1 ELSE 0 END AS BIT)",
													hostextra, dbextra);

					p = new SqlParameter("@host", SqlDbType.NVarChar, 512);
					p.Value = db.Connection.DataSource;
					cmd.Parameters.Add(p);

					p = new SqlParameter("@database", SqlDbType.NVarChar, 512);
					p.Value = db.Database;
					cmd.Parameters.Add(p);
				}
				p = new SqlParameter("@name", SqlDbType.NVarChar, 128);
				p.Value = name;
				cmd.Parameters.Add(p);
				exists = (bool)cmd.ExecuteScalar();
			});
			return exists;
		}

		private bool IsOldDbfilesTable()
		{
			// To see if it is before 3.3:
			string check = "select count(c.object_id) " +
				" from sys.columns c JOIN sys.tables t on c.object_id = t.object_id " +
				" JOIN sys.schemas s   ON t.schema_id = s.schema_id " +
				" where (c.name in ('zssm_host', 'zssm_database')) AND t.name = 'dbfiles' and s.name = 'lanvadex'";

			bool isold = false;
			this._conn.RunCmd((SqlCommand cmd) =>
			{
				cmd.CommandText = check;
				int count = (int)cmd.ExecuteScalar();
				isold = (count < 2);
			});
			return isold;
		}

		/// <summary>
		/// Gets a list of database files from the primary database.
		/// </summary>
		/// <param name="db">The databse used to filter the database files.</param>
		/// <returns>List of database files.</returns>
		public override List<string> GetDbFiles(ZDatabase db)
		{
			List<string> dbFiles = new List<string>();

			string hostextra = "";
			string dbextra = "";
			// This is checked before the table's existence is checked, and a missing table gives a
			// count of 0, which reads as old; the result is only used when the table exists.
			bool oldDb = this.IsOldDbfilesTable();

			// db is dereferenced here and below without a null check, so callers must pass an
			// environment.
			if (this.SameDatabase(db))
			{
				hostextra = " OR (zssm_host is null) ";
				dbextra = " OR (zssm_database is null) ";
			}
			if (DbFilesTableExists())
			{
				this._conn.RunCmd((SqlCommand cmd) =>
				{
					// old table doesn't have zssm fields.
					if (oldDb)
					{
						// An old table cannot be filtered by environment, so it only lists rows
						// with no connection string of their own.
						cmd.CommandText =
						"SELECT [name] FROM lanvadex.dbfiles WHERE odbc IS NULL ORDER BY [name]";
					}
					else
					{
						cmd.CommandText = string.Format(
						"SELECT [name] FROM lanvadex.dbfiles WHERE (zssm_host = @host {0}) AND (zssm_database = @database {1}) ORDER BY [name]",
						hostextra, dbextra);

						SqlParameter p = new SqlParameter("@host", System.Data.SqlDbType.NVarChar, 512);
						p.Value = db.Connection.DataSource;
						cmd.Parameters.Add(p);

						p = new SqlParameter("@database", System.Data.SqlDbType.NVarChar, 512);
						p.Value = db.Database;
						cmd.Parameters.Add(p);
					}

					using (SqlDataReader r = cmd.ExecuteReader(CommandBehavior.SingleResult))
					{
						while (r.Read())
						{
							string name = r.GetString(0);
							dbFiles.Add(name);
						}
					}
				});
			}
			return dbFiles;
		}

		public override DataTable GetAllDbFiles()
		{
			DataTable result = null;
			if (DbFilesTableExists())
			{
				using SqlCommand cmd = this._conn.CreateCommand();
				if (IsOldDbfilesTable())
				{
					cmd.CommandText = "SELECT * FROM [lanvadex].[dbfiles] ORDER BY [name]";
				}
				else
				{
					// Rows are grouped by zssm_database when that column exists.
					cmd.CommandText = "SELECT * FROM [lanvadex].[dbfiles] ORDER BY [zssm_database], [name]";
				}
				using SqlDataAdapter da = new SqlDataAdapter(cmd);
				result = new DataTable();
				da.Fill(result);
			}
			else
			{
				result = new DataTable();
			}
			return result;
		}

		/// <summary>
		/// Returns the full connect string for the given db file.
		/// </summary>
		/// <param name="dbfilename">The db file name.</param>
		/// <returns> the full connect string for the given db file.</returns>
		public override string GetFullConnectString(string dbfilename)
		{
			string cs = this.GetConnectString(dbfilename);
			// A file with no connection string of its own is served from the primary database,
			// using the primary's connection string with its current database.
			if (string.IsNullOrWhiteSpace(cs))
			{
				OdbcConnectionStringBuilder bld = new OdbcConnectionStringBuilder(this._connStr);
				bld["Database"] = this.Database;
				cs = bld.ConnectionString;
			}
			else
			{
				// A value such as "zssdb:Sales" names a database on the primary's server, so the
				// primary's string is reused with Database=Sales.
				if (cs.StartsWith("zssdb:"))
				{
					OdbcConnectionStringBuilder bld = new OdbcConnectionStringBuilder(this._connStr);
					string db = cs.Replace("zssdb:", "");
					bld["Database"] = db;
					cs = bld.ConnectionString;
				}
			}

			return cs;
		}


		/// <summary>
		/// Gets the connection string for a given database file. If no 
		/// special connect string is found, return null.
		/// </summary>
		/// <param name="dbfilename">Database file to get a connect string for.</param>
		/// <returns>The connect string for the database file.</returns>
		public override string GetConnectString(string dbfilename)
		{
			string result = null;
			if (dbfilename != null)
			{
				if (DbFilesTableExists())
				{
					this._conn.RunCmd((SqlCommand cmd) =>
					{
						cmd.CommandText =
						"SELECT odbc FROM lanvadex.dbfiles WHERE [name] = @dbfname";
						cmd.Parameters.Add(new SqlParameter("@dbfname", System.Data.SqlDbType.NVarChar, 512)).Value = dbfilename;

						object scalar = cmd.ExecuteScalar();

						// Both a missing row (null) and a stored NULL give null.
						if (scalar != null && scalar.GetType() != typeof(DBNull))
						{
							result = (string)scalar;
						}
					});
				}
			}
			return result;
		}

		public override string GetDefaultScheme(string dbfilename)
		{
			string result = null;
			if (dbfilename != null)
			{
				if (DbFilesTableExists())
				{
					this._conn.RunCmd((SqlCommand cmd) =>
					{
						cmd.CommandText =
						"SELECT scheme FROM lanvadex.dbfiles WHERE [name] = @dbfname";
						cmd.Parameters.Add(new SqlParameter("@dbfname", System.Data.SqlDbType.NVarChar, 512)).Value = dbfilename;

						object scalar = cmd.ExecuteScalar();

						if (scalar != null && scalar.GetType() != typeof(DBNull))
						{
							result = (string)scalar;
						}
					});
				}
			}
			return result;
		}

		public override void Open()
		{
			try
			{
				this._conn.Open();
			}
			catch (SqlException e)
			{
				throw new ZDBException(e);
			}
		}

		/// <summary>
		/// Only an exception thrown while the task is being started is wrapped; a failure inside
		/// the returned task is not turned into a ZDBException.
		/// </summary>
		public override Task OpenAsync(CancellationToken cancellationToken)
		{
			try
			{
				return this._conn.OpenAsync(cancellationToken);
			}
			catch (SqlException e)
			{
				throw new ZDBException(e);
			}
		}

		public override void Close()
		{
			if (_conn.State == ConnectionState.Open)
			{
				_conn.Close();
			}
		}

		internal static string GetConnectionStringForDotNet(string connStr)
		{
			// strip the native client driver specification so the string
			// can be used by the .NET provider.
			return connStr
				.Replace("Driver={SQL Server Native Client 11.0};", "")
				.Replace("Driver={SQL Server Native Client 11.0}", "")
				.Trim();
		}

		/// <summary>
		/// Returns a database connection to the specified dbfile.  Null will be returned if a database
		/// connection cannot be created.
		/// </summary>
		/// <param name="dbfile">Database file for a given connection.</param>
		/// <returns>Connection to the dbfile.</returns>
		public override ZDatabase GetDatabaseForDBFile(string dbfile)
		{
			string connStr = this.GetFullConnectString(dbfile);
			connStr = GetConnectionStringForDotNet(connStr);
			return new SqlServerDatabase(this, connStr);
		}

		/// <summary>
		/// Saves a record in the dbfiles table.
		/// </summary>
		/// <param name="dbfilename">Name of database</param>
		/// <param name="db"></param>
		/// <param name="connectStr"></param>
		public override void SaveDBFile(string dbfilename, ZDatabase db, string connectStr)
		{
			this.SaveDBFile(dbfilename, db.DataSource, db.Database, connectStr, null);
		}

		/// <summary>
		/// Gets the script that creates the dbfiles table and its supporting objects.
		/// </summary>
		public override string GetSaveDBFileScript(string declare = null)
		{
			return File.ReadAllText(Path.Combine(this.SqlScriptDirName, "primary-create-dbfile.sql"));
		}

		/// <summary>
		/// Saves a record in the dbfilers table.
		/// </summary>
		/// <param name="dbfilename">Name of database</param>
		/// <param name="host">Symbol For Primary Database, =, or Same, zssdb:database_name, or "other" (only when embedded</param>
		/// <param name="database"></param>
		/// <param name="connectStr"></param>
		/// <param name="scheme"></param>
		public override void SaveDBFile(string dbfilename, string host, string database, string connectStr, string scheme = null)
		{
			// An existing old table gets its zssm columns before the create script runs, and the
			// insert below writes to those columns.
			if (DbFilesTableExists())
			{
				UpgradeDBFilesTable();
			}

			string sql = GetSaveDBFileScript(null);
			// The create script runs on every save, before the insert, so it has to be safe to run
			// against an existing table.
			this._conn.ExecuteBatchSqlWithRetryOnDeadlock(sql);

			InsertDBFile(dbfilename, host, database, connectStr, scheme);
		}

		/// <summary>
		/// Set scheme field for a given dbfile.
		/// </summary>
		/// <param name="dbfilename">non-empty scheme name to set to a given dbfile</param>
		public override void SaveDBFileScheme(string dbfilename, string scheme)
		{
			this.UpgradeDBFilesTable();
			string sql = "UPDATE [lanvadex].[dbfiles] set [scheme] = @scheme WHERE [name] = @dbfilename";
			SqlCommand cmd = this._conn.CreateCommand();
			cmd.CommandText = sql;
			SqlParameter p = cmd.Parameters.Add(new SqlParameter("@dbfilename", System.Data.SqlDbType.NVarChar, 128));
			p.Value = dbfilename;
			p = cmd.Parameters.Add(new SqlParameter("@scheme", System.Data.SqlDbType.NVarChar, 512));
			if (string.IsNullOrEmpty(scheme))
			{
				p.Value = DBNull.Value;
			}
			else
			{
				p.Value = scheme;
			}
			cmd.Prepare();
			this._conn.ExecuteNonQuery(cmd);
		}

		private void BindSaveDBFileParams(SqlCommand cmd, string dbfilename, string host, string database, string connectStr, string scheme = null)
		{
			cmd.Parameters.Add(
				new SqlParameter("@dbfilename", System.Data.SqlDbType.NVarChar, 128)
			).Value = dbfilename;

			SqlParameter pODBC = cmd.Parameters.Add(
				new SqlParameter("@odbc", System.Data.SqlDbType.NVarChar, 512)
			);

			// With no connection string, host and database are stored as NULL too, whatever the
			// caller passed, so the row points at the primary database.
			bool setnulls = false;
			// Note that we do handle null connect string for the ConnectionString.

			if (connectStr != null && connectStr.Length > 0)
				pODBC.Value = connectStr;
			else
			{
				pODBC.Value = DBNull.Value;
				setnulls = true;
			}

			SqlParameter p = cmd.Parameters.Add(
				new SqlParameter("@host", SqlDbType.NVarChar, 512)
			);
			if (setnulls)
			{
				p.Value = DBNull.Value;
			}
			else
			{
				p.Value = host;
			}

			p = cmd.Parameters.Add(
					new SqlParameter("@database", SqlDbType.NVarChar, 512)
				);
			if (setnulls)
			{
				p.Value = DBNull.Value;
			}
			else
			{
				p.Value = database;
			}

			p = cmd.Parameters.Add(
				new SqlParameter("@scheme", System.Data.SqlDbType.NVarChar, 512)
			);

			// An empty scheme is stored as NULL, not as an empty string.
			if (string.IsNullOrEmpty(scheme))
			{
				p.Value = DBNull.Value;
			}
			else
			{
				p.Value = scheme;
			}
		}

		/// <summary>
		/// Inserts a record into the dbfiles table.
		/// </summary>
		/// <param name="dbfilename"></param>
		/// <param name="host"></param>
		/// <param name="database"></param>
		/// <param name="connectStr"></param>
		private void InsertDBFile(string dbfilename, string host, string database, string connectStr, string scheme = null)
		{
			SqlCommand cmd = this._conn.CreateCommand();
			cmd.CommandText = this.InsertDBFileScript;
			BindSaveDBFileParams(cmd, dbfilename, host, database, connectStr, scheme);
			cmd.Parameters.Add(
				new SqlParameter("@version", SqlDbType.Int)
			).Value = SqlServerDatabase.LatestDBFileVersionNumber_static;
			cmd.Prepare();
			this._conn.ExecuteNonQuery(cmd);
		}

		public override void UpdateDBFile(string dbfilename, string host, string database, string connectStr, string scheme = null)
		{
			// Update requires the table to be updated.
			this.UpgradeDBFilesTable();

			SqlCommand cmd = this._conn.CreateCommand();
			cmd.CommandText = this.UpdateDBFileScript;
			BindSaveDBFileParams(cmd, dbfilename, host, database, connectStr, scheme);
			cmd.Prepare();
			this._conn.ExecuteNonQuery(cmd);
		}

		/// <summary>
		/// Deletes a record from the dbfiles table.
		/// </summary>
		/// <param name="dbfilename">Database file name.</param>
		public override void DeleteDBFile(string dbfilename)
		{
			string sql = "DELETE FROM [lanvadex].[dbfiles] where [name] = @dbfilename";
			SqlCommand cmd = this._conn.CreateCommand();
			cmd.CommandText = sql;
			cmd.Parameters.Add(new SqlParameter("@dbfilename", System.Data.SqlDbType.NVarChar, 128)).Value = dbfilename;
			cmd.Prepare();
			this._conn.ExecuteNonQuery(cmd);
		}

		/// <summary>
		/// Determines whether the dbfiles exists in the primary database.
		/// </summary>
		/// <returns></returns>
		internal override bool DbFilesTableExists()
		{
			bool exists = false;
			this._conn.RunCmd((SqlCommand cmd) =>
			{
				cmd.CommandText = "SELECT CAST(CASE WHEN EXISTS(SELECT * FROM sys.tables t "
				+ "JOIN sys.schemas s ON t.schema_id = s.schema_id WHERE t.name = 'dbfiles' AND s.name = 'lanvadex') THEN 1 ELSE 0 END AS BIT)";
				exists = (bool)cmd.ExecuteScalar();
			});
			return exists;
		}

		/// <summary>
		/// Returns a list of unique odbc connect strings for all database files.
		/// </summary>
		/// <returns></returns>
		public override List<string> GetAllConnectStrings()
		{
			List<string> result = new List<string>();
			if (this.DbFilesTableExists())
			{
				this._conn.RunCmd((SqlCommand cmd) =>
				{
					cmd.CommandText
					= "select distinct [odbc] from [lanvadex].[dbfiles] where (odbc is not null) and (odbc <> '') and not (odbc like 'zssdb:%') order by odbc";
					using (SqlDataReader r = cmd.ExecuteReader())
					{
						while (r.Read())
						{
							string s = r.GetString(0);
							result.Add(s);
						}
					}
				});
			}
			return result;
		}

		#endregion

		#region database management

		/// <summary>
		/// Gets a list of Sql Server databases. System databases are not retrieved in this method.
		/// </summary>
		/// <returns>List of Sql Server databases.</returns>
		public override List<string> GetDatabases()
		{
			try
			{
				return GetDatabaseHelper();
			}
			catch (SqlException ex)
			{
				// Error 40515 is taken as meaning the master catalog cannot be read from the
				// current database. Any other error is thrown again.
				if (ex.Number != 40515)
				{
					throw;
				}
			}
			catch (ZDBException ex)
			{
				if (!(ex.InnerException is SqlException))
				{
					throw;
				}
				if (((SqlException)ex.InnerException).Number != 40515)
				{
					throw;
				}
			}
			// Retries from master, and the finally block always switches the connection back to
			// the original database, even when the retry throws.
			string current_db = _conn.Database;
			try
			{
				_conn.ChangeDatabase("master");
				return GetDatabaseHelper();
			}
			finally
			{
				_conn.ChangeDatabase(current_db);
			}
		}

		#endregion

		#region credentials management

		/// <summary>
		/// Gets all rows of the credentials table.
		/// </summary>
		/// <returns>List of users.</returns>
		public override DataTable GetCredentials()
		{
			DataTable dt = new DataTable();
			using SqlCommand cmd = this._conn.CreateCommand();
			cmd.CommandText = "SELECT * FROM [lanvadex].[credentials]";
			using SqlDataAdapter da = new SqlDataAdapter(cmd);
			da.Fill(dt);
			return dt;
		}

		/// <summary>
		/// Removes a user from the credentials table.
		/// </summary>
		/// <param name="rowid">Id of the row for the user to be removed.</param>
		public override void DeleteCredential(long rowid)
		{
			SqlCommand cmd = this._conn.CreateCommand();
			cmd.CommandText = "DELETE FROM [lanvadex].[credentials] WHERE rowid = @rowid";
			cmd.Parameters.Add("@rowid", SqlDbType.BigInt).Value = rowid;
			this._conn.ExecuteNonQuery(cmd);
		}

		/// <summary>
		/// Removes a user from the credentials table.
		/// </summary>
		/// <param name="username">User name for the user to be removed.</param>
		/// <param name="scheme">Scheme of the user.</param>
		public override void DeleteCredential(string username, string scheme)
		{
			SqlCommand cmd = this._conn.CreateCommand();
			cmd.CommandText = "DELETE FROM [lanvadex].[credentials] WHERE username = @username AND scheme = @scheme";
			SqlParameter paramUsername = cmd.Parameters.Add("@username", SqlDbType.NVarChar);
			SqlParameter paramScheme = cmd.Parameters.Add("@scheme", SqlDbType.NVarChar);

			paramUsername.Value = username;
			paramScheme.Value = scheme;
			this._conn.ExecuteNonQuery(cmd);
		}

		#endregion

		public override string GetKVTableValue(string key)
		{
			string val = null;
			this._conn.RunCmd((SqlCommand cmd) =>
			{
				cmd.CommandText = "SELECT [value] FROM [lanvadex].[kv] WHERE [key] = @key";
				cmd.Parameters.Add("@key", SqlDbType.NVarChar, 100).Value = key;
				// A failing query, for example on a missing kv table, gives null, the same as a
				// missing key or a NULL value.
				try
				{
					object o = cmd.ExecuteScalar();
					if (o == System.DBNull.Value)
					{
						val = null;
					}
					else
					{
						val = (string)o;
					}
				}
				catch (SqlException)
				{
					// error could be that the table doesn't exist
					val = null;
				}
			});
			return val;
		}

		/// <summary>
		/// Gets a list of databases in the database.
		/// </summary>
		/// <returns>List of databases.</returns>
		List<string> GetDatabaseHelper()
		{
			List<string> list = new List<string>();
			this._conn.RunCmd((SqlCommand cmd) =>
			{
				// Only databases with state 0 are listed, and the four system databases are left
				// out.
				cmd.CommandText = "SELECT [name] from master.sys.databases WHERE [state]=0 AND (name <> 'master') AND (name <> 'model' and name <> 'msdb' and name <> 'tempdb') ORDER BY [name]";
				using (SqlDataReader r = cmd.ExecuteReader())
				{
					while (r.Read())
					{
						list.Add(r.GetString(0));
					}
				}
			});
			return list;
		}

		private void UpgradeDBFilesTable()
		{
			if (IsOldDbfilesTable())
			{
				//also add two columns to it
				System.Data.Common.DbCommand cmd = this._conn.CreateCommand();
				// zssm_host is nvarchar(max), while the lookup parameters are bound as
				// nvarchar(512).
				cmd.CommandText = "ALTER TABLE [lanvadex].[dbfiles] ADD [zssm_host] nvarchar(max) NULL, [zssm_database] nvarchar(512) NULL";
				cmd.ExecuteNonQuery();
			}
		}
	}
}
