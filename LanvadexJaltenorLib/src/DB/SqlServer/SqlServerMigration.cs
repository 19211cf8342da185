/*
 * Copies one DB file setup from a source SQL Server to a target. Migrate checks the file names
 * first, then creates and registers the file on the target, prepares its tables, and copies
 * permissions, filters, conflict and DB file rules and, if asked, users. The order matters because
 * PrepareTables fills _tableMap and _columnMaps, which every later step uses to turn source object
 * and column ids into the target's. Rows that point at tables not prepared on the target are
 * skipped. Problems that don't stop the run go to Warnings. Any exception ends the run with its
 * message in Errors, and nothing already created on the target is removed here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;

namespace Lanvadex.JaltenorLib.DB.SqlServer
{
	/// <summary>
	/// Copies a DB file setup, and optionally its users, from a source to a target SQL Server.
	/// Tables are matched by schema and name, so every object id the setup stores is mapped to the
	/// target's.
	/// </summary>
	internal class SqlServerMigration : ZMigration
	{
		private readonly ZPrimaryDatabase _sourcePrimary;
		private readonly ZPrimaryDatabase _targetPrimary;
		private readonly SqlServerDatabase _source;
		private readonly SqlServerDatabase _target;
		private readonly string _dbfile;
		/// <summary>
		/// Set to the source file name when no target name is given.
		/// </summary>
		private readonly string _targetDbfile;
		private readonly List<string> _warnings = new List<string>();
		private readonly List<string> _errors = new List<string>();
		/// <summary>
		/// Maps a source table's object id to the target's, and holds only tables prepared on the
		/// target.
		/// </summary>
		private readonly Dictionary<int, int> _tableMap = new Dictionary<int, int>();
		/// <summary>
		/// For each prepared source table, its column ids mapped to the target's by column name.
		/// </summary>
		private readonly Dictionary<int, Dictionary<int, int>> _columnMaps = new Dictionary<int, Dictionary<int, int>>();

		internal SqlServerMigration(ZPrimaryDatabase sourcePrimary, ZDatabase sourceDB, ZPrimaryDatabase targetPrimary, ZDatabase targetDB, string dbfilename, string targetDBFilename)
		{
			_sourcePrimary = sourcePrimary;
			_targetPrimary = targetPrimary;
			// Both databases must be SqlServerDatabase; any other type makes the cast throw.
			_source = (SqlServerDatabase)sourceDB;
			_target = (SqlServerDatabase)targetDB;
			_dbfile = dbfilename;
			_targetDbfile = targetDBFilename ?? dbfilename;
		}

		public override List<string> Warnings { get { return _warnings; } }
		public override List<string> Errors { get { return _errors; } }
		public override bool MigrateUsers { get; set; }
		public override bool FuzzPasswords { get; set; }

		/// <summary>
		/// The DB files whose user tables the source's scheme points to.
		/// </summary>
		public override List<string> AuthDBFiles
		{
			get { return AuthSources().Select(a => a.UserDBFile).Distinct().ToList(); }
		}

		public override List<string> AuthTables
		{
			// Holds each user table and each group table once.
			get { return AuthSources().SelectMany(a => new[] { a.UserTable, a.GroupTable }).Distinct().ToList(); }
		}

		/// <summary>
		/// Returns at most one source. With no default scheme, the DB file itself is used as a
		/// database source; a scheme that resolves to a non-database source gives an empty list, so
		/// no users are copied.
		/// </summary>
		private List<DatabaseAuthSource> AuthSources()
		{
			var list = new List<DatabaseAuthSource>();
			string scheme = _sourcePrimary.GetDefaultScheme(_dbfile);
			var src = string.IsNullOrEmpty(scheme)
				? new DatabaseAuthSource(_dbfile, _source, _dbfile, null)
				: AuthenticationSource.AuthSourceFromScheme(_sourcePrimary, _dbfile, scheme);
			if (src is DatabaseAuthSource da)
			{
				list.Add(da);
			}
			return list;
		}

		public override bool Migrate()
		{
			// Cleared so that Migrate can be run again on the same object.
			_errors.Clear();
			_warnings.Clear();
			// These checks run before anything is created, so a failure here leaves the target
			// untouched.
			if (!Util.ValidateDBFileName(_targetDbfile, out string reason))
			{
				_errors.Add(string.Format("The DB file name \"{0}\" is not valid: {1}.", _targetDbfile, reason));
				return false;
			}
			if (!_sourcePrimary.DbFileExists(null, _dbfile))
			{
				_errors.Add(string.Format("The DB file \"{0}\" does not exist in the source.", _dbfile));
				return false;
			}
			if (_targetPrimary.DbFileExists(null, _targetDbfile))
			{
				_errors.Add(string.Format("The DB file \"{0}\" already exists in the target.", _targetDbfile));
				return false;
			}

			try
			{
				ProgressUpdate(string.Format("Creating the DB file \"{0}\"", _targetDbfile));
				_target.ExecuteBatchSql(_target.GetCreateDbFileSqlScript(_targetDbfile));
				// The file is registered in the target primary with the source's default scheme.
				_targetPrimary.SaveDBFile(_targetDbfile, _target.DataSource, _target.Database, TargetConnectString(), _sourcePrimary.GetDefaultScheme(_dbfile));

				PrepareTables();
				CopyPermissions();
				CopyFilters();
				CopyRules();
				if (MigrateUsers)
				{
					CopyUsers();
				}
				ProgressUpdate("Migration complete");
			}
			catch (Exception ex)
			{
				_errors.Add(ex.Message);
			}
			return _errors.Count == 0;
		}

		/// <summary>
		/// None when the file lives in the target primary's database, "zssdb:" and the database on
		/// the same server, else the target's own connection string.
		/// </summary>
		private string TargetConnectString()
		{
			if (_targetPrimary.SameDatabase(_target)) return null;
			return _targetPrimary.SameHost(_target) ? "zssdb:" + _target.Database : _target.ConnectionString;
		}

		/// <summary>
		/// A table can be prepared only after the tables it refers to, so the tables left are gone
		/// over again for as long as a pass prepares one.
		/// </summary>
		private void PrepareTables()
		{
			// Source tables are matched on the target by full name; a missing one is only a
			// warning.
			var left = new List<KeyValuePair<DataRow, IZHostTable>>();
			foreach (DataRow r in _source.GetPreparedTables(_dbfile).Rows)
			{
				try
				{
					left.Add(new KeyValuePair<DataRow, IZHostTable>(r, _target.GetHostTable((string)r["fullname"])));
				}
				catch (DrasanexManagerException)
				{
					_warnings.Add(string.Format("The table {0} does not exist in the target.", r["fullname"]));
				}
			}
			var whyNots = new Dictionary<DataRow, List<string>>();
			bool preparedOne = true;
			// The loop stops when a whole pass prepares nothing. For example, if A refers to B,
			// the first pass prepares only B, the second prepares A, and the third finds nothing
			// to do.
			while (preparedOne)
			{
				preparedOne = false;
				// Loops over a copy so that finished pairs can be removed from left.
				foreach (var pair in left.ToList())
				{
					DataRow r = pair.Key;
					IZHostTable table = pair.Value;
					if (!table.CanBePrepared(_targetDbfile, out List<string> whyNot))
					{
						whyNots[r] = whyNot;
						continue;
					}
					ProgressUpdate(string.Format("Preparing {0}", r["fullname"]));
					_target.ExecuteBatchSql(table.GetPrepareSqlScript(_targetDbfile));
					// Both maps are filled together, so every table in _tableMap also has a column
					// map.
					_tableMap[(int)r["object_id"]] = table.ObjectId;
					var source = _source.GetHostTable((int)r["object_id"]);
					_columnMaps[source.ObjectId] = ColumnMap(source, table);
					StopColumnsNotSynced(source, table.ObjectId);
					left.Remove(pair);
					preparedOne = true;
				}
			}
			foreach (var pair in left)
			{
				// Each reason comes from the last pass that rejected the table.
				_warnings.Add(string.Format("The table {0} can't be prepared: {1}", pair.Key["fullname"], string.Join(" ", whyNots[pair.Key])));
			}
		}

		/// <summary>
		/// The columns that the source had stopped syncing are stopped in the target too.
		/// </summary>
		private void StopColumnsNotSynced(IZHostTable sourceTable, int targetTable)
		{
			// Loaded again after its prepare script ran, so its prepared state is read anew.
			var target = _target.GetHostTable(targetTable);
			var notSynced = new HashSet<string>(target.UnpreparedColumns.Rows.Cast<DataRow>().Select(c => (string)c["column_name"]), StringComparer.OrdinalIgnoreCase);
			foreach (DataRow c in sourceTable.UnpreparedColumns.Rows)
			{
				string column = (string)c["column_name"];
				// Columns already unsynced on the target are skipped; a failure to stop one
				// becomes a warning.
				if (!notSynced.Contains(column) && !target.StopSyncingColumn(column, out string errors))
				{
					_warnings.Add(string.Format("The column {0} of {1} can't be stopped syncing: {2}", column, target.Name, errors));
				}
			}
		}

		private object MapTable(object tblId)
		{
			// DBNull stays DBNull and is copied. A mapped id is replaced by the target's. Null
			// means the table wasn't prepared, and callers skip such a row.
			return tblId == DBNull.Value ? DBNull.Value : _tableMap.TryGetValue((int)tblId, out int id) ? (object)id : null;
		}

		private DataTable Select(SqlServerDatabase db, string sql)
		{
			var dt = new DataTable();
			db.SqlServerConnection.RunCmd(cmd =>
			{
				cmd.CommandText = sql;
				new SqlDataAdapter(cmd).Fill(dt);
			});
			return dt;
		}

		private void CopyPermissions()
		{
			ProgressUpdate("Copying permissions");
			var cmd = _target.SqlServerConnection.CreateCommand();
			// One command is reused and its parameters are cleared for each row.
			cmd.CommandText = string.Format("INSERT INTO [lanvadex].[{0}$t$a] ([who], [scheme], [tbl_id], [op], [result], [priority]) VALUES (@who, @scheme, @tbl_id, @op, @result, @priority)", _targetDbfile);
			foreach (DataRow r in Select(_source, string.Format("SELECT [who], [scheme], [tbl_id], [op], [result], [priority] FROM [lanvadex].[{0}$t$a]", _dbfile)).Rows)
			{
				object tbl = MapTable(r["tbl_id"]);
				if (tbl == null) continue;
				cmd.Parameters.Clear();
				cmd.Parameters.AddWithValue("@who", r["who"]);
				cmd.Parameters.AddWithValue("@scheme", r["scheme"]);
				cmd.Parameters.AddWithValue("@tbl_id", tbl);
				cmd.Parameters.AddWithValue("@op", r["op"]);
				cmd.Parameters.AddWithValue("@result", r["result"]);
				cmd.Parameters.AddWithValue("@priority", r["priority"]);
				_target.SqlServerConnection.ExecuteNonQuery(cmd);
			}
		}

		/// <summary>
		/// A filter's tables are keyed by object id; tables that were not prepared on the target
		/// are dropped from it.
		/// </summary>
		private void CopyFilters()
		{
			ProgressUpdate("Copying filters");
			// Maps each source filter id to the id the target gives it; the link rows below use
			// this map.
			var ids = new Dictionary<long, long>();
			var insert = _target.SqlServerConnection.CreateCommand();
			// SCOPE_IDENTITY is cast to bigint so that the (long) cast on the result holds.
			insert.CommandText = string.Format("INSERT INTO [lanvadex].[{0}$t$f] ([filter]) VALUES (@filter); SELECT CAST(SCOPE_IDENTITY() AS bigint);", _targetDbfile);
			foreach (DataRow r in Select(_source, string.Format("SELECT [id], [filter] FROM [lanvadex].[{0}$t$f]", _dbfile)).Rows)
			{
				insert.Parameters.Clear();
				insert.Parameters.AddWithValue("@filter", MapFilter((string)r["filter"]));
				ids[(long)r["id"]] = (long)_target.SqlServerConnection.ExecuteScalar(insert);
			}

			var link = _target.SqlServerConnection.CreateCommand();
			link.CommandText = string.Format("INSERT INTO [lanvadex].[{0}$t$uf] ([who], [scheme], [filter], [priority]) VALUES (@who, @scheme, @filter, @priority)", _targetDbfile);
			foreach (DataRow r in Select(_source, string.Format("SELECT [who], [scheme], [filter], [priority] FROM [lanvadex].[{0}$t$uf]", _dbfile)).Rows)
			{
				// Links to filters missing from ids are skipped.
				if (!ids.TryGetValue((long)r["filter"], out long filter)) continue;
				link.Parameters.Clear();
				link.Parameters.AddWithValue("@who", r["who"]);
				link.Parameters.AddWithValue("@scheme", r["scheme"]);
				link.Parameters.AddWithValue("@filter", filter);
				link.Parameters.AddWithValue("@priority", r["priority"]);
				_target.SqlServerConnection.ExecuteNonQuery(link);
			}
		}

		/// <summary>
		/// A stored filter is {"compat_level":1,"tbls":{"object id":{...}}}, as ZFilter.ToJSON
		/// writes it; one that isn't a JSON object is copied as it is.
		/// </summary>
		private string MapFilter(string stored)
		{
			JObject filter;
			try
			{
				filter = JObject.Parse(stored);
			}
			catch (Newtonsoft.Json.JsonReaderException)
			{
				return stored;
			}
			// For example, with _tableMap {101 → 530}, {"tbls":{"101":{...},"205":{...}}} becomes
			// {"tbls":{"530":{...}}}; keys that aren't integers or aren't mapped are dropped.
			if (filter["tbls"] is JObject tables)
			{
				var mapped = new JObject();
				foreach (var p in tables.Properties())
				{
					if (int.TryParse(p.Name, out int id) && _tableMap.TryGetValue(id, out int targetId))
					{
						mapped[targetId.ToString()] = MapColumns(id, p.Value);
					}
				}
				filter["tbls"] = mapped;
			}
			return filter.ToString(Newtonsoft.Json.Formatting.None);
		}

		/// <summary>
		/// The excluded columns of a filtered table are keyed by column id, mapped by column name.
		/// </summary>
		private JToken MapColumns(int sourceTable, JToken table)
		{
			var cols = table["cols"] as JObject;
			// A table without a cols object is kept as it is.
			if (cols == null) return table;
			// The entry always exists, because the table was found in _tableMap and both maps are
			// filled together.
			var map = _columnMaps[sourceTable];
			var mapped = new JObject();
			foreach (var c in cols.Properties())
			{
				if (map.TryGetValue(int.Parse(c.Name), out int id))
				{
					mapped[id.ToString()] = c.Value;
				}
			}
			table["cols"] = mapped;
			return table;
		}

		private Dictionary<int, int> ColumnMap(IZHostTable sourceTable, IZHostTable targetTable)
		{
			// Columns are matched case-insensitively by name. For example, source column 3 "Price"
			// and target column 5 "price" map 3 → 5; source columns missing on the target are left
			// out.
			var targetCols = targetTable.AllColumns.Rows.Cast<DataRow>().ToDictionary(r => (string)r["column_name"], r => (int)r["column_id"], StringComparer.OrdinalIgnoreCase);
			var map = new Dictionary<int, int>();
			foreach (DataRow r in sourceTable.AllColumns.Rows)
			{
				if (targetCols.TryGetValue((string)r["column_name"], out int id))
				{
					map[(int)r["column_id"]] = id;
				}
			}
			return map;
		}

		private void CopyRules()
		{
			ProgressUpdate("Copying conflict rules");
			foreach (var pair in _tableMap)
			{
				_source.ConflictResolution.GetConflictRules(pair.Key, out var delAfterMod, out var modAfterDel, out var modAfterMod, out var pk, out var fks);
				_target.ConflictResolution.GetConflictRules(pair.Value, out var d1, out var d2, out var d3, out var d4, out var targetFks);
				// Foreign key rules are matched by key name, because key object ids differ between
				// the two servers.
				var fkIds = targetFks.ToDictionary(f => f.ForeignKeyName, f => f.ForeignKeyObjectId);
				var mappedFks = new List<ZConflictResolution.ConflictRule>();
				foreach (var fk in fks)
				{
					if (fkIds.TryGetValue(fk.ForeignKeyName, out int id))
					{
						// The rule is cloned so that the source's rule list is not changed.
						var rule = (ZConflictResolution.ConflictRule)fk.Clone();
						rule.ForeignKeyObjectId = id;
						mappedFks.Add(rule);
					}
				}
				_target.ConflictResolution.SaveConflictRules(pair.Value, modAfterDel, delAfterMod, modAfterMod, pk, mappedFks);

				_source.ConflictResolution.GetColumnMergeRules(pair.Key, out var defaultRule, out var columnRules);
				var columns = _columnMaps[pair.Key];
				var mappedColumns = new Dictionary<int, ZConflictResolution.ColumnMergeRule>();
				foreach (var c in columnRules)
				{
					// Merge rules for columns with no target match are dropped.
					if (columns.TryGetValue(c.Key, out int id))
					{
						mappedColumns[id] = c.Value;
					}
				}
				_target.ConflictResolution.SaveColumnMergeRules(pair.Value, defaultRule, mappedColumns);
			}

			ProgressUpdate("Copying DB file rules");
			// Goes over every situation; a null rule means none is set for it.
			foreach (LanvadexClient.SituationRule sit in Enum.GetValues(typeof(LanvadexClient.SituationRule)))
			{
				_source.GetDBFileRule(_dbfile, (int)sit, out DrasanexDBFileRule rule);
				if (rule != null)
				{
					// The transaction and generation ids belong to the source's history.
					rule.TxID = rule.Generation = 0;
					_target.SetDBFileRule(null, _targetDbfile, rule);
				}
			}
		}

		/// <summary>
		/// Copies the rows of the user and group tables that the scheme points to; FuzzPasswords
		/// gives each user a fresh random password instead of the source's.
		/// </summary>
		private void CopyUsers()
		{
			foreach (var auth in AuthSources())
			{
				var sourceDb = (SqlServerDatabase)auth.UserDatabase;
				// The user file is the new file itself, or that file's database under the target
				// primary.
				var targetDb = auth.UserDBFile == _dbfile ? _target : (SqlServerDatabase)_targetPrimary.GetDatabaseForDBFile(auth.UserDBFile);
				ProgressUpdate(string.Format("Copying users of {0}", auth.UserTable));
				if (!targetDb.TableExists(auth.UserTable))
				{
					targetDb.CreateUserTable();
				}
				var cmd = targetDb.SqlServerConnection.CreateCommand();
				// Inserts only names that don't exist yet, so existing target users keep their
				// password.
				cmd.CommandText = string.Format("IF NOT EXISTS (SELECT * FROM {0} WHERE [name] = @name) INSERT INTO {0} ([name], [pass]) VALUES (@name, @pass)", auth.UserTable);
				foreach (DataRow r in Select(sourceDb, string.Format("SELECT [name], [pass] FROM {0}", auth.UserTable)).Rows)
				{
					cmd.Parameters.Clear();
					cmd.Parameters.AddWithValue("@name", r["name"]);
					// With FuzzPasswords, each copied user gets the BCrypt hash of a new
					// 16-character random string, so the source's hash is not carried over.
					cmd.Parameters.AddWithValue("@pass", FuzzPasswords ? BCrypt.Net.BCrypt.HashPassword(Util.QuickRandomString(16)) : r["pass"]);
					targetDb.SqlServerConnection.ExecuteNonQuery(cmd);
				}

				// A source without a group table copies only users.
				if (!sourceDb.TableExists(auth.GroupTable)) continue;
				ProgressUpdate(string.Format("Copying groups of {0}", auth.GroupTable));
				if (!targetDb.TableExists(auth.GroupTable))
				{
					targetDb.CreateGroupTable();
				}
				// The same command object is reused with new text for the group rows.
				cmd.CommandText = string.Format("IF NOT EXISTS (SELECT * FROM {0} WHERE [username] = @username AND [groupname] = @groupname) INSERT INTO {0} ([username], [groupname]) VALUES (@username, @groupname)", auth.GroupTable);
				foreach (DataRow r in Select(sourceDb, string.Format("SELECT [username], [groupname] FROM {0}", auth.GroupTable)).Rows)
				{
					cmd.Parameters.Clear();
					cmd.Parameters.AddWithValue("@username", r["username"]);
					cmd.Parameters.AddWithValue("@groupname", r["groupname"]);
					targetDb.SqlServerConnection.ExecuteNonQuery(cmd);
				}
			}
		}
	}
}
