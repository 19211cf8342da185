/*
 * Implements the SQL Server side of ZDatabase over one ZSqlServerConn. It reads the sys catalog to
 * answer questions about tables, preparation state, foreign keys and column types. It manages
 * users, groups, permissions, filters and per-dbfile rules stored in lanvadex-schema tables, whose
 * names are a dbfile name plus a suffix such as $t$a, $t$uf or $t$rules. It loads .sql script
 * files from a directory and substitutes tokens in them, and it steps a dbfile's schema up to
 * version 17, writing each version number through the primary database's connection. Between
 * StartCachingHostTables and StopCachingHostTables, lookups are memoized in dictionaries. A few
 * lazily prepared commands are dropped whenever the connection switches database.
 */
#pragma warning disable CA1416  // this is here to stop constant warnings on mac/linux.  that's fine because this is server-side code.
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

using Newtonsoft.Json;

using Lanvadex.JaltenorLib;
using System.Data.Common;

namespace Lanvadex.JaltenorLib.DB.SqlServer
{
    /// <summary>
    /// Every query and DDL statement runs on _conn, which points at the database that holds the
    /// dbfile's lanvadex objects. The dbfiles registry is reached through _primaryDB, which is why
    /// upgrade steps write version numbers through a second connection.
    /// </summary>
    internal class SqlServerDatabase : ZDatabase
    {
        /// <summary>
        /// Relative or absolute directory from which every script file is read, combined with the
        /// file name by Path.Combine; the two-argument constructor supplies "DB\SqlServer".
        /// </summary>
        private readonly string _sqlScriptDir;
        /// <summary>
        /// Created on first read of the ConflictResolution property and reused for the lifetime of
        /// this object.
        /// </summary>
        private ConflictResolution _conflictResolution = null;
        protected readonly ZSqlServerConn _conn;
        protected readonly string _connectionString;
        /// <summary>
        /// Supplies the dbfile list, connect strings, default schemes and the connection that
        /// receives version-number updates; SetPrimaryDatabase can replace it after construction.
        /// </summary>
        protected ZPrimaryDatabase _primaryDB;

        private string _needsUpgradeSql = @"
            SELECT (SELECT CASE WHEN OBJECT_ID('[lanvadex].['+@dbfile+'$t$t]', 'U') IS NOT NULL THEN 1 ELSE 0 END) AS does_exist,
                   (SELECT CASE WHEN OBJECT_ID('[lanvadex].['+@dbfile+'$t$c]', 'U') IS NOT NULL THEN 1 ELSE 0 END) AS has_tc_table,
                   (SELECT CASE WHEN OBJECT_ID('[lanvadex].[included_rid_hash ]', 'P') IS NOT NULL THEN 1 ELSE 0 END) AS has_hash_sproc";

        /// <summary>
        /// Memoizes ColumnIsUnprepared results under a lowercased "dbfile|objectid|column" key; it
        /// is read and written only while caching is on, and both StartCachingHostTables and
        /// StopCachingHostTables empty it.
        /// </summary>
        private Dictionary<string, bool> _cachedUnpreparedChecks = new Dictionary<string, bool>();

        /// <summary>
        /// Runs once, before the first use of the type, and discards any exception from the call so
        /// that a failure there cannot make type initialization fail.
        /// </summary>
        static SqlServerDatabase()
        {
            try {
                LanvadexClient.Cancel(-1);
            } catch (Exception) { }
        }

        /// <summary>
        /// Subscribes to DatabaseChanged before the object is used, so that the prepared commands
        /// built later are discarded whenever the connection switches database.
        /// </summary>
        internal SqlServerDatabase(ZPrimaryDatabase primaryDB, string connectionString, string sqlScriptDir)
        {
            _conn = new ZSqlServerConn(connectionString);
            _conn.DatabaseChanged += new ZSqlServerConn.DatabaseChangedEventHandler(_conn_DatabaseChanged);
            _sqlScriptDir = sqlScriptDir;
            _connectionString = connectionString;
            _primaryDB = primaryDB;
        }

        /// <summary>
        /// The methods that rebuild these commands on their next call are TableIsPrepared,
        /// TableIsPreparedForDbFile, ColumnIsUnprepared and GetOutboundForeignKeyDetails; each
        /// checks for null before reusing its command.
        /// </summary>
        private void _conn_DatabaseChanged()
        {
            // The currently cached commands are tied to the original database, so clear them out for refetch
            _cmdColIsUnprepared = null;
            _cmdIsTablePrepared = null;
            _cmdIsTablePreparedForDbFile = null;
            _cmdGetOutboundForeignKeyDetails = null;
        }

        /// <summary>
        /// The relative script directory is resolved by File.ReadAllText against the process's
        /// current directory, so scripts are found only when the process runs from the folder that
        /// contains DB\SqlServer.
        /// </summary>
        internal SqlServerDatabase(ZPrimaryDatabase primaryDB, string connectionString) 
            : this(primaryDB, connectionString, "DB\\SqlServer")
        {
        }

        internal override ZDbConnection Connection
        {
            get
            {
                return _conn;
            }
        }

        internal override string ConnectionString
        {
            get
            {
                return _connectionString;
            }
        }

        /// <summary>
        /// Highest dbfile format that UpgradeDBFile can produce; its final step stamps version 17.
        /// A new upgrade step and this number have to be raised together, or CheckNeedsUpgraded
        /// will keep or stop listing dbfiles wrongly.
        /// </summary>
        internal static int LatestDBFileVersionNumber_static
        {
            get
            {
                return 17;
            }
        }
        /// <summary>
        /// Instance view of the static number, used by CheckNeedsUpgraded to split dbfiles into
        /// outdated, current and too-new.
        /// </summary>
        public override int LatestDBFileVersionNumber
        {
            get
            {
                return LatestDBFileVersionNumber_static;
            }
        }

        /// <summary>
        /// The ConflictResolution instance receives this database and is reused on later reads.
        /// </summary>
        public override ZConflictResolution ConflictResolution
        {
            get
            {
                if (_conflictResolution == null) {
                    _conflictResolution = new ConflictResolution(this);
                }
                return _conflictResolution;
            }
        }

        public override string SqlScriptDirName
        {
            get
            {
                return _sqlScriptDir;
            }
        }

        /// <summary>
        /// Both host-table dictionaries are filled together by either GetHostTable overload, so an
        /// object first fetched by id is also found when later fetched by its name, and the
        /// reverse. They are read only while _currentlyCachingHostTables is set.
        /// </summary>
        private Dictionary<int, IZHostTable> _cachedHostTablesById = new Dictionary<int, IZHostTable>();
        private Dictionary<string, IZHostTable> _cachedHostTablesByName = new Dictionary<string, IZHostTable>();
        /// <summary>
        /// Holds private copies of foreign-key tables per parent table object id;
        /// GetOutboundForeignKeyDetails returns these cached instances directly on a hit.
        /// </summary>
        private Dictionary<int, DataTable> _cachedOutgoingForeignKeys = new Dictionary<int, DataTable>();
        private bool _currentlyCachingHostTables = false;
        /// <summary>
        /// Clears every cache before turning caching on, so nothing fetched before this call is
        /// served during the caching period. The filter cache is reset by nulling it, because
        /// GetAllFilters treats null as empty.
        /// </summary>
        public override void StartCachingHostTables()
        {
            _currentlyCachingHostTables = true;
            _cachedHostTablesById.Clear();
            _cachedHostTablesByName.Clear();
            _cachedOutgoingForeignKeys.Clear();
            _cachedUnpreparedChecks.Clear();
            this._cachedFilters = null;
        }

        /// <summary>
        /// Turning caching off also empties all caches, so later calls query the database again and
        /// the cached objects can be released.
        /// </summary>
        public override void StopCachingHostTables()
        {
            _currentlyCachingHostTables = false;
            _cachedHostTablesById.Clear();
            _cachedHostTablesByName.Clear();
            _cachedOutgoingForeignKeys.Clear();
            _cachedUnpreparedChecks.Clear();
            this._cachedFilters = null;
        }

        /// <summary>
        /// On a cache hit returns the same IZHostTable instance as before. On a miss
        /// HostTable.Create builds a new one and, only while caching, registers it under both the
        /// id and ht.Name. Example: GetHostTable(1234) followed by GetHostTable of that table's
        /// Name returns one shared object.
        /// </summary>
        public override IZHostTable GetHostTable(int objectId)
        {
            if (_currentlyCachingHostTables && _cachedHostTablesById.ContainsKey(objectId)) {
                return _cachedHostTablesById[objectId];
            }
            IZHostTable ht = HostTable.Create(this, objectId);
            if (_currentlyCachingHostTables) {
                _cachedHostTablesById[objectId] = ht;
                _cachedHostTablesByName[ht.Name] = ht;
            }
            return ht;
        }

        /// <summary>
        /// A hit requires tblName to be exactly the string stored as tbl.Name, because the
        /// dictionary uses ordinal string keys. On a miss the new object is stored under its own
        /// Name and ObjectId, not under the string passed in.
        /// </summary>
        public override IZHostTable GetHostTable(string tblName)
        {
            if (_currentlyCachingHostTables && _cachedHostTablesByName.ContainsKey(tblName)) {
                return _cachedHostTablesByName[tblName];
            }
            IZHostTable tbl = HostTable.Create(this, tblName);
            if (_currentlyCachingHostTables) {
                _cachedHostTablesById[tbl.ObjectId] = tbl;
                _cachedHostTablesByName[tbl.Name] = tbl;
            }
            return tbl;
        }

        /// <summary>
        /// OBJECT_NAME yields NULL for an id that names no object in the current database, and that
        /// NULL arrives as DBNull.Value. The result is true exactly when the id resolves.
        /// </summary>
        public override bool ObjectExists(int id)
        {
            using (var cmd = _conn.CreateCommand()) {
                cmd.CommandText = "SELECT object_name(@id)";
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int));
                cmd.Prepare();
                cmd.Parameters[0].Value = id;
                return DBNull.Value != _conn.ExecuteScalar(cmd);
            }
        }

        /// <summary>
        /// OBJECT_ID resolves schema-qualified or bare names against the current database and
        /// yields NULL when nothing matches; any object type counts. The parameter is capped at
        /// 2048 characters.
        /// </summary>
        public override bool ObjectExists(string fullName)
        {
            using (var cmd = _conn.CreateCommand()) {
                cmd.CommandText = "SELECT object_id(@fullName)";
                cmd.Parameters.Add(new SqlParameter("@fullName", SqlDbType.NVarChar, 2048));
                cmd.Prepare();
                cmd.Parameters[0].Value = fullName;
                return DBNull.Value != _conn.ExecuteScalar(cmd);
            }
        }

        /// <summary>
        /// Tries the listing directly. If the server rejects it with error 40515, it switches to
        /// master, runs the listing again, and restores the original database in a finally block
        /// even when the retry throws. The same retry applies whether the error arrives as a bare
        /// SqlException or as the InnerException of a ZDBException. Any other error is rethrown
        /// with its stack trace unchanged.
        /// </summary>
        public override List<string> GetDatabases()
        {
            try {
                return this.GetDatabaseHelper();
            } catch (SqlException ex) {
                if (ex.Number == 40515) {
                    /* "Reference to database and/or server name in " +
                     *   "'database_or_server_name.database_identifier.schema_identifier.object_identifier' " +
                     *   "is not supported in this version of SQL Server." */
                    string orig = _conn.Database;
                    try {
                        _conn.ChangeDatabase("master");
                        return GetDatabaseHelper();
                    } finally {
                        _conn.ChangeDatabase(orig);
                    }
                } else {
                    throw;
                }
            } catch (ZDBException ex) {
                if (ex.InnerException is SqlException) {
                    if (((SqlException)ex.InnerException).Number == 40515) {
                        /* "Reference to database and/or server name in " +
                        *   "'database_or_server_name.database_identifier.schema_identifier.object_identifier' " +
                        *   "is not supported in this version of SQL Server." */
                        string orig = _conn.Database;
                        try {
                            _conn.ChangeDatabase("master");
                            return GetDatabaseHelper();
                        } finally {
                            _conn.ChangeDatabase(orig);
                        }
                    } else {
                        throw;
                    }
                } else {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns one row per user table outside the lanvadex schema. A table counts as prepared
        /// when a lanvadex table's name ends in '$z$x$' plus its object_id, and the dbfile name is
        /// what precedes that suffix. Example: for object 1234 and lanvadex table sales$z$x$1234,
        /// the suffix is 9 characters long; reversing gives 4321$x$z$selas, taking from position 10
        /// gives selas, and reversing again gives sales. A table prepared for two dbfiles yields
        /// two rows because of the outer join.
        /// </summary>
        public override DataTable GetTables()
        {
            var dt = new DataTable();
            // The name column is the bare table name for dbo tables and schema.table for all
            // others, while tablename always holds the bare name; callers that need an unambiguous
            // key should combine schema_name and tablename.
            _conn.RunCmd(cmd => {
                // object_id, name, prepared
                // Clients cannot be able to view anything interesting in lanvadex
                // schema, including our own tables, dbfiles views, ...,
                // so we skip that entire schema here.
                cmd.CommandText = @"SELECT t.[object_id], CASE WHEN s.[name] = 'dbo' THEN t.name ELSE s.name + '.' + t.name END AS [name], t.name AS [tablename], CASE WHEN (dt.name is NULL) THEN NULL ELSE reverse(substring(reverse(dt.name), len('$z$x$' + CAST(t.[object_id] AS NVARCHAR(50))) + 1, len(dt.name))) END as dbfilename, CAST (CASE WHEN (len(COALESCE(dt.name COLLATE DATABASE_DEFAULT, '')) > 0) then 1 else 0 END as bit) AS prepared, s.[name] AS schema_name FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id LEFT OUTER JOIN (SELECT t1.name FROM sys.tables t1 JOIN sys.schemas s1 ON t1.schema_id = s1.schema_id WHERE s1.[name]='lanvadex') as dt ON dt.[name] LIKE '%$z$x$'+CAST(t.[object_id] AS varchar) WHERE t.[type]='U' AND s.[name] != 'lanvadex' ORDER BY s.[name], t.[name] ";
                cmd.CommandTimeout = 90; // give it plenty of time because it can be slow on large databases.
                var da = new SqlDataAdapter(cmd);
                da.Fill(dt);
            });
            return dt;
        }

        /// <summary>
        /// Looks for lanvadex.users as either a table or a view and reports each match with
        /// prepared = 0. DataTable.Merge matches columns by name, so object_id, name and prepared
        /// land in the same columns as GetTables' rows. The caller's table is left untouched when
        /// nothing is found.
        /// </summary>
        public override void AddLanvadexUsers(DataTable tables)
        {
            _conn.RunCmd(cmd => {
                // object_id, name, prepared
                cmd.CommandText = "SELECT t.[object_id], s.name + '.' + t.name AS [name], CAST(0 AS BIT) AS [prepared] FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id WHERE t.[type]='U' AND s.[name] = 'lanvadex' AND t.name = 'users' UNION SELECT v.[object_id], s.name + '.' + v.name AS [name], CAST(0 AS BIT) AS [prepared] FROM sys.views v JOIN sys.schemas s ON v.schema_id = s.schema_id WHERE v.[type]='V' AND s.[name] = 'lanvadex' AND v.name = 'users' ORDER BY [name]";
                cmd.CommandTimeout = 90; // give it plenty of time because it can be slow on large databases.
                var da = new SqlDataAdapter(cmd);
                var dtUserAndView = new DataTable();
                da.Fill(dtUserAndView);
                if (dtUserAndView.Rows.Count > 0) {
                    tables.Merge(dtUserAndView); //add users with prepared field column
                }
            });
        }

        public override void SetPrimaryDatabase(ZPrimaryDatabase pdb)
        {
            _primaryDB = pdb;
        }

        /// <summary>
        /// True when at least one non-lanvadex user table has a lanvadex companion named dbfile +
        /// '$z$x$' + its object_id. TOP 1 and SingleRow stop the scan at the first hit. Any
        /// SqlException is reported as false rather than propagated.
        /// </summary>
        public override bool HasPreparedTables(string dbFileName)
        {
            bool hasp = false;
            try {
                _conn.RunCmd(cmd => {
                    cmd.CommandText = "SELECT TOP 1 t.[name] FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id WHERE t.[type]='U' AND s.[name] != 'lanvadex' AND EXISTS(SELECT [object_id] FROM sys.tables zt JOIN sys.schemas zs ON zt.schema_id = zs.schema_id WHERE zs.[name]='lanvadex' AND zt.[name] = @dbfile + '$z$x$' + CAST(t.[object_id] AS VARCHAR)) ORDER BY t.[name]";
                    cmd.Parameters.AddWithValue("@dbfile", dbFileName);
                    using (var reader = _conn.ExecuteReader(cmd, CommandBehavior.SingleRow)) {
                        hasp = reader.Read();
                    }
                });
            } catch (SqlException) {
                hasp = false;
            }
            return hasp;
        }

        /// <summary>
        /// Built and prepared on first use and then reused with only the parameter value changed;
        /// _conn_DatabaseChanged nulls both so they are rebuilt against the new database.
        /// </summary>
        SqlCommand _cmdIsTablePrepared = null;
        SqlCommand _cmdIsTablePreparedForDbFile = null;
        /// <summary>
        /// Checks for a companion table for any dbfile using LIKE '%$z$x$&lt;id&gt;'. Example: id
        /// 1234 matches both sales$z$x$1234 and audit$z$x$1234. The query casts to BIT, so the
        /// scalar always unboxes as bool.
        /// </summary>
        public override bool TableIsPrepared(int tableId)
        {
            if (_cmdIsTablePrepared == null) {
                _cmdIsTablePrepared = _conn.CreateCommand();
                _cmdIsTablePrepared.CommandText = "SELECT CAST(CASE WHEN EXISTS(SELECT * FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id WHERE s.[name]='lanvadex' AND t.[name] LIKE @name) THEN 1 ELSE 0 END AS BIT)";
                _cmdIsTablePrepared.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 257));
                _cmdIsTablePrepared.Prepare();
            }
            _cmdIsTablePrepared.Parameters[0].Value = "%$z$x$" + tableId.ToString();
            return (bool)_conn.ExecuteScalar(_cmdIsTablePrepared);
        }

        /// <summary>
        /// Exact-name variant for one dbfile. Example: dbfile sales and id 1234 look for
        /// lanvadex.[sales$z$x$1234]; a companion for another dbfile does not count.
        /// </summary>
        public override bool TableIsPreparedForDbFile(int tableId, string dbfile)
        {
            if (_cmdIsTablePreparedForDbFile == null) {
                _cmdIsTablePreparedForDbFile = _conn.CreateCommand();
                _cmdIsTablePreparedForDbFile.CommandText = "SELECT CAST(CASE WHEN EXISTS(SELECT * FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id WHERE s.[name]='lanvadex' AND t.[name] = @name) THEN 1 ELSE 0 END AS BIT)";
                _cmdIsTablePreparedForDbFile.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 257));
                _cmdIsTablePreparedForDbFile.Prepare();
            }
            _cmdIsTablePreparedForDbFile.Parameters[0].Value = dbfile + "$z$x$" + tableId.ToString();
            return (bool)_conn.ExecuteScalar(_cmdIsTablePreparedForDbFile);
        }

        /// <summary>
        /// The byte is cast to MsSqlSystemType without validation, so any value outside the six
        /// character and text types, including values with no enum member, gives false.
        /// </summary>
        public override bool IsTypeText(byte type_id)
        {
            var t = (MsSqlSystemType)type_id;
            return ((t == MsSqlSystemType.nchar) ||
                    (t == MsSqlSystemType.ntext) ||
                    (t == MsSqlSystemType.nvarchar) ||
                    (t == MsSqlSystemType.sql_char) ||
                    (t == MsSqlSystemType.text) ||
                    (t == MsSqlSystemType.varchar));
        }

        /// <summary>
        /// Reads create-dbfile.sql in full on every call and substitutes the tokens; a missing file
        /// surfaces as the exception thrown by File.ReadAllText.
        /// </summary>
        public override string GetCreateDbFileSqlScript(string dbFileName)
        {
            var sqlScript = new StringBuilder(System.IO.File.ReadAllText(System.IO.Path.Combine(SqlScriptDirName, "create-dbfile.sql")));
            return ReplaceTokens(sqlScript, dbFileName);
        }

        /// <summary>
        /// General form used by UpgradeDBFile for setup-secondary-db.sql and the upgrade-*.sql
        /// files; filename is relative to SqlScriptDirName.
        /// </summary>
        public override string GetDbFileSqlScript(string dbFileName, string filename)
        {
            var sqlScript = new StringBuilder(System.IO.File.ReadAllText(System.IO.Path.Combine(SqlScriptDirName, filename)));
            return ReplaceTokens(sqlScript, dbFileName);
        }

        public override string GetDeleteDbFileSqlScript(string dbFileName)
        {
            var sqlScript = new StringBuilder(System.IO.File.ReadAllText(System.IO.Path.Combine(SqlScriptDirName, "delete-dbfile.sql")));
            return ReplaceTokens(sqlScript, dbFileName);
        }

        /// <summary>
        /// Uses the same companion-table rule as HasPreparedTables but returns every match.
        /// fullname leaves out the schema for dbo, compared case-insensitively through lower().
        /// UpgradeDBFile reads the name, object_id and schemaname columns, so those aliases must
        /// not change.
        /// </summary>
        public override DataTable GetPreparedTables(string preparedForDbfile)
        {
            DataTable dt = null;
            _conn.RunCmd(cmd => {
                cmd.CommandText = "SELECT t.[name], t.[object_id], s.[name] as schemaname, case when (lower(s.[name]) = 'dbo') then t.[name] else s.[name] + '.' + t.[name] end as fullname FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id WHERE t.[type]='U' AND s.[name] != 'lanvadex' AND EXISTS(SELECT [object_id] FROM sys.tables zt JOIN sys.schemas zs ON zt.schema_id = zs.schema_id WHERE zs.[name]='lanvadex' AND zt.[name] = @dbfile + '$z$x$' + CAST(t.[object_id] AS VARCHAR)) ORDER BY s.[name], t.[name]";
                cmd.Parameters.AddWithValue("@dbfile", preparedForDbfile);
                var da = new SqlDataAdapter(cmd);
                dt = new DataTable();
                da.Fill(dt);
            });
            return dt;
        }

        /// <summary>
        /// For "groups" or "users" in any letter case, prefers [lanvadex].[&lt;table&gt;] when that
        /// object exists, keeping the caller's spelling. Example: "Users" becomes
        /// "[lanvadex].[Users]" if it resolves. Every other name, or when that object is missing,
        /// is returned through Util.EscapeSqlString.
        /// </summary>
        private string findPreferredTable(string table)
        {
            string fullTable = table;
            if (fullTable.ToLower().Equals("groups") || table.ToLower().Equals("users")) {
                fullTable = string.Format("[lanvadex].[{0}]", table);
                if (TableExists(fullTable)) {
                    return fullTable;
                }
            }

            return Util.EscapeSqlString(table);
        }

        /// <summary>
        /// OBJECT_ID without a type argument matches any schema-scoped object, so a view or
        /// procedure with that name also yields true. A null name is sent as DBNull, and
        /// OBJECT_ID(NULL) is NULL, so the result is false. A transaction that is not a
        /// SqlTransaction fails the cast.
        /// </summary>
        public override bool TableExists(string table, DbTransaction tx = null)
        {
            var cmd = _conn.CreateCommand();
            if (tx != null) {
                cmd.Transaction = (SqlTransaction)tx;
            }
            cmd.CommandText = "SELECT object_id(@name)";
            cmd.Parameters.AddWithValue("@name", (object)table ?? DBNull.Value);
            return DBNull.Value != _conn.ExecuteScalar(cmd);
        }

        /// <summary>
        /// Passing type 'V' restricts the match to views; a table with the same name gives false.
        /// </summary>
        public override bool  IsView(string view, DbTransaction tx = null)
        {
            var cmd = _conn.CreateCommand();
            if (tx != null)
            {
                cmd.Transaction = (SqlTransaction)tx;
            }
            cmd.CommandText = "SELECT object_id(@name, 'V')";
            cmd.Parameters.AddWithValue("@name", (object)view ?? DBNull.Value);
            return DBNull.Value != _conn.ExecuteScalar(cmd);
        }

        public override bool UserTableExists(DbTransaction tx = null)
        {
            return this.TableExists("[lanvadex].[users]", tx);
        }

        /// <summary>
        /// There is no existence check, so the table must not exist yet, or the CREATE fails on the
        /// server; UserTableExists answers that. id is an identity key and name must be unique.
        /// </summary>
        public override void CreateUserTable()
        {
            //create users table
            var cmd = _conn.CreateCommand();
            cmd.CommandText = "CREATE TABLE [lanvadex].[users](" + 
                                     "    [id] int IDENTITY(1,1) PRIMARY KEY," + 
                                     "    [name] nvarchar(100) UNIQUE NOT NULL," +
                                     "    [pass] nvarchar(100) NOT NULL)";
            _conn.ExecuteNonQuery(cmd);
        }

        public override bool GroupTableExists(DbTransaction tx = null)
        {
            return this.TableExists("[lanvadex].[groups]", tx);
        }

        /// <summary>
        /// Safe to call repeatedly because it creates the table only when GroupTableExists is
        /// false. The unique constraint on (username, groupname) rejects a second identical
        /// membership row.
        /// </summary>
        public override void CreateGroupTable()
        {
            if (!this.GroupTableExists()) {
                //create group's table
                var cmd = _conn.CreateCommand();
                cmd.CommandText = "CREATE TABLE [lanvadex].[groups](" +
                                   "   [username] nvarchar(100) NOT NULL," + 
                                   "   [groupname] nvarchar(100) NOT NULL," +
                                   "   CONSTRAINT AK_GroupMembership UNIQUE (username, groupname))";
                _conn.ExecuteNonQuery(cmd);
            }
        }
        /// <summary>
        /// Reads [lanvadex].[users] by default or the table that findPreferredTable resolves. When
        /// that object does not exist it returns an empty DataTable with no columns. Each row
        /// carries the name and a constant used = 0.
        /// </summary>
        public override DataTable GetAllUsers(string fromTable = null)
        {
            var dtUsers = new DataTable();
            string table = "[lanvadex].[users]";
            if (!string.IsNullOrWhiteSpace(fromTable)) {
                table = findPreferredTable(fromTable);
            }

            if (TableExists(table)) {
                _conn.RunCmd(cmd =>
                {
                    cmd.CommandText = string.Format("SELECT [name], 0 AS [used] FROM {0} ORDER BY [name] ASC", table);
                    var da = new SqlDataAdapter(cmd);
                    da.Fill(dtUsers);
                });
            }
            return dtUsers;
        }

        /// <summary>
        /// With onlyAnyone the result is a single Anyone row. Otherwise distinct group names are
        /// read, arriving in columns named groupname and user, or two empty columns name and used
        /// are made when the table is missing. Two pseudo-groups are then appended by column index,
        /// so they fill whichever columns exist. Example: groups admins and sales give admins,
        /// sales, Any Authenticated User, Anyone.
        /// </summary>
        public override DataTable GetAllGroups(string fromTable = null, bool onlyAnyone = false)
        {
            var dtGroups = new DataTable();

            if (onlyAnyone) {
                dtGroups.Columns.Add("name", typeof(string));
                dtGroups.Columns.Add("used", typeof(int));
                DataRow rAnyone = dtGroups.NewRow();
                rAnyone[0] = "Anyone";
                rAnyone[1] = 0;
                // On the freshly built empty table, inserting at position 0 has the same effect as
                // Add.
                dtGroups.Rows.InsertAt(rAnyone, 0);
            } else {
                string table = "[lanvadex].[groups]";
                if (!string.IsNullOrWhiteSpace(fromTable)) {
                    table = findPreferredTable(fromTable);
                }

                if (TableExists(table)) {
                    _conn.RunCmd(cmd =>
                    {
                        cmd.CommandText = string.Format("SELECT DISTINCT [groupname], 0 AS [user] FROM {0} ORDER BY [groupname]", table);
                        var da = new SqlDataAdapter(cmd);
                        da.Fill(dtGroups);
                    });
                } else {
                    dtGroups.Columns.Add("name", typeof(string));
                    dtGroups.Columns.Add("used", typeof(int));
                }

                DataRow rAuth = dtGroups.NewRow();
                rAuth[0] = "Any Authenticated User";
                rAuth[1] = 0;
                dtGroups.Rows.Add(rAuth);

                rAuth = dtGroups.NewRow();
                rAuth[0] = "Anyone";
                rAuth[1] = 0;
                dtGroups.Rows.Add(rAuth);
            }

            return dtGroups;
        }

        /// <summary>
        /// Returns the username column for one group, skipping rows whose username is NULL; unlike
        /// GetAllGroups, it does not check first that the table exists.
        /// </summary>
        public override DataTable GetGroupMembers(string groupname, string fromTable = null)
        {
            var dtMembers = new DataTable();

            string table = "[lanvadex].[groups]";
            if (!string.IsNullOrWhiteSpace(fromTable)) {
                table = findPreferredTable(fromTable);
            }
            
            _conn.RunCmd(cmd =>
            {
                cmd.CommandText = string.Format("SELECT [username] FROM {0} WHERE [groupname] = @groupname AND [username] IS NOT NULL", table);
                cmd.Parameters.AddWithValue("@groupname", groupname);
                var da = new SqlDataAdapter(cmd);
                da.Fill(dtMembers);
            });
            return dtMembers;
        }

        /* We need to know what all groups are in the existing permissions and
         * still allow them to appear in the tree to delete.
         */
        public override DataTable GetGroupPriorities(string dbfile)
        {
            // DISTINCT applies to the (who, priority) pair, so a group stored with two priorities
            // appears twice. Example: group:admins at priorities 1 and 2 gives two rows, ordered
            // by priority. Only entries whose who starts with "group:" are returned.
            var dtGroups = new DataTable();

            var cmd = _conn.CreateCommand();
            cmd.CommandText = string.Format("SELECT DISTINCT([who]), [priority] FROM [lanvadex].[{0}{1}] WHERE [who] LIKE 'group:%' ORDER BY [priority] ASC", dbfile, "$t$a");
            var da = new SqlDataAdapter(cmd);
            da.Fill(dtGroups);

            return dtGroups;
        }

        /// <summary>
        /// Strips one pair of outer braces with a greedy pattern. "{srv}" gives "srv", "{a}{b}"
        /// gives "a}{b", and a string without a brace at both ends is returned unchanged. null
        /// stays null.
        /// </summary>
        private string deBrace(string instr)
        {
            if (instr == null) return null;
            var re = new Regex("^\\{(.*)\\}$");
            return re.Replace(instr, "$1");
        }

        /// <summary>
        /// For each dbfile from the primary database, fills a DBFileUpdateInfo with its stored
        /// version, 0 when the column is missing or NULL. It then compares the server and database
        /// in the dbfile's connect string with this connection. Remote dbfiles are marked without
        /// probing, and local ones are probed with _needsUpgradeSql for legacy layouts. A dbfile is
        /// returned when its version is below 17, and anyTooNew is set when one is above. Any
        /// exception while handling a dbfile drops it from the result.
        /// </summary>
        public override List<DBFileUpdateInfo> CheckNeedsUpgraded(out bool anyTooNew)
        {
            var needsUpgrade = new List<DBFileUpdateInfo>();

            anyTooNew = false;

            var remoteStatus = new Dictionary<string, string>();

            var localBuilder = new SqlConnectionStringBuilder(this.ConnectionString);
            // SqlConnectionStringBuilder treats Server as a synonym of Data Source, so this reads
            // the host regardless of which keyword the connection string used.
            string localHostName = localBuilder["Server"].ToString();

            // DefaultView.ToTable() copies the rows, honouring any sort or filter on the view, so
            // the loop works on a snapshot rather than the primary database's live table.
            foreach (DataRow r in _primaryDB.GetAllDbFiles().DefaultView.ToTable().Rows) {
                string dbfilename = r["name"].ToString(); // name field in dbfiles
                var info = new DBFileUpdateInfo();
                info.DBFileName = dbfilename;
                info.CurrentVersion = 0;
                if (r.Table.Columns.Contains("version") && !r.IsNull("version")) {
                    info.CurrentVersion = (int)r["version"];
                }
                //recheck if dbfile object_id is on this db
                try
                {
                    var isrc = _primaryDB.GetFullConnectString(dbfilename);
                    // The dbfile's connect string is parsed with the OleDb builder. It takes
                    // DataSource first and falls back to a Server entry, and braces are then
                    // stripped from both host and database so "{srv}" compares equal to "srv".
                    var remoteBuilder = new System.Data.OleDb.OleDbConnectionStringBuilder(isrc);
                    string remoteHostName = remoteBuilder.DataSource;
                    if (string.IsNullOrWhiteSpace(remoteHostName)) {
                        remoteHostName = remoteBuilder["Server"].ToString();
                    }
                    remoteHostName = deBrace(remoteHostName);
                    var remoteDatabaseName = deBrace(remoteBuilder["Database"].ToString());

                    // Comparisons are ordinal and case-sensitive. Example: same host but another
                    // database sets only RemoteDatabase; another host sets both RemoteServer and
                    // RemoteDatabase. Either way the dbfile is flagged IsRemote and the legacy
                    // probe is skipped.
                    if ((remoteDatabaseName != Database) || (remoteHostName != localHostName)) {
                        if ((remoteHostName != localHostName))
                        {
                            info.RemoteServer = remoteHostName;
                            info.RemoteDatabase = remoteDatabaseName;
                        }
                        else
                        {
                            info.RemoteDatabase = remoteDatabaseName;
                        }
                        remoteStatus[dbfilename] = "remote"; //object extracted from db exists in some remote db
                        info.IsRemote = true;
                    } else //if id is on local
                    {
                        bool does_dbfile_t_t_exist = false;
                        bool has_tc_table = false;
                        bool has_hash_sproc = false;

                        var cmd = _conn.CreateCommand();
                        cmd.CommandText = _needsUpgradeSql;
                        cmd.Parameters.Add(new SqlParameter("@dbfile", SqlDbType.NVarChar, 128));
                        cmd.Prepare();
                        cmd.Parameters[0].Value = dbfilename;
                        // Runs on the raw SqlCommand rather than through the _conn wrapper. The
                        // CASE expressions yield int, which makes the (int) unboxing below valid.
                        using (var reader = cmd.ExecuteReader()) {
                            if (reader.Read()) {
                                does_dbfile_t_t_exist = 1 == (int)reader["does_exist"];
                                has_tc_table = 1 == (int)reader["has_tc_table"];
                                has_hash_sproc = 1 == (int)reader["has_hash_sproc"];
                            }
                        }
                        // A $t$t table without a $t$c table selects the "from pre-2.0" path.
                        // Otherwise, if the fixed hash procedure still exists, "add z$old index"
                        // is chosen. When neither holds, the field keeps its default.
                        if (does_dbfile_t_t_exist && !has_tc_table) {
                            info.Legacy_specific_update_needed = "from pre-2.0";
                        } else {
                            if (has_hash_sproc) {
                                info.Legacy_specific_update_needed = "add z$old index";
                            }
                        }
                    }
                    // Equal versions are neither listed nor flagged; only strictly lower or
                    // strictly higher versions change the outputs.
                    if (info.CurrentVersion < this.LatestDBFileVersionNumber) {
                        needsUpgrade.Add(info);
                    } else if (info.CurrentVersion > this.LatestDBFileVersionNumber) {
                        anyTooNew = true;
                    }
                }
                catch (Exception)
                { }
            }

            return needsUpgrade;
        }

        /// <summary>
        /// Applies every step whose threshold exceeds CurrentVersion, in ascending order. Example:
        /// a dbfile at version 9 runs the steps for 10 through 17. Schema changes run on this
        /// connection and version stamps on the primary database's connection.
        /// did_upgrade_situated_stuff makes setup-secondary-db.sql run at most once per call, just
        /// before the first step that needs it. Some steps use dbfilename and others
        /// upgrade_operation.DBFileName, so both must name the same dbfile.
        /// </summary>
        public override void UpgradeDBFile(string dbfilename, DBFileUpdateInfo upgrade_operation, Action<string> notifyProgress)
        {
            bool did_upgrade_situated_stuff = false;
            // After the pre-2.0 script has run, the flag is set so that no later step runs
            // setup-secondary-db.sql again during this call.
            if (upgrade_operation.Legacy_specific_update_needed == "from pre-2.0")
            {
                string upgradeScript = this.GetDbFileSqlScript(dbfilename, "upgrade-dbfile-from-pre-2.0.sql");
                this.ExecuteBatchSqlWithRetryOnDeadlock(upgradeScript);
                did_upgrade_situated_stuff = true;
            }
            // Runs the setup script first unless the pre-2.0 path already set the flag, then drops
            // two procedures inside one transaction.
            if (upgrade_operation.Legacy_specific_update_needed == "add z$old index")
            {
                if (!did_upgrade_situated_stuff) {
                    var sqlscript = this.GetDbFileSqlScript(dbfilename, "setup-secondary-db.sql");
                    this.ExecuteBatchSqlWithRetryOnDeadlock(sqlscript);
                    did_upgrade_situated_stuff = true;
                }
                string upgradeScript = @"BEGIN TRANSACTION;
IF OBJECT_ID('[lanvadex].[cascade_excluded_rows_within_table ]', 'P')  IS NOT NULL    DROP PROCEDURE [lanvadex].[cascade_excluded_rows_within_table]; 
IF OBJECT_ID('[lanvadex].[included_rid_hash ]', 'P')  IS NOT NULL    DROP PROCEDURE [lanvadex].[included_rid_hash]; 
COMMIT;";
                this.ExecuteBatchSqlWithRetryOnDeadlock(upgradeScript);
            }

            // Adds priority columns to $t$a and $t$uf and adds constraints requiring priority to
            // be set exactly when who starts with "group:". It then rebuilds the valid_who
            // constraints and adds the version column to dbfiles, setting it to 1. Example: who
            // "group:x" with NULL priority makes the inner CASE 0, and 0=1 fails, so the row is
            // rejected; who "user:a" with NULL priority gives 1 and passes.
            if (upgrade_operation.CurrentVersion <= 0) {
                string fixColumns = "if (COL_LENGTH('[lanvadex].[{0}$t$a]', 'priority') IS NULL)\nBEGIN\n    ALTER TABLE [lanvadex].[{0}$t$a] ADD [priority] [int] NULL DEFAULT NULL;\nEND\nGO\n    ALTER TABLE [lanvadex].[{0}$t$a]  WITH CHECK ADD  CONSTRAINT [{0}$t$a_group_priority_included] CHECK  ((case when substring([who],(1),(6))='group:' then case when [priority] IS NULL then (0) else (1) end else case when [priority] IS NULL then (1) else (0) end end=(1)));\nif (COL_LENGTH('[lanvadex].[{0}$t$uf]', 'priority') IS NULL)\nBEGIN\n    ALTER TABLE [lanvadex].[{0}$t$uf] ADD [priority] [int] NULL DEFAULT NULL;\nEND\nGO\nALTER TABLE [lanvadex].[{0}$t$uf]  WITH CHECK ADD  CONSTRAINT [{0}$t$uf_group_priority_included] CHECK  ((case when substring([who],(1),(6))='group:' then case when [priority] IS NULL then (0) else (1) end else case when [priority] IS NULL then (1) else (0) end end=(1)));\nGO\nBEGIN\n     ALTER TABLE [lanvadex].[{0}$t$a] DROP CONSTRAINT [{0}$a_valid_who];\n     ALTER TABLE [lanvadex].[{0}$t$a] WITH CHECK ADD CONSTRAINT {0}$a_valid_who CHECK (([who]='anyone') OR ([who]='any_authenticated_user') OR (substring([who],1,5)='user:') OR (substring([who],1,6)='group:'));\nEND\nGO\nBEGIN\n     ALTER TABLE [lanvadex].[{0}$t$uf] DROP CONSTRAINT [{0}$uf_valid_who];\n     ALTER TABLE [lanvadex].[{0}$t$uf] WITH CHECK ADD CONSTRAINT {0}$uf_valid_who CHECK (([who]='anyone') OR ([who]='any_authenticated_user') OR (substring([who],1,5)='user:') OR (substring([who],1,6)='group:'));\nEND\nGO\n";
                string fixDBFiles = "IF (COL_LENGTH('[lanvadex].[dbfiles]', 'version') IS NULL)\nBEGIN\n   ALTER TABLE [lanvadex].[dbfiles] ADD [version] [int] DEFAULT 0;\nEND\nGO\nUPDATE [lanvadex].dbfiles SET version = 1 WHERE name = '{0}'";
                this.ExecuteBatchSqlWithRetryOnDeadlock(string.Format(fixColumns, upgrade_operation.DBFileName));
                this._primaryDB.Connection.ExecuteBatchSqlWithRetryOnDeadlock(string.Format(fixDBFiles, upgrade_operation.DBFileName));
            }
            // Drops the valid_result constraint before changing the result column to nvarchar(6)
            // NULL, because the column cannot be altered while a constraint depends on it, then
            // recreates the constraint. A scheme column is added to dbfiles and the version moves
            // to 2.
            if (upgrade_operation.CurrentVersion <= 1) {
                string fixColumns = "BEGIN\n     ALTER TABLE [lanvadex].[{0}$t$a] DROP CONSTRAINT [{0}$a_valid_result];\n     ALTER TABLE [lanvadex].[{0}$t$a] ALTER COLUMN [result] nvarchar(6) NULL;\n     ALTER TABLE [lanvadex].[{0}$t$a] WITH CHECK ADD CONSTRAINT {0}$a_valid_result CHECK ( ([result]='allow') OR ([result]='deny') OR ([result]=NULL) );\nEND\nGO\n";
                string fixDBFiles = "IF (COL_LENGTH('[lanvadex].[dbfiles]', 'scheme') IS NULL)\nBEGIN\n    ALTER TABLE [lanvadex].[dbfiles] ADD [scheme] nvarchar(300) NULL;\nEND\nGO\nUPDATE [lanvadex].dbfiles SET version = 2 WHERE name = '{0}'";
                this.ExecuteBatchSqlWithRetryOnDeadlock(string.Format(fixColumns, upgrade_operation.DBFileName));
                this._primaryDB.Connection.ExecuteBatchSqlWithRetryOnDeadlock(string.Format(fixDBFiles, upgrade_operation.DBFileName));
            }
            // Picks the dbfile's scheme from its $t$a rows. If exactly one distinct non-empty
            // scheme exists, that one is used; otherwise the built-in table/users JSON is used.
            // Example: rows carrying two different schemes fall back to the JSON. The scheme and
            // version 3 are then written to dbfiles.
            if (upgrade_operation.CurrentVersion < 3) {
                string fetchScriptalone = @"IF ((SELECT COUNT(DISTINCT(scheme)) 
  FROM [lanvadex].[{0}$t$a] WHERE scheme <> '' AND scheme IS NOT NULL) 
  = 1) 
  SELECT DISTINCT(scheme) 
         FROM [lanvadex].[{0}$t$a] WHERE scheme <> '' AND scheme IS NOT NULL 
ELSE 
  SELECT N'{1}'

";
                string updateSystem = @"UPDATE [lanvadex].dbfiles set scheme = N'{1}' WHERE name = '{0}' 
UPDATE [lanvadex].dbfiles SET version = 3 WHERE name = '{0}'";

                var cmd = this._conn.CreateCommand();
                cmd.CommandText = string.Format(fetchScriptalone, upgrade_operation.DBFileName, "{\"scheme_type\":\"table\",\"table\":\"users\"}");
                // This query runs on this connection because $t$a lives in the dbfile's database,
                // while dbfiles is updated through the primary connection.
                string scheme = (string)cmd.ExecuteScalar();

                this._primaryDB.Connection.ExecuteBatchSqlWithRetryOnDeadlock(string.Format(updateSystem, upgrade_operation.DBFileName, scheme));
            }
            // Walks every table listed in the dbfile's $t$t, asks lanvadex.GetIdLockViewCreateStmt
            // for a statement per table, runs each with sp_executesql, and then stamps version 4.
            if (upgrade_operation.CurrentVersion < 4) {
                if (!did_upgrade_situated_stuff) {
                    var sqlscript = this.GetDbFileSqlScript(dbfilename, "setup-secondary-db.sql");
                    this.ExecuteBatchSqlWithRetryOnDeadlock(sqlscript);
                    did_upgrade_situated_stuff = true;
                }
                string upgradeScript = @"BEGIN TRANSACTION;
DECLARE @table_id int, @schema_name sysname, @table_name sysname, @s nvarchar(max)
DECLARE tbl_cursor CURSOR LOCAL FAST_FORWARD FOR
  SELECT zt.[object_id], s.[name], t.[name]
  FROM lanvadex.[" + dbfilename + @"$t$t] zt
  INNER JOIN sys.tables t ON t.[object_id] = zt.[object_id]
  INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
OPEN tbl_cursor
FETCH NEXT FROM tbl_cursor INTO @table_id, @schema_name, @table_name
WHILE @@FETCH_STATUS = 0
BEGIN
  SELECT @s = lanvadex.GetIdLockViewCreateStmt(@schema_name, @table_name, CAST(@table_id AS sysname), '" + dbfilename + @"')
  EXEC sp_executesql @s
  FETCH NEXT FROM tbl_cursor INTO @table_id, @schema_name, @table_name
END
CLOSE tbl_cursor;
DEALLOCATE tbl_cursor;
COMMIT;";
                this.ExecuteBatchSqlWithRetryOnDeadlock(upgradeScript);

                this._primaryDB.Connection.ExecuteBatchSqlWithRetryOnDeadlock("UPDATE [lanvadex].dbfiles SET version = 4 WHERE name = '" + dbfilename + "'");
            }
            // Runs the primary database's save script for a null argument, followed by the
            // version-5 stamp, as one batch on the primary connection.
            if (upgrade_operation.CurrentVersion < 5) {
                string previous_upgrade = this._primaryDB.GetSaveDBFileScript(null);
                string fixDBFiles = previous_upgrade + "\r\nUPDATE [lanvadex].dbfiles SET version = 5 WHERE name = '{0}'";

                this._primaryDB.Connection.ExecuteBatchSqlWithRetryOnDeadlock(string.Format(fixDBFiles, upgrade_operation.DBFileName));
            }
            // Widens the filter column of $t$f to nvarchar(max) NOT NULL. This step writes no
            // version of its own; the dbfile moves from 5 to 8 when the next step finishes.
            if (upgrade_operation.CurrentVersion < 6) {
                string upgradeScript = "ALTER TABLE [lanvadex].[" + dbfilename + "$t$f] ALTER COLUMN [filter] nvarchar(max) NOT NULL;";
                this.ExecuteBatchSqlWithRetryOnDeadlock(upgradeScript);
            }
            // Creates the $t$rules table when it is missing; the rule getters and setters below
            // read and write it. sit is the key, act defaults to 0, and txid must match a row in
            // the dbfile's $t$tx.
            if (upgrade_operation.CurrentVersion < 8) {
                if (!did_upgrade_situated_stuff) {
                    var sqlscript = this.GetDbFileSqlScript(dbfilename, "setup-secondary-db.sql");
                    this.ExecuteBatchSqlWithRetryOnDeadlock(sqlscript);
                    did_upgrade_situated_stuff = true;
                }
                string upgradeScript = @"BEGIN TRANSACTION;
IF OBJECT_ID('[lanvadex].[" + dbfilename + @"$t$rules]', 'U') IS NULL
  CREATE TABLE [lanvadex].[" + dbfilename + @"$t$rules] (
    sit int NOT NULL PRIMARY KEY,
    act int NOT NULL DEFAULT 0,
    txid bigint NULL REFERENCES lanvadex.[" + dbfilename + @"$t$tx] (txid),
    i bigint NULL,
    extra nvarchar(max) NULL
  );
COMMIT TRANSACTION;";
                this.ExecuteBatchSqlWithRetryOnDeadlock(upgradeScript);

                this._primaryDB.Connection.ExecuteBatchSqlWithRetryOnDeadlock("UPDATE [lanvadex].dbfiles SET version = 8 WHERE name = '" + dbfilename + "'");
            }
            // Runs the format-9 script in the dbfile's database. On the primary connection, it
            // then adds txid and txid_r to lanvadex.log, both checked as non-negative, unless txid
            // already exists, and stamps version 9 in the same batch.
            if (upgrade_operation.CurrentVersion < 9) {
                if (!did_upgrade_situated_stuff) {
                    var sqlscript = this.GetDbFileSqlScript(dbfilename, "setup-secondary-db.sql");
                    this.ExecuteBatchSqlWithRetryOnDeadlock(sqlscript);
                    did_upgrade_situated_stuff = true;
                }
                string upgradeScript = this.GetDbFileSqlScript(dbfilename, "upgrade-to-dbfile-format-9.sql");
                this.ExecuteBatchSqlWithRetryOnDeadlock(upgradeScript);
                string s = @"IF NOT EXISTS (SELECT 1 FROM sys.schemas ss
  INNER JOIN sys.tables st ON st.schema_id = ss.schema_id
  INNER JOIN sys.columns sc ON sc.object_id = st.object_id
  WHERE ss.name='lanvadex' AND st.name='log' AND sc.name='txid'
)
  BEGIN
    ALTER TABLE lanvadex.[log] ADD [txid] int CHECK ([txid] >= 0);
    ALTER TABLE lanvadex.[log] ADD [txid_r] int CHECK ([txid_r] >= 0);
  END;
UPDATE lanvadex.dbfiles SET version=9 WHERE name='" + dbfilename + @"';";
                this._primaryDB.Connection.ExecuteBatchSqlWithRetryOnDeadlock(s);
            }
            // Same pattern as before: run setup once if still needed, apply
            // upgrade-to-dbfile-format-10.sql, then stamp the version on the primary connection.
            if (upgrade_operation.CurrentVersion < 10) {
                if (!did_upgrade_situated_stuff) {
                    var sqlscript = this.GetDbFileSqlScript(dbfilename, "setup-secondary-db.sql");
                    this.ExecuteBatchSqlWithRetryOnDeadlock(sqlscript);
                    did_upgrade_situated_stuff = true;
                }
                string upgradeScript = this.GetDbFileSqlScript(dbfilename, "upgrade-to-dbfile-format-10.sql");
                this.ExecuteBatchSqlWithRetryOnDeadlock(upgradeScript);

                this._primaryDB.Connection.ExecuteBatchSqlWithRetryOnDeadlock("UPDATE [lanvadex].dbfiles SET version = 10 WHERE name = '" + dbfilename + "'");
            }
            // For each prepared table, drops and recreates a schema-bound view joining $z$dd$<id>
            // with $z$rv$<id>, then gives it a unique clustered index. Example: dbfile sales and
            // table 1234 produce [lanvadex].[sales$z$deleted_rvs$1234]. notifyProgress is invoked
            // once per table, so it must not be null when prepared tables exist.
            if (upgrade_operation.CurrentVersion < 11) {
                foreach (DataRow r in this.GetPreparedTables(dbfilename).Rows) {
                    string s = @"IF object_id('[lanvadex].[{{DBFILE}}$z$deleted_rvs${{ID}}]','V') IS NOT NULL DROP VIEW [lanvadex].[{{DBFILE}}$z$deleted_rvs${{ID}}] 
GO
CREATE VIEW [lanvadex].[{{DBFILE}}$z$deleted_rvs${{ID}}] WITH SCHEMABINDING AS 
SELECT rv.z_rv AS z_rv, rv.rid AS rid, rv.txid AS add_txid, dd.txid AS del_txid 
    FROM lanvadex.""{{DBFILE}}$z$dd${{ID}}"" AS dd 
    JOIN lanvadex.""{{DBFILE}}$z$rv${{ID}}"" AS rv  ON (dd.rv = rv.z_rv); 
GO 
CREATE UNIQUE CLUSTERED INDEX [n${{DBFILE}}$z$deleted_rvs${{ID}}] ON [lanvadex].[{{DBFILE}}$z$deleted_rvs${{ID}}] (del_txid, add_txid, z_rv, rid);
GO 
";
                    s = s.Replace("{{DBFILE}}", dbfilename);
                    s = s.Replace("{{ID}}", r["object_id"].ToString());
                    notifyProgress("Adding new indexed view for " + (string)r["schemaname"] + "." + (string)r["name"]);
                    this.ExecuteBatchSqlWithRetryOnDeadlock(s);

                }
                this._primaryDB.Connection.ExecuteBatchSqlWithRetryOnDeadlock("UPDATE [lanvadex].dbfiles SET version = 11 WHERE name = '" + dbfilename + "'");
            }
            // The only work in this step is ensuring setup-secondary-db.sql has run, followed by
            // the version-12 stamp.
            if (upgrade_operation.CurrentVersion < 12) {
                if (!did_upgrade_situated_stuff) {
                    var sqlscript = this.GetDbFileSqlScript(dbfilename, "setup-secondary-db.sql");
                    this.ExecuteBatchSqlWithRetryOnDeadlock( sqlscript );
                    did_upgrade_situated_stuff = true;
                }
                this._primaryDB.Connection.ExecuteBatchSqlWithRetryOnDeadlock($"UPDATE [lanvadex].[dbfiles] SET version = 12 WHERE name = '{dbfilename}';" );
            }
            // After the format-13 script, the log columns are fixed on the primary connection.
            // NULLs are first set to 0 so the NOT NULL change succeeds. Every constraint on txid
            // and txid_r is dropped in a loop until none remain, because SQL Server refuses to
            // alter a column that a constraint depends on. Both columns then become bigint NOT
            // NULL with non-negative checks and, if missing, default 0.
            if (upgrade_operation.CurrentVersion < 13) {
                if (!did_upgrade_situated_stuff) {
                    var sqlscript = this.GetDbFileSqlScript(dbfilename, "setup-secondary-db.sql");
                    this.ExecuteBatchSqlWithRetryOnDeadlock(sqlscript);
                    did_upgrade_situated_stuff = true;
                }
                string upgradeScript = GetDbFileSqlScript(dbfilename, "upgrade-to-dbfile-format-13.sql");
                this.ExecuteBatchSqlWithRetryOnDeadlock(upgradeScript);

                string opts = @"UPDATE [lanvadex].[log] SET [txid] = 0 WHERE [txid] IS NULL; 
UPDATE [lanvadex].[log] SET [txid_r] = 0 WHERE [txid_r] IS NULL; 
DECLARE @s[nvarchar](2048), @ck1 [sysname], @ck2 [sysname]; 
IF (OBJECT_ID('[lanvadex].[log]','U') IS NOT NULL) 
BEGIN 
declare @constraintName varchar(128) 
while 0=0 begin 
set @constraintName = ( 
   select top 1 constraint_name 
      from information_schema.constraint_column_usage 
      where table_schema = 'lanvadex' and table_name = 'log' and column_name = 'txid' ) 
if @constraintName is null break 
exec ('alter table lanvadex.log drop constraint ""'+@constraintName+'""')
end
while 0=0 begin 
set @constraintName = ( 
   select top 1 constraint_name 
      from information_schema.constraint_column_usage 
      where table_schema = 'lanvadex' and table_name = 'log' and column_name = 'txid_r' ) 
if @constraintName is null break 
exec ('alter table lanvadex.log drop constraint ""'+@constraintName+'""')
end
      SET @s = N'ALTER TABLE [lanvadex].[log] ALTER COLUMN [txid] [bigint] NOT NULL; ALTER TABLE [lanvadex].[log] WITH NOCHECK ADD CONSTRAINT CK__log__txid__gte_zero CHECK([txid] >= 0);'; 
      EXEC sp_executesql @stmt = @s; 
      IF OBJECT_ID('lanvadex.DF__log__txid', 'D') IS NULL 
        ALTER TABLE [lanvadex].[log] ADD CONSTRAINT DF__log__txid DEFAULT(0) FOR [txid]; 
      SET @s = N'ALTER TABLE [lanvadex].[log] ALTER COLUMN [txid_r] [bigint] NOT NULL; ALTER TABLE [lanvadex].[log] WITH NOCHECK ADD CONSTRAINT CK__log__txid_r__gte_zero CHECK([txid_r] >= 0);'; 
      EXEC sp_executesql @stmt = @s; 
      IF OBJECT_ID('lanvadex.DF__log__txid_r', 'D') IS NULL 
        ALTER TABLE [lanvadex].[log] ADD CONSTRAINT DF__log__txid_r DEFAULT(0) FOR [txid_r];END; 
";
                this._primaryDB.Connection.ExecuteBatchSqlWithRetryOnDeadlock(opts);
                this._primaryDB.Connection.ExecuteBatchSqlWithRetryOnDeadlock("UPDATE [lanvadex].dbfiles SET version = 13 WHERE name = '" + dbfilename + "'");
            }

            // Creates the per-dbfile $z$purgelog table only when it does not exist, so running the
            // step again leaves existing data in place.
            if (upgrade_operation.CurrentVersion < 14) {
                if (!did_upgrade_situated_stuff) {
                    var sqlscript = GetDbFileSqlScript(dbfilename, "setup-secondary-db.sql");
                    ExecuteBatchSqlWithRetryOnDeadlock(sqlscript);
                    did_upgrade_situated_stuff = true;
                }
                string upgradeScript = @"IF object_id('[lanvadex].[{{DBFILE}}$z$purgelog]','U') IS NULL
BEGIN
CREATE TABLE [lanvadex].[{{DBFILE}}$z$purgelog]
(
	[ts] [datetime2] NOT NULL,
	[ms_spid] [smallint] NOT NULL,
	[ms_login] [sysname] NOT NULL,
	[object_id] [int] NOT NULL,
	[log_id] [bigint] IDENTITY(1,1) NOT NULL,
	[table_schema] [sysname] NULL,
	[table_name] [sysname] NULL,
	[purge_date_param] [date] NOT NULL,
	[purge_generation] [bigint] NOT NULL,
	[purge_history_param] [bit] NOT NULL,
	[errval] [int] NULL,
	[logmsg] [nvarchar](2048) COLLATE DATABASE_DEFAULT NULL,
	CONSTRAINT [pk_lanvadex_{{DBFILE}}$z$purgelog] PRIMARY KEY ( [ts], [ms_spid], [ms_login], [object_id], [log_id] ) 
);
END
";
                upgradeScript = upgradeScript.Replace("{{DBFILE}}", dbfilename);
                ExecuteBatchSqlWithRetryOnDeadlock(upgradeScript);
                this._primaryDB.Connection.ExecuteBatchSqlWithRetryOnDeadlock("UPDATE [lanvadex].dbfiles SET version = 14 WHERE name = '" + dbfilename + "'");
            }
            // Applies the format-15 script, then for every prepared table adds a nonclustered txid
            // index to the dd and rv tables unless one with that name exists. Example: dbfile
            // sales and table 1234 give ndx_sales$z$dd$1234_txid and ndx_sales$z$rv$1234_txid.
            if (upgrade_operation.CurrentVersion < 15) {
                if (!did_upgrade_situated_stuff) {
                    var sqlscript = GetDbFileSqlScript(dbfilename, "setup-secondary-db.sql");
                    ExecuteBatchSqlWithRetryOnDeadlock(sqlscript);
                    did_upgrade_situated_stuff = true;
                }
                string upgradeScript = GetDbFileSqlScript(dbfilename, "upgrade-to-dbfile-format-15.sql");
                ExecuteBatchSqlWithRetryOnDeadlock(upgradeScript);
                DataTable dtPrepared = GetPreparedTables(dbfilename);
                foreach (DataRow dr in dtPrepared.Rows) {
                    // dd is deleted data for table, rv is row version (for table)
                    var ub = @"IF (NOT EXISTS (SELECT * FROM sys.indexes WHERE (QUOTENAME(name) = QUOTENAME(N'ndx_{0}$z$dd${1}_txid')) AND ([object_id]= OBJECT_ID('[lanvadex].[{0}$z$dd${1}]')) )) 
BEGIN 
   CREATE NONCLUSTERED INDEX [ndx_{0}$z$dd${1}_txid] ON 
   [lanvadex].[{0}$z$dd${1}] (txid); 
END; 
IF (NOT EXISTS (SELECT * FROM sys.indexes WHERE (QUOTENAME(name) = QUOTENAME(N'ndx_{0}$z$rv${1}_txid')) AND ([object_id]= OBJECT_ID('[lanvadex].[{0}$z$rv${1}]')) )) 
BEGIN 
   CREATE NONCLUSTERED INDEX [ndx_{0}$z$rv${1}_txid] ON 
   [lanvadex].[{0}$z$rv${1}] (txid); 
END; 
";
                    string cmdtx = string.Format(ub, dbfilename, (int)dr["object_id"]);
                    notifyProgress(string.Format("Adding new indices for {0}.{1}", (string)dr["schemaname"], (string)dr["name"]));
                    ExecuteBatchSqlWithRetryOnDeadlock(cmdtx);
                }
                this._primaryDB.Connection.ExecuteBatchSqlWithRetryOnDeadlock("UPDATE [lanvadex].dbfiles SET version = 15 WHERE name = '" + dbfilename + "'");
            }
            // Recreates GetPkVarDeclares and GetPkVars, then calls lanvadex.UpdateSchema for every
            // table in $t$t. After each batch, SET NOEXEC ON takes effect when no transaction is
            // open, and the following batches are then only compiled, not run. Example: for
            // primary-key columns id and code with prefix pk, GetPkVars returns "@pk1, @pk2".
            if (upgrade_operation.CurrentVersion < 16) {
                if (!did_upgrade_situated_stuff) {
                    var sqlscript = GetDbFileSqlScript(dbfilename, "setup-secondary-db.sql");
                    ExecuteBatchSqlWithRetryOnDeadlock(sqlscript);
                    did_upgrade_situated_stuff = true;
                }
                string upgradeScript = string.Format(@"IF object_id('[lanvadex].[GetPkVarDeclares]', 'FN') IS NOT NULL DROP FUNCTION[lanvadex].[GetPkVarDeclares];
GO
IF @@TRANCOUNT = 0 SET NOEXEC ON;
GO
CREATE FUNCTION[lanvadex].[GetPkVarDeclares](@tbl sysname, @prefix nvarchar(20))
RETURNS nvarchar(max)
AS BEGIN
DECLARE @ret nvarchar(max) = '', @i int = 0;
DECLARE @col sysname, @typename sysname, @sys tinyint, @usr int, @len smallint, @p tinyint, @s tinyint
DECLARE pk_cursor CURSOR LOCAL FAST_FORWARD FOR
SELECT c.[name], TYPE_NAME(c.[user_type_id]), c.[system_type_id], c.[user_type_id], c.[max_length], c.[precision], c.[scale]
FROM sys.indexes AS i
INNER JOIN sys.index_columns AS ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id
INNER JOIN sys.columns AS c ON ic.object_id = c.object_id AND c.column_id = ic.column_id
WHERE i.is_primary_key = 1 AND i.object_id = @tbl
ORDER BY c.column_id ASC;
OPEN pk_cursor;
FETCH NEXT FROM pk_cursor INTO @col, @typename, @sys, @usr, @len, @p, @s;
WHILE @@FETCH_STATUS = 0
BEGIN
SELECT @i = @i + 1;
SELECT @ret = @ret + CASE WHEN @i = 1 THEN 'DECLARE ' ELSE ', ' END;
SELECT @ret = @ret + '@' + @prefix + CAST(@i AS sysname);
SELECT @ret = @ret + ' ' + @typename + lanvadex.GetLenPrecisionScale(@sys, @usr, @len, @p, @s)
FETCH NEXT FROM pk_cursor INTO @col, @typename, @sys, @usr, @len, @p, @s
END
CLOSE pk_cursor;
DEALLOCATE pk_cursor;
RETURN @ret
END;
GO
IF @@TRANCOUNT = 0 SET NOEXEC ON;
GO
IF object_id('[lanvadex].[GetPkVars]', 'FN') IS NOT NULL DROP FUNCTION[lanvadex].[GetPkVars];
GO
IF @@TRANCOUNT = 0 SET NOEXEC ON;
GO
CREATE FUNCTION[lanvadex].[GetPkVars](@tbl sysname, @prefix nvarchar(20))
RETURNS nvarchar(max)
AS BEGIN
DECLARE @ret nvarchar(max) = '', @i int = 0;
DECLARE @col sysname;
DECLARE pk_cursor CURSOR LOCAL FAST_FORWARD FOR
SELECT c.[name]
FROM sys.indexes AS i
INNER JOIN sys.index_columns AS ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id
INNER JOIN sys.columns AS c ON ic.object_id = c.object_id AND c.column_id = ic.column_id
WHERE i.is_primary_key = 1 AND i.object_id = @tbl
ORDER BY c.column_id ASC;
OPEN pk_cursor;
FETCH NEXT FROM pk_cursor INTO @col;
WHILE @@FETCH_STATUS = 0
BEGIN
SELECT @i = @i + 1;
IF @i > 1 SELECT @ret = @ret + ', ';
SELECT @ret = @ret + '@' + @prefix + CAST(@i AS sysname);
FETCH NEXT FROM pk_cursor INTO @col;
END;
CLOSE pk_cursor;
DEALLOCATE pk_cursor;
RETURN @ret;
END;
GO
IF @@TRANCOUNT = 0 SET NOEXEC ON;
GO
DECLARE @table_id int, @schema_name sysname, @table_name sysname, @s nvarchar(max), @errval int;
DECLARE tbl_cursor CURSOR LOCAL FAST_FORWARD FOR
SELECT zt.[object_id], s.[name], t.[name]
FROM lanvadex.[{0}$t$t] zt
INNER JOIN sys.tables t ON t.[object_id] = zt.[object_id]
INNER JOIN sys.schemas s ON s.schema_id = t.schema_id;
OPEN tbl_cursor;
FETCH NEXT FROM tbl_cursor INTO @table_id, @schema_name, @table_name;
WHILE @@FETCH_STATUS = 0
BEGIN
DECLARE @tbl sysname = CAST(@table_id AS sysname);
DECLARE @old_tbl_id int = (SELECT t.object_id FROM sys.schemas s JOIN sys.tables t ON t.schema_id = s.schema_id WHERE s.name = 'lanvadex' AND t.name = ('{0}$z$old$' + @tbl));
DECLARE @pkey_var_declares nvarchar(max) = lanvadex.GetPkVarDeclares(@tbl, 'pk');
DECLARE @pkey_vars nvarchar(max) = lanvadex.GetPkVars(@tbl, 'pk');
DECLARE @pkey_cols nvarchar(max) = lanvadex.GetPkColumnsCommaSeparated(@tbl, NULL);
--Recrate the triggers.
EXEC lanvadex.UpdateSchema @schema_name, @table_name, '{0}', @tbl, @old_tbl_id;
FETCH NEXT FROM tbl_cursor INTO @table_id, @schema_name, @table_name;
END;
CLOSE tbl_cursor;
DEALLOCATE tbl_cursor; ", dbfilename);
                ExecuteBatchSqlWithRetryOnDeadlock(upgradeScript);
                this._primaryDB.Connection.ExecuteBatchSqlWithRetryOnDeadlock("UPDATE [lanvadex].dbfiles SET version = 16 WHERE name = '" + dbfilename + "'");
            }
            // DROP INDEX IF EXISTS followed by CREATE rebuilds the gendate index on $t$gen(ts)
            // including generation, even if an older definition exists. The final stamp of 17
            // equals LatestDBFileVersionNumber_static.
            if (upgrade_operation.CurrentVersion < 17) {
                string indexUpdate = string.Format(@"DROP INDEX IF EXISTS gendate ON [lanvadex].[{0}$t$gen]", dbfilename);
                ExecuteBatchSqlWithRetryOnDeadlock(indexUpdate);

                indexUpdate = string.Format(@"CREATE INDEX gendate ON [lanvadex].[{0}$t$gen] ([ts]) INCLUDE(generation)", dbfilename);
                ExecuteBatchSqlWithRetryOnDeadlock(indexUpdate);

                this._primaryDB.Connection.ExecuteBatchSqlWithRetryOnDeadlock("UPDATE [lanvadex].dbfiles SET version = 17 WHERE name = '" + dbfilename + "'");
            }
        }

        /// <summary>
        /// The auth source comes from the dbfile's default scheme when one is set, otherwise from a
        /// DatabaseAuthSource over this database. The false argument marks the name as a user
        /// rather than a group.
        /// </summary>
        public override ZPermissions GetUserPermissions(string dbfile, string username)
        {
            string scheme = this._primaryDB.GetDefaultScheme(dbfile);
            AuthenticationSource authSrc;
            if (!string.IsNullOrEmpty(scheme)) {
                authSrc = AuthenticationSource.AuthSourceFromScheme(this._primaryDB, dbfile, scheme);
            } else {
                authSrc = new DatabaseAuthSource(dbfile, this, dbfile, null);
            }
            return new Permissions(this._conn, authSrc, username, false);
        }

        /// <summary>
        /// Uses the given auth source as is; the false argument marks the name as a user.
        /// </summary>
        public override ZPermissions GetUserPermissions(AuthenticationSource authSource, string username)
        {
            return new Permissions(this._conn, authSource, username, false);
        }

        /// <summary>
        /// Chooses the auth source the same way as GetUserPermissions, but the true argument marks
        /// the name as a group.
        /// </summary>
        public override ZPermissions GetGroupPermissions(string dbfile, string groupname)
        {
            string scheme = this._primaryDB.GetDefaultScheme(dbfile);
            AuthenticationSource authSrc;
            if (!string.IsNullOrEmpty(scheme)) {
                authSrc = AuthenticationSource.AuthSourceFromScheme(this._primaryDB, dbfile, scheme);
            } else {
                authSrc = new DatabaseAuthSource(dbfile, this, dbfile, null);
            }
            return new Permissions(this._conn, authSrc, groupname, true);
        }

        /// <summary>
        /// Uses the given auth source as is; the true argument marks the name as a group.
        /// </summary>
        public override ZPermissions GetGroupPermissions(AuthenticationSource authSource, string groupname)
        {
            return new Permissions(this._conn, authSource, groupname, true);
        }

        /// <summary>
        /// Returns each distinct (who, priority) pair stored in the dbfile's $t$a for the given
        /// scheme, lowest priority first.
        /// </summary>
        public override DataTable GetAllPermissionUsers(string dbfile, string scheme)
        {
            var dt = new DataTable();
            _conn.RunCmd(cmd => {
                cmd.CommandText = string.Format("SELECT DISTINCT [who], [priority] FROM [lanvadex].[{0}{1}] WHERE [scheme] = @scheme ORDER BY [priority] ASC", dbfile, "$t$a");
                cmd.Parameters.Add("@scheme", SqlDbType.NVarChar).Value = scheme;
                var da = new SqlDataAdapter(cmd);
                da.Fill(dt);
            });
            return dt;
        }
        /// <summary>
        /// Deletes the user from the auth source's user table, then reuses the same command,
        /// parameter and transaction to remove that user's rows from lanvadex.groups when that
        /// table exists. With a transaction, both deletes commit or roll back together.
        /// </summary>
        public override void DeleteUser(DatabaseAuthSource authSource, string username, DbTransaction tx = null)
        {
            var cmd = _conn.CreateCommand();
            if (null != tx) {
                cmd.Transaction = (SqlTransaction)tx;
            }
            cmd.CommandText = string.Format("DELETE FROM {0} WHERE name=@username", authSource.UserTable);
            cmd.Parameters.AddWithValue("@username", username);
            cmd.ExecuteNonQuery();

            cmd.CommandText = "IF object_id('[lanvadex].[groups]') IS NOT NULL DELETE FROM [lanvadex].[groups] WHERE username=@username";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes every membership row of the group; no separate group row exists, so this is the
        /// whole delete.
        /// </summary>
        public override void DeleteGroup(string groupname, DbTransaction tx = null)
        {
            var cmd = _conn.CreateCommand();
            if (null != tx)
            {
                cmd.Transaction = (SqlTransaction)tx;
            }
            cmd.CommandText = "DELETE FROM [lanvadex].[groups] WHERE groupname=@groupname";
            cmd.Parameters.AddWithValue("@groupname", groupname);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The existence check and the DELETE run in one batch, so a dbfile without a $t$a table is
        /// a no-op rather than an error. The :s format on a string argument has no effect.
        /// </summary>
        public override void DeletePermissions(string dbfile, string who, string scheme, DbTransaction tx = null)
        {
            var cmd = _conn.CreateCommand();
            if (null != tx)
            {
                cmd.Transaction = (SqlTransaction)tx;
            }
            cmd.CommandText = string.Format("IF object_id('[lanvadex].{0}$t$a', 'U') IS NOT NULL DELETE FROM [lanvadex].[{0:s}$t$a] WHERE [who]=@who AND [scheme]=@scheme", dbfile);
            cmd.Parameters.AddWithValue("@who", who);
            cmd.Parameters.AddWithValue("@scheme", scheme);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Both overloads build Filter objects bound to this database; the second restores one from
        /// a stored id and JSON text.
        /// </summary>
        public override ZFilter GetFilter(string dbfile, AuthenticationSource authSource)
        {
            return new Filter(this, dbfile, authSource);
        }
        public override ZFilter GetFilter(string dbfile, long id, string JSON, AuthenticationSource authSource)
        {
            return new Filter(this, dbfile, id, JSON, authSource);
        }
        /// <summary>
        /// Cache for GetAllFilters(string) that holds the list for one dbfile at a time; a request
        /// for another dbfile replaces it.
        /// </summary>
        private List<ZFilter> _cachedFilters;
        private string _cachedFiltersDbFile;
        /// <summary>
        /// While caching, repeated calls for the same dbfile return the same list instance, so
        /// callers must not change it. Loading passes a null auth source, which returns filter
        /// mappings for every scheme.
        /// </summary>
        public override List<ZFilter> GetAllFilters(string dbfile)
        {
            if (_currentlyCachingHostTables) {
                if (_cachedFilters != null && _cachedFiltersDbFile == dbfile) {
                    return _cachedFilters;
                }
            }

            var filters = GetAllFilters(dbfile, null);

            if (_currentlyCachingHostTables) {
                _cachedFilters = filters;
                _cachedFiltersDbFile = dbfile;
            }

            return filters;
        }
        /// <summary>
        /// Returns an empty list when dbfile is blank or unknown to the primary database. Rows come
        /// one per mapping, ordered by priority and then filter id. Consecutive rows with the same
        /// id build one Filter, and each row adds its who and, if present, its priority. Example:
        /// rows (7, user:a, 1), (7, group:x, 1), (9, anyone, 2) give filter 7 with two entries and
        /// filter 9 with one.
        /// </summary>
        public override List<ZFilter> GetAllFilters(string dbfile, AuthenticationSource authSource)
        {
            List<ZFilter> filters = new List<ZFilter>();

            if (!string.IsNullOrWhiteSpace(dbfile)) {
                if (_primaryDB.DbFileExists(this, dbfile)) {
                    _conn.RunCmd(cmd =>
                    {
                        if (authSource == null) {
                            cmd.CommandText = string.Format("SELECT f.id, f.filter, uf.who, uf.priority, uf.scheme FROM [lanvadex].[{0:s}$t$uf] uf LEFT OUTER JOIN [lanvadex].[{0:s}$t$f] f ON uf.filter = f.id ORDER BY uf.priority ASC, f.id", dbfile);
                        } else {
                            cmd.CommandText = string.Format("SELECT f.id, f.filter, uf.who, uf.priority, uf.scheme FROM [lanvadex].[{0:s}$t$uf] uf LEFT OUTER JOIN [lanvadex].[{0:s}$t$f] f ON uf.filter = f.id WHERE uf.scheme=@scheme OR uf.who='{1:s}'ORDER BY uf.priority ASC, f.id", dbfile, "anyone");
                            // In this branch authSource is set, so the parameter carries its
                            // Scheme; a null Scheme is sent as an empty string. Rows for "anyone"
                            // match regardless of scheme.
                            cmd.Parameters.AddWithValue("@scheme", (object)(authSource == null ? "{\"scheme_type\":\"table\",\"table\":\"users\"}" : authSource.Scheme) ?? string.Empty);
                        }

                        try
                        {
                            using (var reader = cmd.ExecuteReader())
                            {
                                long last_ID = -1;
                                Filter curFilter = null;
                                while (reader.Read())
                                {
                                    long filter_id = (long)reader[0];
                                    string scheme = reader.GetString(4);
                                    if (filter_id != last_ID)
                                    {
                                        last_ID = filter_id;
                                        // With an explicit auth source every filter shares it;
                                        // otherwise each filter gets the source named by the
                                        // scheme on its first row, or null when that scheme is
                                        // empty.
                                        if (authSource != null)
                                        {
                                            curFilter = new Filter(this, dbfile, filter_id, (string)reader[1], authSource);
                                        }
                                        else
                                        {
                                            AuthenticationSource src = null;
                                            if (!string.IsNullOrEmpty(scheme))
                                            {
                                                src = AuthenticationSource.AuthSourceFromScheme(this._primaryDB, dbfile, scheme);
                                            }
                                            curFilter = new Filter(this, dbfile, filter_id, (string)reader[1], src);
                                        }
                                        filters.Add(curFilter);
                                    }
                                    string who = (string)reader[2];
                                    curFilter.AddWithoutMarkingDirty(who);
                                    if (!reader.IsDBNull(3))
                                    {
                                        int priority = (int)reader[3];
                                        curFilter.SetPriorityWithoutMarkingDirty(priority);
                                    }
                                }
                            }
                        }
                        catch (SqlException)
                        { // the filter tables may be missing; that is treated as having no filters
                        }
                    });
                }
            }
            return filters;
        }

        /// <summary>
        /// The cast needs the concrete HostTable type; any other IZHostTable implementation throws
        /// InvalidCastException.
        /// </summary>
        public override ZFilteredTable GetFilteredTable(IZHostTable hostTable)
        {
            return new FilteredTable(this, (HostTable)hostTable);
        }

        public override ZFilteredTable GetFilteredTable(int object_id)
        {
            return new FilteredTable(this, object_id);
        }

        public override ZFilteredTable GetFilteredTable(JsonTextReader reader)
        {
            return new FilteredTable(this, reader);
        }

        public override ZExcludedColumn GetExcludedColumn(int object_id, int column_id, string lanvadexDefaultValue = null)
        {
            return new ExcludedColumn(this, object_id, column_id, lanvadexDefaultValue);
        }

        /// <summary>
        /// Removes the filter's mappings for "anyone" and for the given scheme; the filter
        /// definition in $t$f is not touched here. tx is assigned as given, so null runs outside a
        /// transaction.
        /// </summary>
        public override void DeleteFilter(DbTransaction tx, string dbfile, long ID, string scheme)
        {
            var cmd = _conn.CreateCommand();
            cmd.Transaction = (SqlTransaction)tx;
            cmd.CommandText = string.Format("DELETE FROM [lanvadex].[{0:s}$t$uf] WHERE [filter]=@filter AND ([who]=@who OR [scheme]=@scheme)", dbfile);
            cmd.Parameters.AddWithValue("@filter", ID);
            cmd.Parameters.AddWithValue("@who", "anyone");
            cmd.Parameters.AddWithValue("@scheme", scheme);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Like DeletePermissions, the existence check makes a missing $t$uf table a no-op.
        /// </summary>
        public override void DeleteFilterMappings(string dbfile, string who, string scheme, DbTransaction tx = null)
        {
            var cmd = _conn.CreateCommand();
            if (null != tx)
            {
                cmd.Transaction = (SqlTransaction)tx;
            }
            cmd.CommandText = string.Format("IF object_id('[lanvadex].[{0}$t$uf]', 'U') IS NOT NULL DELETE FROM [lanvadex].[{0:s}$t$uf] WHERE [who]=@who AND [scheme]=@scheme", dbfile);
            cmd.Parameters.AddWithValue("@who", who);
            cmd.Parameters.AddWithValue("@scheme", scheme);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Produces the declared type text, the user type name followed by whatever
        /// HostTable.AppendLengthPrecisionScale derives from the same row.
        /// </summary>
        public override string GetTypeStringFromColDefRow(DataRowView drv)
        {
            var sb = new StringBuilder();
            sb.Append(drv["user_type_name"]);
            HostTable.AppendLengthPrecisionScale(sb, drv.Row);
            return sb.ToString();
        }

        public override ZColumnSpec GetColumnSpec(string name, string typeString, bool nullable, string defaultValue = null, int colid = -1)
        {
            return new ColumnSpec(this.SqlServerConnection, name, typeString, nullable, defaultValue, colid);
        }

        /// <summary>
        /// True when the table has any identity column; SQL Server allows at most one per table, so
        /// a single row answers the question.
        /// </summary>
        public override bool TableHasIpk(long tbl_id)
        {
            var hasIpk = false;
            _conn.RunCmd(cmd => {
                cmd.CommandText = "SELECT is_identity FROM [sys].[columns] WHERE object_id=@tbl_id AND is_identity=1;";
                cmd.Parameters.Add("@tbl_id", SqlDbType.Int);
                cmd.Prepare();
                cmd.Parameters["@tbl_id"].Value = (int)tbl_id;
                using (var reader = this.SqlServerConnection.ExecuteReader(cmd, CommandBehavior.Default)) {
                    if (reader.Read()) {
                        hasIpk = true;
                    }
                }
            });
            return hasIpk;
        }

        /// <summary>
        /// Collects server info messages through a temporary listener while the operation runs. On
        /// an exception, it adds the message of each exception in the InnerException chain,
        /// outermost first, and returns false. The listener is removed in finally. errors stays
        /// null when nothing was collected, and otherwise gets a header chosen by success or
        /// failure plus one tab-indented line per message.
        /// </summary>
        public override bool ExecuteDBOperationAndCaptureMessages( Action theOperation, out string errors )
        {
            var messages = new List<string>();
            SqlInfoMessageEventHandler handler = (sender, args) => messages.Add(args.Message);

            SqlServerConnection.AddInfoListener(handler);
            var result = true;
            try {
                theOperation.Invoke();
            } catch (Exception ex) {
                for(Exception e = ex; e != null; e = e.InnerException) {
                    messages.Add(e.Message);
                }
                result = false;
            } finally {
                SqlServerConnection.RemoveInfoListener(handler);
            }

            errors = null;
            if (messages.Count > 0) {
                if (!result) {
                    errors = "The operation failed. The following messages were sent from SQL Server:\r\n";
                }
                else {
                    errors = "The operation succeeded, but SQL Server sent some messages that may apply.\r\n";
                }
                foreach (var msg in messages) {
                    errors += string.Format("\t{0}\r\n", msg);
                }
            }
            return result;
        }

        /// <summary>
        /// _cachedCmdDatabase and _cachedCmdServer are shared by ColumnIsUnprepared and
        /// GetOutboundForeignKeyDetails; whichever rebuilds its command updates the snapshot for
        /// both.
        /// </summary>
        SqlCommand _cmdColIsUnprepared = null;
        string _cachedCmdDatabase = null;
        string _cachedCmdServer = null;
        /// <summary>
        /// Returns false when column colname exists in lanvadex table dbfile + '$z$old$' +
        /// tableObjid, and true otherwise. Example: sales, 1234 and price look for column price in
        /// [sales$z$old$1234]; finding it gives false. The command is rebuilt when missing or when
        /// the connection's database or server differs from the snapshot. The cache key is
        /// lowercased, so names differing only in case share one entry.
        /// </summary>
        public override bool ColumnIsUnprepared(string dbfilename, int tableObjid, string colname)
        {
            if (_cmdColIsUnprepared == null || 
                this.SqlServerConnection.Database != _cachedCmdDatabase || 
                this.SqlServerConnection.DataSource != _cachedCmdServer) {
                _cachedCmdDatabase = this.SqlServerConnection.Database;
                _cachedCmdServer = this.SqlServerConnection.DataSource;

                _cmdColIsUnprepared = SqlServerConnection.CreateCommand();
                _cmdColIsUnprepared.CommandText = "SELECT CAST(CASE WHEN EXISTS(SELECT * FROM sys.schemas s INNER JOIN sys.tables t ON t.schema_id=s.schema_id INNER JOIN sys.columns c ON t.object_id = c.object_id WHERE s.name='lanvadex' AND t.name=(@dbfile+'$z$old$'+@object_id) AND c.name=@col_name ) THEN 0 ELSE 1 END AS BIT)";
                _cmdColIsUnprepared.Parameters.Add(new SqlParameter("@dbfile", SqlDbType.NVarChar, 128));
                _cmdColIsUnprepared.Parameters.Add(new SqlParameter("@object_id", SqlDbType.NVarChar, 50));
                _cmdColIsUnprepared.Parameters.Add(new SqlParameter("@col_name", SqlDbType.NVarChar, 128));
                _cmdColIsUnprepared.Prepare();
            }
            var hashKey = $"{dbfilename}|{tableObjid.ToString()}|{colname}".ToLower();
            if (_currentlyCachingHostTables && _cachedUnpreparedChecks.ContainsKey(hashKey)) {
                return _cachedUnpreparedChecks[hashKey];
            }

            _cmdColIsUnprepared.Parameters[0].Value = dbfilename;
            _cmdColIsUnprepared.Parameters[1].Value = tableObjid.ToString();
            _cmdColIsUnprepared.Parameters[2].Value = colname;

            var result = (bool)_cmdColIsUnprepared.ExecuteScalar();
            if (_currentlyCachingHostTables) {
                _cachedUnpreparedChecks[hashKey] = result;
            }
            return result;
        }

        SqlCommand _cmdGetOutboundForeignKeyDetails = null;
        /// <summary>
        /// Returns one row per column pair of every enabled foreign key whose parent is this table,
        /// ordered by table name. ColumnCount repeats the number of columns in the key on each of
        /// its rows, so a caller can group a multi-column key. While caching, the stored copy is
        /// returned directly, so changes a caller makes are visible to later hits.
        /// </summary>
        public override DataTable GetOutboundForeignKeyDetails(int tblObjectID)
        {
            if (_currentlyCachingHostTables) {
                if (_cachedOutgoingForeignKeys.ContainsKey(tblObjectID)) {
                    return _cachedOutgoingForeignKeys[tblObjectID];
                }
            }
            
            if (_cmdGetOutboundForeignKeyDetails == null ||
                this.SqlServerConnection.Database != _cachedCmdDatabase ||
                this.SqlServerConnection.DataSource != _cachedCmdServer) {
                _cachedCmdDatabase = this.SqlServerConnection.Database;
                _cachedCmdServer = this.SqlServerConnection.DataSource;
                _cmdGetOutboundForeignKeyDetails = SqlServerConnection.CreateCommand();
                _cmdGetOutboundForeignKeyDetails.CommandText = @"SELECT     [oj].[name] [TableName],     [ac].[name] [ColumnName],     [ac].[is_nullable] [AcceptsNull],     [oj2].[name] [ReferencedTableName],     [oj2].[object_id] [ReferencedTableObjID],     [ac2].[name] [ReferencedColumnName],     [fk].[name] [FKName],     [fk].[object_id] [FKObjectID],     [fk].[is_not_trusted] [IsNotTrusted],     [s].[name] [TableSchema],     [s2].[name] [ReferencedTableSchema],     (SELECT count(*) FROM sys.foreign_key_columns c WHERE c.constraint_object_id = [fk].[object_id]) as ColumnCount FROM     sys.schemas [s],     sys.schemas [s2],     sys.foreign_keys [fk],     sys.foreign_key_columns [fkc],     sys.all_objects [oj],     sys.all_objects [oj2],     sys.all_columns [ac],     sys.all_columns [ac2] WHERE      (       ([oj].[schema_id] = [s].[schema_id]) AND      ([oj].[type] IN ('u')) AND      ([oj].[object_id] = [fk].[parent_object_id]) AND      ([fk].[object_id] = [fkc].[constraint_object_id]) AND      ([fkc].[parent_column_id] = [ac].[column_id]) AND      ([oj].[object_id] = [ac].[object_id]) AND      ([oj2].[object_id] = [ac2].[object_id]) AND      ([oj2].[schema_id] = [s2].[schema_id]) AND      ([fkc].[referenced_object_id] = [oj2].[object_id]) AND      ([fkc].[referenced_column_id] = [ac2].[column_id])     )  AND [fk].[parent_object_id] = @tbl_object_id AND is_disabled = 0    ORDER BY [TableName] ";
                _cmdGetOutboundForeignKeyDetails.Parameters.Add(new SqlParameter("@tbl_object_id", SqlDbType.Int));
                _cmdGetOutboundForeignKeyDetails.Prepare();
            }
            _cmdGetOutboundForeignKeyDetails.Parameters[0].Value = tblObjectID;

            DataTable dt = new DataTable();
            var da = new SqlDataAdapter(_cmdGetOutboundForeignKeyDetails);
            da.Fill(dt);
            if (_currentlyCachingHostTables) {
                // A copy is stored and the filled table disposed, so the cache owns its own
                // DataTable.
                _cachedOutgoingForeignKeys[tblObjectID] = dt.Copy();
                dt.Dispose();
                return _cachedOutgoingForeignKeys[tblObjectID];
            } else {
                return dt;
            }
        }

        /// <summary>
        /// Lists databases whose state is 0 (ONLINE), by name, leaving out master, model, msdb and
        /// tempdb. The query names master.sys.databases explicitly, which is what error 40515 in
        /// GetDatabases rejects.
        /// </summary>
        private List<string> GetDatabaseHelper()
        {
            using (var cmd = _conn.CreateCommand()) {
                cmd.CommandText = "SELECT [name] from master.sys.databases WHERE [state]=0 ORDER BY [name]";
                var lst = new List<string>();
                using (var reader = _conn.ExecuteReader(cmd, CommandBehavior.Default)) {
                    while (reader.Read()) {
                        string s = reader.GetString(0);
                        if (s != "master" && s != "model" && s != "msdb" && s != "tempdb") {
                            lst.Add(reader.GetString(0));
                        }
                    }
                }
                return lst;
            }
        }

        /// <summary>
        /// Same object as Connection, typed as ZSqlServerConn so callers can use its SQL Server
        /// members without a cast.
        /// </summary>
        internal ZSqlServerConn SqlServerConnection
        {
            get
            {
                return _conn;
            }
        }

        /// <summary>
        /// A null default is always accepted. Otherwise the text is encoded as UTF-8 and checked
        /// against the type code and scale by zum_is_defval_legit.
        /// </summary>
        internal static bool IsDefaultValueSupported(MsSqlSystemType systemType, string defaultVal, byte scale)
        {
            if (null == defaultVal) return true;
            return ZDatabase.zum_is_defval_legit(ZDatabase.to_utf8(new UTF8Encoding(), defaultVal), (byte)systemType, scale);
        }

        /// <summary>
        /// DBNull is rejected with an exception; any other numeric value is converted to a byte
        /// type code, and out-of-range values fail in Convert.ToByte.
        /// </summary>
        internal static bool IsTypeLiteralQuoted(object type)
        {
            if (type == DBNull.Value) throw new Exception("invalid type");
            return IsTypeLiteralQuoted((MsSqlSystemType)Convert.ToByte(type));
        }

        /// <summary>
        /// True for character, text, binary, date/time and uniqueidentifier types, whose literals
        /// need quotes; numeric and every other type return false.
        /// </summary>
        internal static bool IsTypeLiteralQuoted(MsSqlSystemType t)
        {
            switch (t)
            {
                case MsSqlSystemType.text:
                case MsSqlSystemType.uniqueidentifier:
                case MsSqlSystemType.date:
                case MsSqlSystemType.time:
                case MsSqlSystemType.datetime2:
                case MsSqlSystemType.datetimeoffset:
                case MsSqlSystemType.smalldatetime:
                case MsSqlSystemType.datetime:
                case MsSqlSystemType.ntext:
                case MsSqlSystemType.varbinary:
                case MsSqlSystemType.varchar:
                case MsSqlSystemType.binary:
                case MsSqlSystemType.sql_char:
                case MsSqlSystemType.nvarchar:
                case MsSqlSystemType.nchar:
                    return true;
            }
            return false;
        }

        internal static void GetMsSqlTypeDetails(object type, int user_type_id, out bool uses_length, out bool uses_max_length, out bool uses_precision, out bool uses_scale, out bool double_byte, out bool literal_is_quoted )
        {
            if (type == DBNull.Value) throw new Exception("invalid type");
            GetMsSqlTypeDetails((MsSqlSystemType)Convert.ToByte(type), user_type_id, out uses_length, out uses_max_length, out uses_precision, out uses_scale, out double_byte, out literal_is_quoted);
        }

        /// <summary>
        /// Alias and CLR types return right after literal_is_quoted is set, with every other flag
        /// false. Built-in types set their flags by kind: nvarchar sets length, max length and
        /// double-byte; decimal and numeric set precision and scale; time types set scale. Types
        /// listed in the empty case leave all flags false, and any type not listed throws.
        /// </summary>
        internal static void GetMsSqlTypeDetails(MsSqlSystemType t, int user_type_id, out bool uses_length, out bool uses_max_length, out bool uses_precision, out bool uses_scale, out bool double_byte, out bool literal_is_quoted)
        {
            uses_length = false;
            uses_max_length = false;
            uses_precision = false;
            uses_scale = false;
            double_byte = false;
            literal_is_quoted = IsTypeLiteralQuoted(t);
            if (user_type_id != (byte)t) return; // "user_type_id" will not match "system_type_id" when it is a "user-defined type (CLR) or alias type"
            switch (t)
            {
                case MsSqlSystemType.ntext:
                    double_byte = true;
                    break;

                case MsSqlSystemType.binary: //expects explicit size
                case MsSqlSystemType.sql_char: //expects explicit size
                    uses_length = true;
                    break;

                case MsSqlSystemType.nchar: //expects explicit size
                    uses_length = true;
                    double_byte = true;
                    break;

                case MsSqlSystemType.varbinary: //expects explicit size
                case MsSqlSystemType.varchar: //expects explicit size
                    uses_length = true;
                    uses_max_length = true;
                    break;

                case MsSqlSystemType.nvarchar: //expects explicit size
                    uses_length = true;
                    uses_max_length = true;
                    double_byte = true;
                    break;

                case MsSqlSystemType.sql_float:
                    uses_precision = true;
                    break;

                case MsSqlSystemType.time:
                case MsSqlSystemType.datetime2:
                case MsSqlSystemType.datetimeoffset:
                    uses_scale = true;
                    break;

                case MsSqlSystemType.sql_decimal:
                case MsSqlSystemType.numeric:
                    uses_precision = true;
                    uses_scale = true;
                    break;

                case MsSqlSystemType.image:
                case MsSqlSystemType.text:
                case MsSqlSystemType.uniqueidentifier:
                case MsSqlSystemType.date:
                case MsSqlSystemType.tinyint:
                case MsSqlSystemType.smallint:
                case MsSqlSystemType.sql_int:
                case MsSqlSystemType.smalldatetime:
                case MsSqlSystemType.real:
                case MsSqlSystemType.money:
                case MsSqlSystemType.datetime:
                case MsSqlSystemType.sql_variant:
                case MsSqlSystemType.bit:
                case MsSqlSystemType.smallmoney:
                case MsSqlSystemType.bigint:
                case MsSqlSystemType.timestamp:
                case MsSqlSystemType.hierarchyid:
                case MsSqlSystemType.xml:
                    {
                    }
                    break;

                default: throw new Exception("Unknown type: " + t.ToString());
            }
        }

        /// <summary>
        /// String and binary types default to length 1, float to precision 53, and every other type
        /// to all zeros.
        /// </summary>
        internal static void GetPrecisionScaleLenDefaults(MsSqlSystemType t, out int precision, out int scale, out int len)
        //for exclusion rules
        {
            switch (t)
            {
                case MsSqlSystemType.varchar:
                case MsSqlSystemType.varbinary:
                case MsSqlSystemType.binary:
                case MsSqlSystemType.sql_char:
                case MsSqlSystemType.nvarchar:
                case MsSqlSystemType.nchar:
                    {
                        precision = 0; scale = 0; len = 1;
                    }
                    break;
                case MsSqlSystemType.sql_float:
                    {
                        precision = 53; scale = 0; len = 0;
                    }
                    break;
                default:
                    {
                        precision = 0; scale = 0; len = 0;
                    }
                    break;
            }
        }

        /// <summary>
        /// When the connection is open, the server version string is compared with "11.0" using
        /// string comparison. Example: "15.00.2000" is not less, so the token becomes "WITH RESULT
        /// SETS NONE". If the connection is closed or the test fails, the token is replaced with an
        /// empty string.
        /// </summary>
        internal void ReplaceResultSetsNone(StringBuilder tokenized)
        {
            string result_sets = "";
            if (_conn != null && _conn.State == ConnectionState.Open && string.Compare(_conn.ServerVersion, "11.0") >= 0) {
                result_sets = "WITH RESULT SETS NONE";
            }
            tokenized.Replace("{{RESULT_SETS_NONE}}", result_sets);
        }

        /// <summary>
        /// {{DBFILE}} is replaced before the two script files are inlined, so any {{DBFILE}} inside
        /// them stays as written. {{RESULT_SETS_NONE}} inside them is still replaced, because that
        /// step runs last. Both files are read on every call.
        /// </summary>
        private string ReplaceTokens(StringBuilder tokenized, string dbFileName)
        {
            tokenized.Replace("{{DBFILE}}", dbFileName);
            tokenized.Replace("{{CHECK_SQL_VERSION}}", System.IO.File.ReadAllText(System.IO.Path.Combine(SqlScriptDirName, "check-server-version.sql")));
            tokenized.Replace("{{SETUP_SECONDARY_DB}}", System.IO.File.ReadAllText(System.IO.Path.Combine(SqlScriptDirName, "setup-secondary-db.sql")));
            this.ReplaceResultSetsNone(tokenized);
            return tokenized.ToString();
        }

        /// <summary>
        /// Lists every type in sys.types, user-defined ones included, with its base system_type_id.
        /// </summary>
        public DataTable GetTypes()
        {
            var cmd = this._conn.CreateCommand();
            cmd.CommandText = "SELECT [name], system_type_id FROM sys.types";

            var da = new SqlDataAdapter(cmd);
            var dt = new DataTable();
            da.Fill(dt);

            return dt;
        }

        //===================== rollback/recovery settings =========================
        public override bool GetRollbackDataReportingAllowed(string dbfile, string scheme)
        {
            SqlCommand cmd = this.SqlServerConnection.CreateCommand();
            cmd.CommandText = string.Format("SELECT result FROM [lanvadex].[{0}{1}] WHERE scheme=@scheme AND who='{2}' AND tbl_id IS NULL AND op='{3}'", dbfile, "$t$a", "any_authenticated_user", "report_rollback_data");
            cmd.Parameters.Add("@scheme", SqlDbType.NVarChar, 300);
            cmd.Parameters["@scheme"].Value = scheme;
            cmd.Prepare();
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    if (rdr.GetString(0) == "allow")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same lookup as above for op recover_rollback_data: the first row's "allow" gives true,
        /// and any other value or no row gives false.
        /// </summary>
        public override bool GetRollbackDataRecoveryAllowed(string dbfile, string scheme)
        {
            SqlCommand cmd = this.SqlServerConnection.CreateCommand();
            cmd.CommandText = string.Format("SELECT result FROM [lanvadex].[{0}{1}] WHERE scheme=@scheme AND who='{2}' AND tbl_id IS NULL AND op='{3}'", dbfile, "$t$a", "any_authenticated_user", "recover_rollback_data");
            cmd.Parameters.Add("@scheme", SqlDbType.NVarChar, 300);
            cmd.Parameters["@scheme"].Value = scheme;
            cmd.Prepare();
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    if (rdr.GetString(0) == "allow")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the action stored for the rollback-recovery-error situation and casts it to
        /// ConflictAction; when no row exists, ACTION_REJECT is returned.
        /// </summary>
        public override ZConflictResolution.ConflictAction GetRuleForRollbackRecoveryFailures(string dbfile)
        {
            SqlCommand cmd = this.SqlServerConnection.CreateCommand();
            cmd.CommandText = string.Format("SELECT act FROM [lanvadex].[{0}$t$rules] WHERE sit={1}", dbfile, (int)LanvadexClient.SituationRule.ON_ROLLBACK_RECOVERY_ERROR);
            cmd.Prepare();
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    return (ZConflictResolution.ConflictAction)rdr.GetInt32(0);
                }
            }
            return ZConflictResolution.ConflictAction.ACTION_REJECT;
        }

        /// <summary>
        /// Returns the stored act value for the salvage-retention situation; int.MinValue means no
        /// row exists, so callers must test for it before treating the value as a day count.
        /// </summary>
        public override int GetDaysLimitRuleForSalvageData(string dbfile)
        {
            SqlCommand cmd = this.SqlServerConnection.CreateCommand();
            cmd.CommandText = string.Format("SELECT act FROM [lanvadex].[{0}$t$rules] WHERE sit={1}", dbfile, (int)LanvadexClient.SituationRule.ON_SALVAGE_RECENT_TX_RETENTION_EXCEEDED_LIMIT);
            cmd.Prepare();
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    return rdr.GetInt32(0);
                }
            }
            return int.MinValue;
        }

        /// <summary>
        /// Updates the matching row first and inserts one only if the update touched no rows, so an
        /// existing entry is changed rather than duplicated. The stored result is "allow" or
        /// "deny".
        /// </summary>
        public override void SetRollbackDataReportingAllowed(string dbfile, string scheme, string who, bool allowed)
        {
            SqlCommand cmd = this.SqlServerConnection.CreateCommand();
            cmd.CommandText = string.Format("UPDATE [lanvadex].[{0}{1}] SET result = @result WHERE scheme=@scheme AND who=@who AND tbl_id IS NULL AND op='{2}'", dbfile, "$t$a", "report_rollback_data");
            cmd.Parameters.Add("@result", SqlDbType.NVarChar, 6); // allow or deny
            cmd.Parameters.Add("@scheme", SqlDbType.NVarChar, 300);
            cmd.Parameters.Add("@who", SqlDbType.NVarChar, 100);
            cmd.Prepare();
            cmd.Parameters["@result"].Value = allowed ? "allow" : "deny";
            cmd.Parameters["@scheme"].Value = scheme;
            cmd.Parameters["@who"].Value = who;
            if (0 == cmd.ExecuteNonQuery())
            {
                cmd = this.SqlServerConnection.CreateCommand();
                cmd.CommandText = string.Format("INSERT INTO [lanvadex].[{0}{1}] (scheme, who, tbl_id, op, result) VALUES (@scheme, @who, NULL, '{2}', @result)", dbfile, "$t$a", "report_rollback_data");
                cmd.Parameters.Add("@scheme", SqlDbType.NVarChar, 300);
                cmd.Parameters.Add("@who", SqlDbType.NVarChar, 100);
                cmd.Parameters.Add("@result", SqlDbType.NVarChar, 6); // allow or deny
                cmd.Prepare();
                cmd.Parameters["@scheme"].Value = scheme;
                cmd.Parameters["@who"].Value = who;
                cmd.Parameters["@result"].Value = allowed ? "allow" : "deny";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same update-then-insert pattern as SetRollbackDataReportingAllowed, for op
        /// recover_rollback_data.
        /// </summary>
        public override void SetRollbackDataRecoveryAllowed(string dbfile, string scheme, string who, bool allowed)
        {
            SqlCommand cmd = this.SqlServerConnection.CreateCommand();
            cmd.CommandText = string.Format("UPDATE [lanvadex].[{0}{1}] SET result = @result WHERE scheme=@scheme AND who=@who AND tbl_id IS NULL AND op='{2}'", dbfile, "$t$a", "recover_rollback_data");
            cmd.Parameters.Add("@result", SqlDbType.NVarChar, 6); // allow or deny
            cmd.Parameters.Add("@scheme", SqlDbType.NVarChar, 300);
            cmd.Parameters.Add("@who", SqlDbType.NVarChar, 100);
            cmd.Prepare();
            cmd.Parameters["@result"].Value = allowed ? "allow" : "deny";
            cmd.Parameters["@scheme"].Value = scheme;
            cmd.Parameters["@who"].Value = who;
            if (0 == cmd.ExecuteNonQuery())
            {
                cmd = this.SqlServerConnection.CreateCommand();
                cmd.CommandText = string.Format("INSERT INTO [lanvadex].[{0}{1}] (scheme, who, tbl_id, op, result) VALUES (@scheme, @who, NULL, '{2}', @result)", dbfile, "$t$a", "recover_rollback_data");
                cmd.Parameters.Add("@scheme", SqlDbType.NVarChar, 300);
                cmd.Parameters.Add("@who", SqlDbType.NVarChar, 100);
                cmd.Parameters.Add("@result", SqlDbType.NVarChar, 6); // allow or deny
                cmd.Prepare();
                cmd.Parameters["@scheme"].Value = scheme;
                cmd.Parameters["@who"].Value = who;
                cmd.Parameters["@result"].Value = allowed ? "allow" : "deny";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only ACTION_IGNORE is stored as itself; every other action is stored as ACTION_REJECT.
        /// Like the other setters, it inserts only when the update matched no row.
        /// </summary>
        public override void SetRuleForRollbackRecoveryFailures(string dbfile, ZConflictResolution.ConflictAction action)
        {
            SqlCommand cmd = this.SqlServerConnection.CreateCommand();
            cmd.CommandText = string.Format("UPDATE [lanvadex].[{0}$t$rules] SET act=@act WHERE sit={1}", dbfile, (int)LanvadexClient.SituationRule.ON_ROLLBACK_RECOVERY_ERROR);
            cmd.Parameters.Add("@act", SqlDbType.Int);
            cmd.Prepare();
            if (action == ZConflictResolution.ConflictAction.ACTION_IGNORE)
            {
                cmd.Parameters["@act"].Value = (int)ZConflictResolution.ConflictAction.ACTION_IGNORE;
            }
            else
            {
                cmd.Parameters["@act"].Value = (int)ZConflictResolution.ConflictAction.ACTION_REJECT;
            }
            if (0 == cmd.ExecuteNonQuery())
            {
                cmd = this.SqlServerConnection.CreateCommand();
                cmd.CommandText = string.Format("INSERT INTO [lanvadex].[{0}$t$rules] (sit, act) VALUES ({1}, @act);", dbfile, (int)LanvadexClient.SituationRule.ON_ROLLBACK_RECOVERY_ERROR);
                cmd.Parameters.Add("@act", SqlDbType.Int);
                cmd.Prepare();
                if (action == ZConflictResolution.ConflictAction.ACTION_IGNORE)
                {
                    cmd.Parameters["@act"].Value = (int)ZConflictResolution.ConflictAction.ACTION_IGNORE;
                }
                else
                {
                    cmd.Parameters["@act"].Value = (int)ZConflictResolution.ConflictAction.ACTION_REJECT;
                }
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Stores days unchanged in act for the salvage-retention situation, updating the existing
        /// row or inserting when none exists.
        /// </summary>
        public override void SetDaysLimitRuleForSalvageData(string dbfile, int days)
        {
            SqlCommand cmd = this.SqlServerConnection.CreateCommand();
            cmd.CommandText = string.Format("UPDATE [lanvadex].[{0}$t$rules] SET act=@act WHERE sit={1}", dbfile, (int)LanvadexClient.SituationRule.ON_SALVAGE_RECENT_TX_RETENTION_EXCEEDED_LIMIT);
            cmd.Parameters.Add("@act", SqlDbType.Int);
            cmd.Prepare();
            cmd.Parameters["@act"].Value = days;
            if (0 == cmd.ExecuteNonQuery())
            {
                cmd = this.SqlServerConnection.CreateCommand();
                cmd.CommandText = string.Format("INSERT INTO [lanvadex].[{0}$t$rules] (sit, act) VALUES ({1}, @act);", dbfile, (int)LanvadexClient.SituationRule.ON_SALVAGE_RECENT_TX_RETENTION_EXCEEDED_LIMIT);
                cmd.Parameters.Add("@act", SqlDbType.Int);
                cmd.Prepare();
                cmd.Parameters["@act"].Value = days;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// rule stays null when dbfile is empty or the situation has no row. NULL txid, generation,
        /// i or extra leave those properties at their defaults.
        /// </summary>
        public override void GetDBFileRule(string dbfile, int situation, out DrasanexDBFileRule rule)
        {
            rule = null;
            if (!string.IsNullOrEmpty(dbfile)) {
                using (var cmd = this._conn.CreateCommand()) {
                    cmd.CommandText = string.Format("SELECT [act],[txid],[generation],[i],[extra] FROM [lanvadex].[{0}$t$rules] WHERE sit=@sit;", dbfile);
                    cmd.Parameters.AddWithValue("@sit", situation);
                    using (var reader = this._conn.ExecuteReader(cmd, CommandBehavior.SingleResult | CommandBehavior.SingleRow)) {
                        if (reader.Read()) {
                            rule = new DrasanexDBFileRule()
                            {
                                Situation = situation,
                                Action = reader.GetInt32(0),
                            };
                            if (!reader.IsDBNull(1)) {
                                rule.TxID = reader.GetInt64(1);
                            }
                            if (!reader.IsDBNull(2)) {
                                rule.Generation = reader.GetInt64(2);
                            }
                            if (!reader.IsDBNull(3)) {
                                rule.I = reader.GetInt64(3);
                            }
                            if (!reader.IsDBNull(4)) {
                                rule.Extra = reader.GetString(4);
                            }
                        }
                    }
                }
            }
        }

        public override void SetDBFileRule(object ctx, string dbfile, DrasanexDBFileRule rule)
        {
            if (null != rule) {
                var situationParam = new SqlParameter("@sit", SqlDbType.Int);
                situationParam.Value = rule.Situation;

                var actionParam = new SqlParameter("@act", SqlDbType.Int);
                actionParam.Value = rule.Action;

                var setTxIDClause = string.Empty;
                var insTxIDField = string.Empty;
                SqlParameter txIDParam = null;
                if (0 != rule.TxID) {
                    insTxIDField = ", [txid]";
                    setTxIDClause = string.Format("{0} = @txid", insTxIDField);
                    txIDParam = new SqlParameter("@txid", SqlDbType.BigInt);
                    if (rule.TxID > 0) {
                        txIDParam.Value = rule.TxID;
                    }
                    else {
                        txIDParam.Value = DBNull.Value;
                    }
                }

                var setGenerationClause = string.Empty;
                var insGenerationField = string.Empty;
                SqlParameter generationParam = null;
                if (0 != rule.Generation) {
                    insGenerationField = ", [generation]";
                    setGenerationClause = string.Format("{0} = @gen", insGenerationField);
                    generationParam = new SqlParameter("@gen", SqlDbType.BigInt);
                    if (rule.Generation > 0) {
                        generationParam.Value = rule.Generation;
                    }
                    else {
                        generationParam.Value = DBNull.Value;
                    }
                }

                var setIClause = string.Empty;
                var insIField = string.Empty;
                SqlParameter iParam = null;
                if (0 != rule.I) {
                    insIField = ", [i]";
                    setIClause = string.Format("{0} = @i", insIField);
                    iParam = new SqlParameter("@i", SqlDbType.BigInt);
                    if (rule.I > 0) {
                        iParam.Value = rule.I;
                    }
                    else {
                        iParam.Value = DBNull.Value;
                    }
                }

                var extraParam = new SqlParameter("@ex", SqlDbType.NVarChar, -1); // MAX
                if (null != rule.Extra) {
                    extraParam.Value = rule.Extra;
                }
                else {
                    extraParam.Value = DBNull.Value;
                }
 
                using (var cmd = _conn.CreateCommand())
                {
                    cmd.CommandText = string.Format("UPDATE [lanvadex].[{0}$t$rules] SET [act] = @act{1}{2}{3}, [extra]=@ex WHERE sit = @sit; IF (@@ROWCOUNT = 0) INSERT INTO [lanvadex].[{0}$t$rules] ([sit], [act]{4}{5}{6}, extra) VALUES (@sit, @act{7}{8}{9}, @ex);",
                        dbfile,
                        setTxIDClause,
                        setGenerationClause,
                        setIClause,
                        insTxIDField,
                        insGenerationField,
                        insIField,
                        txIDParam != null ? string.Format(", {0}", txIDParam.ParameterName) : string.Empty,
                        generationParam != null ? string.Format(", {0}", generationParam.ParameterName) : string.Empty,
                        iParam != null ? string.Format(", {0}", iParam.ParameterName) : string.Empty);

                    // ctx must be a SqlTransaction or null; anything else fails the cast.
                    cmd.Transaction = (SqlTransaction)ctx;
                    cmd.Parameters.Add(actionParam);
                    if (txIDParam != null){
                        cmd.Parameters.Add(txIDParam);
                    }
                    if (generationParam != null){
                        cmd.Parameters.Add(generationParam);
                    }
                    if (iParam != null){
                        cmd.Parameters.Add(iParam);
                    }
                    cmd.Parameters.Add(extraParam);
                    cmd.Parameters.Add(situationParam);
                    cmd.ExecuteNonQuery();
                }
	        }
        }

        /// <summary>
        /// Deletes the rule for one situation within the given transaction; an empty dbfile skips
        /// the call entirely.
        /// </summary>
        public override void DeleteDBFileRule(object ctx, string dbfile, int situation)
        {
            if (!string.IsNullOrEmpty(dbfile))
            {
                using (var cmd = this._conn.CreateCommand())
                {
                    cmd.CommandText = string.Format("DELETE FROM [lanvadex].[{0}$t$rules] WHERE [sit]=@sit;", dbfile);
                    cmd.Transaction = (SqlTransaction)ctx;
                    cmd.Parameters.AddWithValue("@sit", situation);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Loads every key/value pair from the dbfile's $z$properties with Dictionary.Add, so a
        /// repeated key throws. It then adds the timestamp of the lowest generation in $t$gen, as
        /// DateTime ticks, under PROPERTY_MIN_GENERATION_DATE_AS_TICKS; that key must therefore not
        /// also be stored in the table.
        /// </summary>
        public override void GetDBFileProperties(string dbfile, out Dictionary<string, string> properties)
        {
            properties = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(dbfile))
            {
                using (var cmd = this._conn.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT [key], [value] FROM [lanvadex].[{0}$z$properties];", dbfile);
                    using (var reader = this._conn.ExecuteReader(cmd, CommandBehavior.SingleResult | CommandBehavior.SequentialAccess))
                    {
                        while (reader.Read())
                        {
                            properties.Add(reader.GetString(0), reader.GetString(1));
                        }
                    }
                }
                using (var cmd = this._conn.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT [ts] FROM [lanvadex].[{0}$t$gen] WHERE (generation = (SELECT MIN(generation) FROM [lanvadex].[{0}$t$gen]));", dbfile);
                    using (var reader = this._conn.ExecuteReader(cmd, CommandBehavior.SingleResult | CommandBehavior.SingleRow))
                    {
                        if (reader.Read() && !reader.IsDBNull(0))
                        {
                            properties.Add(DrasanexDefines.PROPERTY_MIN_GENERATION_DATE_AS_TICKS, reader.GetDateTime(0).Ticks.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The cutoff is the current date minus days_expired, truncated to a date; for 30 it is 30
        /// days before today. The value, the dbfile and the purge flag go to lanvadex.PurgeDBFile,
        /// and the rows-affected count reported by the server is returned. An empty dbfile returns
        /// -1 without a call, and cancellation goes through cancellationToken.
        /// </summary>
        public override async Task<int> PurgeDBFileHistoryAsync(object ctx, string dbfile, int days_expired, bool hardcutoff_purge, CancellationToken cancellationToken)
        {
            var result = -1;
            if (!string.IsNullOrEmpty(dbfile)) {
                using (var cmd = _conn.CreateCommand()) {
                    cmd.Transaction = (SqlTransaction)ctx;
                    cmd.CommandTimeout = 0; //no timeout
                    cmd.CommandText = "DECLARE @t date; SET @t = DATEADD(day, -1 * @days_expired, CURRENT_TIMESTAMP); EXEC [lanvadex].[PurgeDBFile] @dbfile, @t, @purge_history;";
                    cmd.Parameters.AddWithValue("@days_expired", days_expired);
                    var pdbfileParam = new SqlParameter("@dbfile", SqlDbType.NVarChar, 128);
                    pdbfileParam.Value = dbfile;
                    cmd.Parameters.Add(pdbfileParam);
                    cmd.Parameters.AddWithValue("@purge_history", hardcutoff_purge);
                    result = await cmd.ExecuteNonQueryAsync(cancellationToken);
                }
            }
            return result;
        }

    }
}
#pragma warning restore CA1416
