/*
 * Loads one SQL Server user table from the catalog views when it is created and answers sync
 * questions from that cached data. It reports which columns are keys, which can be synced, which
 * have stopped syncing, and whether the table may be prepared or unprepared in a DB file. A table
 * counts as prepared when a marker table in the lanvadex schema ends with "$z$x$" plus its object
 * id, and the name before that suffix is taken as the DB file. The class builds T-SQL scripts that
 * create or drop the synced copy, its bookkeeping tables, views and triggers, and
 * ChangeSyncedColumn runs such a script itself. Compatibility errors, warnings and schema issues
 * are computed on first use and cached, so catalog changes made later need a new instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;

namespace Lanvadex.JaltenorLib.DB.SqlServer
{
	/// <summary>
	/// A user table of the host database as SQL Server's catalog describes it, with the checks and
	/// scripts that make it synced in a DB file or undo that.
	/// </summary>
	internal class HostTable : IZHostTable
	{
		/// <summary>
		/// Owns the connection; every query and script of this class goes through it.
		/// </summary>
		private readonly SqlServerDatabase _db;
		private int _objectId;
		private string _name;
		private string _schema;
		/// <summary>
		/// Null while the table is not prepared; Prepared, IsUnprepared and the column scripts all
		/// depend on it.
		/// </summary>
		private string _preparedDbFile;
		/// <summary>
		/// One row per column in column_id order, with the columns that ColumnsSql selects; every
		/// filtered column table is built from it.
		/// </summary>
		private DataTable _allColumns;
		/// <summary>
		/// _warnings, _errors and _schemaIssues stay null until first asked for; CheckCompatibility
		/// treats a non-null _errors as meaning both lists are filled.
		/// </summary>
		private List<string> _warnings;
		private List<string> _errors;
		private List<string> _schemaIssues;

		/// <summary>
		/// is_pkey comes from an EXISTS over the primary key's index columns, cast to bit so it
		/// reads back as bool. The LEFT JOIN leaves default_value as DBNull for columns that have
		/// no default.
		/// </summary>
		private const string ColumnsSql = @"SELECT c.column_id, c.name AS column_name, TYPE_NAME(c.user_type_id) AS user_type_name,
	c.system_type_id, c.user_type_id, c.max_length, c.precision, c.scale, c.is_nullable, c.is_identity,
	dc.[definition] AS default_value,
	CAST(CASE WHEN EXISTS(SELECT * FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
		WHERE i.object_id = c.object_id AND i.is_primary_key = 1 AND ic.column_id = c.column_id) THEN 1 ELSE 0 END AS bit) AS is_pkey
FROM sys.columns c
LEFT JOIN sys.default_constraints dc ON dc.parent_object_id = c.object_id AND dc.parent_column_id = c.column_id
WHERE c.object_id = @object_id
ORDER BY c.column_id";

		/// <summary>
		/// Only the Create methods call this, so Load always runs before any member is used.
		/// </summary>
		private HostTable(SqlServerDatabase db)
		{
			_db = db;
		}

		public static HostTable Create(SqlServerDatabase db, int objectId)
		{
			var ht = new HostTable(db);
			ht.Load("t.[object_id] = @key", objectId);
			return ht;
		}

		/// <summary>
		/// The name is given as GetTables gives it: "table" for dbo, else "schema.table".
		/// </summary>
		public static HostTable Create(SqlServerDatabase db, string name)
		{
			var ht = new HostTable(db);
			// Splits at the first dot and bracket-quotes both parts, e.g. "sales.orders" becomes
			// "[sales].[orders]" and "orders" becomes "[dbo].[orders]". OBJECT_ID yields NULL for
			// an unknown name, so Load then finds no row and throws.
			int dot = name.IndexOf('.');
			ht.Load("t.[object_id] = OBJECT_ID(@key)", dot < 0 ? "[dbo]." + Quote(name) : Quote(name.Substring(0, dot)) + "." + Quote(name.Substring(dot + 1)));
			return ht;
		}

		private void Load(string where, object key)
		{
			var conn = _db.SqlServerConnection;
			using (var cmd = conn.CreateCommand())
			{
				// The caller's where clause decides whether the key is matched as an id or as a
				// name; the key itself is always passed as a parameter.
				cmd.CommandText = "SELECT t.[object_id], t.[name], s.[name] FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id WHERE " + where;
				cmd.Parameters.AddWithValue("@key", key);
				using (var reader = conn.ExecuteReader(cmd, CommandBehavior.SingleRow))
				{
					// A missing table throws instead of leaving a half-loaded object.
					if (!reader.Read())
					{
						throw new DrasanexManagerException("Table not found: " + key);
					}
					_objectId = reader.GetInt32(0);
					_name = reader.GetString(1);
					_schema = reader.GetString(2);
				}
			}

			using (var cmd = conn.CreateCommand())
			{
				// Finds the marker table that GetPrepareSqlScript creates. TOP 1 with ORDER BY
				// picks the alphabetically first DB file if several have one.
				cmd.CommandText = "SELECT TOP 1 t.[name] FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id WHERE s.[name] = 'lanvadex' AND t.[name] LIKE @marker ORDER BY t.[name]";
				cmd.Parameters.AddWithValue("@marker", "%$z$x$" + _objectId);
				var marker = conn.ExecuteScalar(cmd) as string;
				// Strips the suffix, e.g. marker "shop$z$x$245" for object id 245 gives the DB
				// file "shop".
				_preparedDbFile = marker == null ? null : marker.Substring(0, marker.Length - ("$z$x$" + _objectId).Length);
			}

			// Runs last because it needs the object id read above.
			_allColumns = Query(ColumnsSql, _objectId);
		}

		private DataTable Query(string sql, object value, string parameter = "@object_id")
		{
			var dt = new DataTable();
			using (var cmd = _db.SqlServerConnection.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.Parameters.AddWithValue(parameter, value);
				new SqlDataAdapter(cmd).Fill(dt);
			}
			return dt;
		}

		private DataTable Rows(Func<DataRow, bool> which)
		{
			// Clone copies only the schema and ImportRow copies each chosen row, so the result is
			// a separate table. Each call to a column property builds a new one.
			var dt = _allColumns.Clone();
			foreach (DataRow r in _allColumns.Rows)
			{
				if (which(r)) dt.ImportRow(r);
			}
			return dt;
		}

		private static bool IsPkey(DataRow r)
		{
			// The cast holds because ColumnsSql returns is_pkey as bit.
			return (bool)r["is_pkey"];
		}

		public int ObjectId { get { return _objectId; } }
		public string Name { get { return _name; } }
		public string Schema { get { return _schema; } }
		public bool Prepared { get { return _preparedDbFile != null; } }
		public string PreparedDbFile { get { return _preparedDbFile; } }

		public DataTable AllColumns { get { return _allColumns; } }
		public DataTable PkeyColumns { get { return Rows(IsPkey); } }
		public DataTable NonPkeyColumns { get { return Rows(r => !IsPkey(r)); } }
		public DataTable NonPkeyPreparedColumns { get { return Rows(r => !IsPkey(r) && !IsUnprepared(r)); } }
		/// <summary>
		/// Calls ColumnParticipatesInForeignKey once per remaining column, so each read runs one
		/// query per such column.
		/// </summary>
		public DataTable ExcludableColumns { get { return Rows(r => !IsPkey(r) && !IsUnprepared(r) && !ColumnParticipatesInForeignKey((int)r["column_id"])); } }

		/// <summary>
		/// The columns absent from the synced copy; none while the table is not prepared.
		/// </summary>
		public DataTable UnpreparedColumns { get { return Rows(IsUnprepared); } }

		private bool IsUnprepared(DataRow r)
		{
			// Returns false without any query when the table is not prepared. Key columns never
			// count as unprepared.
			return Prepared && !IsPkey(r) && _db.ColumnIsUnprepared(_preparedDbFile, _objectId, (string)r["column_name"]);
		}

		private bool CanBeSynced(DataRow r, out string message)
		{
			// The casts match the catalog types: system_type_id, precision and scale are tinyint,
			// and max_length is smallint.
			return ColumnCanBeSynced((byte)r["system_type_id"], (byte)r["precision"], (byte)r["scale"], (short)r["max_length"], out message);
		}

		/// <summary>
		/// The columns whose type can never be synced.
		/// </summary>
		public List<string> AlwaysSkippedColumns
		{
			// The failure message is discarded here; only the yes or no matters.
			get { return _allColumns.Rows.Cast<DataRow>().Where(r => !CanBeSynced(r, out string m)).Select(r => (string)r["column_name"]).ToList(); }
		}

		/// <summary>
		/// The columns left out of the sync: those that can't be synced and those no longer synced.
		/// </summary>
		public List<string> SkippedColumns
		{
			get { return _allColumns.Rows.Cast<DataRow>().Where(r => !CanBeSynced(r, out string m) || IsUnprepared(r)).Select(r => (string)r["column_name"]).ToList(); }
		}

		/// <summary>
		/// Both lists are filled by the same CheckCompatibility call and then reused.
		/// </summary>
		public List<string> IncompatibilityWarnings { get { CheckCompatibility(); return _warnings; } }
		public List<string> IncompatibilityErrors { get { CheckCompatibility(); return _errors; } }

		/// <summary>
		/// For a prepared table: synced columns that the table no longer has.
		/// </summary>
		public List<string> SchemaIssues
		{
			get
			{
				// Built once per instance.
				if (_schemaIssues == null)
				{
					_schemaIssues = new List<string>();
					if (Prepared)
					{
						// Names are compared case-insensitively, so a column that only changed
						// case still counts as present.
						var names = new HashSet<string>(_allColumns.Rows.Cast<DataRow>().Select(r => (string)r["column_name"]), StringComparer.OrdinalIgnoreCase);
						// z_rv and z_rid are the bookkeeping columns that GetPrepareSqlScript adds
						// to the synced copy, so they are left out. If the copy is missing,
						// OBJECT_ID yields NULL and no rows come back.
						foreach (DataRow r in Query("SELECT c.name FROM sys.columns c WHERE c.object_id = OBJECT_ID(@old) AND c.name NOT IN ('z_rv', 'z_rid')", OldTableName(_preparedDbFile), "@old").Rows)
						{
							if (!names.Contains((string)r[0]))
							{
								_schemaIssues.Add(string.Format("The synced column \"{0}\" no longer exists in the table.", r[0]));
							}
						}
					}
				}
				return _schemaIssues;
			}
		}

		private void CheckCompatibility()
		{
			if (_errors != null) return;
			_errors = new List<string>();
			_warnings = new List<string>();
			if (!_allColumns.Rows.Cast<DataRow>().Any(IsPkey))
			{
				_errors.Add("The table has no primary key.");
			}
			foreach (DataRow r in _allColumns.Rows)
			{
				string name = (string)r["column_name"];
				if (!ZColumnSpec.NameIsValid(name, out string whyNot))
				{
					_errors.Add(whyNot);
				}
				if (!CanBeSynced(r, out string message))
				{
					// A key column that can't be synced blocks preparing, because the copy's key
					// needs it. Any other such column is only left out of the copy.
					if (IsPkey(r))
						_errors.Add(string.Format("The key column \"{0}\" can't be synced: {1}", name, message));
					else
						_warnings.Add(string.Format("The column \"{0}\" will be skipped: {1}", name, message));
				}
			}
		}

		public string GetIssuesString()
		{
			// Errors come first, then warnings, then schema issues, one per CRLF-separated line.
			return string.Join("\r\n", IncompatibilityErrors.Concat(IncompatibilityWarnings).Concat(SchemaIssues));
		}

		public bool ColumnCanBeSynced(byte system_type, byte precision, byte scale, short max_length, out string message)
		{
			message = null;
			var t = (MsSqlSystemType)system_type;
			try
			{
				// Only whether this throws is used. A type it has no details for counts as
				// unsyncable, and the outputs are ignored.
				SqlServerDatabase.GetMsSqlTypeDetails(t, system_type, out bool l, out bool m, out bool p, out bool s, out bool d, out bool q);
			}
			catch (Exception)
			{
				message = "its type can't be synced.";
				return false;
			}
			// For example, decimal(20, 4) is rejected here while decimal(18, 2) passes.
			if ((t == MsSqlSystemType.sql_decimal || t == MsSqlSystemType.numeric) && precision > 18)
			{
				message = "Precisions greater than 18 are unsupported by Lanvadex.";
				return false;
			}
			if (t == MsSqlSystemType.timestamp)
			{
				message = "A rowversion (timestamp) column can't be given a value.";
				return false;
			}
			if (t == MsSqlSystemType.text || t == MsSqlSystemType.ntext || t == MsSqlSystemType.image)
			{
				message = "A trigger can't read text, ntext or image columns.";
				return false;
			}
			return true;
		}

		/// <summary>
		/// Appends "(n)", "(max)", "(p, s)" or "(s)" as the column's type takes them; nvarchar and
		/// nchar lengths are stored in bytes and shown in characters.
		/// </summary>
		public static void AppendLengthPrecisionScale(StringBuilder sb, DataRow row)
		{
			// Examples: nvarchar(50) has max_length 100 and is double-byte, so it gives "(50)".
			// nvarchar(max) has max_length -1 and gives "(max)". decimal(10, 2) gives "(10, 2)".
			SqlServerDatabase.GetMsSqlTypeDetails(row["system_type_id"], Convert.ToInt32(row["user_type_id"]), out bool usesLength, out bool usesMax, out bool usesPrecision, out bool usesScale, out bool doubleByte, out bool quoted);
			int len = Convert.ToInt32(row["max_length"]);
			if (usesLength)
			{
				if (len == -1 && usesMax)
					sb.Append("(max)");
				else
					sb.AppendFormat("({0})", doubleByte ? len / 2 : len);
			}
			else if (usesPrecision && usesScale)
			{
				sb.AppendFormat("({0}, {1})", row["precision"], row["scale"]);
			}
			else if (usesPrecision)
			{
				sb.AppendFormat("({0})", row["precision"]);
			}
			else if (usesScale)
			{
				sb.AppendFormat("({0})", row["scale"]);
			}
		}

		/// <summary>
		/// The definitions "[name] type NULL|NOT NULL" of the rows given, joined by separator
		/// (", " when null); withDefaults adds their defaults, forceNullable makes every column
		/// NULL, and include (all rows when null) picks the rows.
		/// </summary>
		public string GetMsSqlColumnDefinitions(DataTable columns, bool withDefaults, bool forceNullable, string separator, Func<DataRow, bool> include)
		{
			var defs = new List<string>();
			foreach (DataRow r in columns.Rows)
			{
				if (include != null && !include(r)) continue;
				var sb = new StringBuilder();
				// The type name comes from TYPE_NAME(user_type_id), so an alias type is written
				// under its alias and quoted like a name.
				sb.Append(Quote((string)r["column_name"])).Append(' ').Append(Quote((string)r["user_type_name"]));
				AppendLengthPrecisionScale(sb, r);
				// ChangeSyncedColumn forces NULL when it adds a column to a copy that already
				// holds rows.
				sb.Append(forceNullable || (bool)r["is_nullable"] ? " NULL" : " NOT NULL");
				if (withDefaults && r["default_value"] != DBNull.Value)
				{
					// The default is appended as SQL Server stores its definition text, usually
					// wrapped in parentheses.
					sb.Append(" DEFAULT ").Append(r["default_value"]);
				}
				defs.Add(sb.ToString());
			}
			return string.Join(separator ?? ", ", defs);
		}

		private static string Quote(string name)
		{
			// Doubling the closing bracket keeps a name like "a]b" whole as "[a]]b]".
			return "[" + name.Replace("]", "]]") + "]";
		}

		private string OldTableName(string dbfile)
		{
			// Always uses this table's object id, whichever DB file is given.
			return string.Format("[lanvadex].[{0}$z$old${1}]", dbfile, _objectId);
		}

		public DataTable GetOutboundForeignKeys()
		{
			return _db.GetOutboundForeignKeyDetails(_objectId);
		}

		/// <summary>
		/// One row per column of each foreign key of another table that points here.
		/// </summary>
		public DataTable GetInboundForeignKeys()
		{
			// Self-references and disabled keys are left out. A key over several columns gives one
			// row per column pair.
			return Query(@"SELECT fk.[name] AS FKName, fk.[object_id] AS FKObjectID, fk.parent_object_id AS TableObjID,
	s.[name] AS TableSchema, t.[name] AS TableName, pc.[name] AS ColumnName, rc.[name] AS ReferencedColumnName
FROM sys.foreign_keys fk
JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.[object_id]
JOIN sys.tables t ON t.[object_id] = fk.parent_object_id
JOIN sys.schemas s ON s.schema_id = t.schema_id
JOIN sys.columns pc ON pc.[object_id] = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id
JOIN sys.columns rc ON rc.[object_id] = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id
WHERE fk.referenced_object_id = @object_id AND fk.parent_object_id <> @object_id AND fk.is_disabled = 0
ORDER BY s.[name], t.[name], fk.[name]", _objectId);
		}

		public List<string> GetInboundForeignTables()
		{
			// Distinct is needed because a table appears once per key column.
			return GetInboundForeignKeys().Rows.Cast<DataRow>().Select(r => r["TableSchema"] + "." + r["TableName"]).Distinct().ToList();
		}

		public bool ColumnParticipatesInForeignKey(int colid)
		{
			using (var cmd = _db.SqlServerConnection.CreateCommand())
			{
				// Checks both sides of any foreign key: the column as a referencing column or as a
				// referenced column. Each call runs one query.
				cmd.CommandText = "SELECT CAST(CASE WHEN EXISTS(SELECT * FROM sys.foreign_key_columns WHERE (parent_object_id = @object_id AND parent_column_id = @colid) OR (referenced_object_id = @object_id AND referenced_column_id = @colid)) THEN 1 ELSE 0 END AS bit)";
				cmd.Parameters.AddWithValue("@object_id", _objectId);
				cmd.Parameters.AddWithValue("@colid", colid);
				return (bool)_db.SqlServerConnection.ExecuteScalar(cmd);
			}
		}

		public bool HasIdentityPrimaryKey()
		{
			return _allColumns.Rows.Cast<DataRow>().Any(r => IsPkey(r) && (bool)r["is_identity"]);
		}

		/// <summary>
		/// Prepared tables, other than this one, whose foreign keys point here.
		/// </summary>
		public bool ReferencedByPreparedTables(out List<int> tableIds)
		{
			// The ids are made distinct before TableIsPrepared runs, so each table is checked
			// once; any DB file counts.
			tableIds = GetInboundForeignKeys().Rows.Cast<DataRow>().Select(r => (int)r["TableObjID"]).Distinct().Where(_db.TableIsPrepared).ToList();
			return tableIds.Count > 0;
		}

		/// <summary>
		/// Prepared tables, other than this one, that this one's foreign keys point to.
		/// </summary>
		public bool DependsOnPreparedTables(out List<int> tableIds)
		{
			tableIds = ReferencedTables().Where(_db.TableIsPrepared).ToList();
			return tableIds.Count > 0;
		}

		private IEnumerable<int> ReferencedTables()
		{
			// Self-references are dropped so a table never waits on itself.
			return GetOutboundForeignKeys().Rows.Cast<DataRow>().Select(r => (int)r["ReferencedTableObjID"]).Where(id => id != _objectId).Distinct();
		}

		/// <summary>
		/// Collects every reason instead of stopping at the first. A referenced table must already
		/// be prepared in the same DB file, which is why migration prepares tables over several
		/// passes.
		/// </summary>
		public bool CanBePrepared(string dbFileName, out List<string> whyNot)
		{
			whyNot = new List<string>();
			if (Prepared)
			{
				whyNot.Add(string.Format("The table is already {0} in the DB file \"{1}\".", Util.prepared, _preparedDbFile));
			}
			whyNot.AddRange(IncompatibilityErrors);
			foreach (int id in ReferencedTables())
			{
				if (!_db.TableIsPreparedForDbFile(id, dbFileName))
				{
					// The other table is loaded only to name it in the message.
					var other = _db.GetHostTable(id);
					whyNot.Add(string.Format("The table refers to {0}.{1}, which is {2} in the DB file \"{3}\".", other.Schema, other.Name, Util.unprepared, dbFileName));
				}
			}
			return whyNot.Count == 0;
		}

		public bool CanBeUnprepared(string dbFileName, out List<string> whyNot)
		{
			whyNot = new List<string>();
			if (!_db.TableIsPreparedForDbFile(_objectId, dbFileName))
			{
				whyNot.Add(string.Format("The table is {0} in the DB file \"{1}\".", Util.unprepared, dbFileName));
			}
			// A table that another prepared table still references can't be unprepared in that
			// file.
			foreach (DataRow r in GetInboundForeignKeys().Rows)
			{
				if (_db.TableIsPreparedForDbFile((int)r["TableObjID"], dbFileName))
				{
					whyNot.Add(string.Format("The {0} table {1}.{2} still refers to this table.", Util.prepared, r["TableSchema"], r["TableName"]));
				}
			}
			// A key over several columns yields the same message once per column pair, so
			// duplicates are removed here.
			whyNot = whyNot.Distinct().ToList();
			return whyNot.Count == 0;
		}

		private string PkeyList()
		{
			// Columns are listed in column_id order, since that is how _allColumns is sorted.
			return string.Join(", ", PkeyColumns.Rows.Cast<DataRow>().Select(r => Quote((string)r["column_name"])));
		}

		/// <summary>
		/// The script that makes the table synced in the DB file: its marker, the synced copy of
		/// its key and syncable columns (with the current rows when jaltenorData), the row
		/// versions, the deletions and their view, its row in $t$t and its triggers.
		/// </summary>
		public string GetPrepareSqlScript(string dbFileName, bool jaltenorData = true)
		{
			// Batches are split by GO, so the script has to run through ExecuteBatchSql or
			// something else that splits on GO. The marker table is created first, and it is what
			// a later Load uses to see the table as prepared.
			string id = _objectId.ToString();
			string old = OldTableName(dbFileName);
			// Key columns are kept even when their type can't be synced; CheckCompatibility
			// already turns that case into an error.
			Func<DataRow, bool> isSynced = r => IsPkey(r) || CanBeSynced(r, out string m);
			string synced = GetMsSqlColumnDefinitions(_allColumns, false, false, null, isSynced);
			string cols = string.Join(", ", _allColumns.Rows.Cast<DataRow>().Where(isSynced).Select(r => Quote((string)r["column_name"])));
			var sb = new StringBuilder();
			sb.AppendFormat("CREATE TABLE [lanvadex].[{0}$z$x${1}] ([x] int NULL);\nGO\n", dbFileName, id);
			// The copy holds the synced columns plus z_rid, a unique identity, and z_rv, which
			// starts at 0, under the table's own primary key.
			sb.AppendFormat("CREATE TABLE {0} ({1}, [z_rid] bigint IDENTITY(1,1) NOT NULL UNIQUE, [z_rv] bigint NOT NULL DEFAULT 0, PRIMARY KEY ({2}));\nGO\n", old, synced, PkeyList());
			sb.AppendFormat("CREATE TABLE [lanvadex].[{0}$z$rv${1}] ([z_rv] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY, [rid] bigint NOT NULL, [txid] bigint NOT NULL REFERENCES [lanvadex].[{0}$t$tx] ([txid]));\nGO\n", dbFileName, id);
			sb.AppendFormat("CREATE TABLE [lanvadex].[{0}$z$dd${1}] ([rv] bigint NOT NULL PRIMARY KEY REFERENCES [lanvadex].[{0}$z$rv${1}] ([z_rv]), [txid] bigint NOT NULL REFERENCES [lanvadex].[{0}$t$tx] ([txid]));\nGO\n", dbFileName, id);
			// SCHEMABINDING is required before the view can get the unique clustered index created
			// next.
			sb.AppendFormat("CREATE VIEW [lanvadex].[{0}$z$deleted_rvs${1}] WITH SCHEMABINDING AS SELECT rv.[z_rv] AS z_rv, rv.[rid] AS rid, rv.[txid] AS add_txid, dd.[txid] AS del_txid FROM [lanvadex].[{0}$z$dd${1}] AS dd JOIN [lanvadex].[{0}$z$rv${1}] AS rv ON (dd.[rv] = rv.[z_rv]);\nGO\n", dbFileName, id);
			sb.AppendFormat("CREATE UNIQUE CLUSTERED INDEX [n{0}$z$deleted_rvs${1}] ON [lanvadex].[{0}$z$deleted_rvs${1}] (del_txid, add_txid, z_rv, rid);\nGO\n", dbFileName, id);
			sb.AppendFormat("CREATE NONCLUSTERED INDEX [ndx_{0}$z$dd${1}_txid] ON [lanvadex].[{0}$z$dd${1}] (txid);\nCREATE NONCLUSTERED INDEX [ndx_{0}$z$rv${1}_txid] ON [lanvadex].[{0}$z$rv${1}] (txid);\nGO\n", dbFileName, id);
			// Copies the current rows, opens one transaction only when there are rows, gives each
			// row a row-version entry under it, and then writes that version back into z_rv.
			if (jaltenorData)
			{
				sb.AppendFormat("INSERT INTO {0} ({1}) SELECT {1} FROM {2}.{3};\n", old, cols, Quote(_schema), Quote(_name));
				sb.AppendFormat("IF EXISTS (SELECT * FROM {0})\nBEGIN\n\tDECLARE @txid bigint;\n\tINSERT INTO [lanvadex].[{1}$t$tx] DEFAULT VALUES;\n\tSET @txid = SCOPE_IDENTITY();\n", old, dbFileName);
				sb.AppendFormat("\tINSERT INTO [lanvadex].[{0}$z$rv${1}] ([rid], [txid]) SELECT [z_rid], @txid FROM {2};\n", dbFileName, id, old);
				sb.AppendFormat("\tUPDATE o SET [z_rv] = rv.[z_rv] FROM {0} o JOIN [lanvadex].[{1}$z$rv${2}] rv ON rv.[rid] = o.[z_rid];\nEND\nGO\n", old, dbFileName, id);
			}
			// Registers the table in the DB file's $t$t table by object id.
			sb.AppendFormat("INSERT INTO [lanvadex].[{0}$t$t] ([object_id]) VALUES ({1});\nGO\n", dbFileName, id);
			// The id-lock view's statement is produced by lanvadex.GetIdLockViewCreateStmt and run
			// as dynamic SQL; schema and name are escaped because they sit inside N'' literals.
			sb.AppendFormat("DECLARE @s nvarchar(max) = lanvadex.GetIdLockViewCreateStmt(N'{0}', N'{1}', N'{2}', N'{3}');\nEXEC sp_executesql @s;\nGO\n", Util.EscapeSqlString(_schema), Util.EscapeSqlString(_name), id, dbFileName);
			// Triggers are built last, once the copy they read from exists.
			sb.Append(UpdateSchemaScript(dbFileName));
			return sb.ToString();
		}

		/// <summary>
		/// Removes everything GetPrepareSqlScript made.
		/// </summary>
		public string GetUnprepareSqlScript(string dbFileName)
		{
			string id = _objectId.ToString();
			var sb = new StringBuilder();
			// Every drop is guarded by OBJECT_ID, so a partly created setup can still be removed.
			// The trigger and the schema-bound views go first, and $z$dd$ is dropped before
			// $z$rv$, which it references.
			sb.AppendFormat("IF OBJECT_ID(N'{0}.[{1}$z$trg${2}]', 'TR') IS NOT NULL DROP TRIGGER {0}.[{1}$z$trg${2}];\n", Quote(_schema), dbFileName, id);
			sb.AppendFormat("IF OBJECT_ID(N'[lanvadex].[{0}$z$idlock${1}]', 'V') IS NOT NULL DROP VIEW [lanvadex].[{0}$z$idlock${1}];\n", dbFileName, id);
			sb.AppendFormat("IF OBJECT_ID(N'[lanvadex].[{0}$z$deleted_rvs${1}]', 'V') IS NOT NULL DROP VIEW [lanvadex].[{0}$z$deleted_rvs${1}];\n", dbFileName, id);
			foreach (var t in new[] { "$z$dd$", "$z$rv$", "$z$old$", "$z$x$" })
			{
				sb.AppendFormat("IF OBJECT_ID(N'[lanvadex].[{0}{1}{2}]', 'U') IS NOT NULL DROP TABLE [lanvadex].[{0}{1}{2}];\n", dbFileName, t, id);
			}
			sb.AppendFormat("DELETE FROM [lanvadex].[{0}$t$t] WHERE [object_id] = {1};\nGO\n", dbFileName, id);
			return sb.ToString();
		}

		/// <summary>
		/// Rebuilds the table's triggers from its synced copy in that DB file.
		/// </summary>
		private string UpdateSchemaScript(string dbFileName)
		{
			// The copy's object id is looked up in SQL and passed to lanvadex.UpdateSchema
			// together with the table's schema, name and id.
			return string.Format("DECLARE @old_tbl_id int = OBJECT_ID(N'{0}');\nEXEC lanvadex.UpdateSchema N'{1}', N'{2}', N'{3}', N'{4}', @old_tbl_id;\nGO\n", Util.EscapeSqlString(OldTableName(dbFileName)), Util.EscapeSqlString(_schema), Util.EscapeSqlString(_name), dbFileName, _objectId);
		}

		public bool StopSyncingColumn(string column_name, out string errors)
		{
			return ChangeSyncedColumn(column_name, false, out errors);
		}

		public bool StartSyncingColumn(string column_name, out string errors)
		{
			return ChangeSyncedColumn(column_name, true, out errors);
		}

		/// <summary>
		/// Adds the column to, or drops it from, the synced copy, then rebuilds the triggers.
		/// </summary>
		private bool ChangeSyncedColumn(string column_name, bool start, out string errors)
		{
			errors = null;
			// Matched case-insensitively, as in SchemaIssues.
			DataRow row = _allColumns.Rows.Cast<DataRow>().FirstOrDefault(r => string.Equals((string)r["column_name"], column_name, StringComparison.OrdinalIgnoreCase));
			if (row == null)
			{
				errors = string.Format("The table has no column \"{0}\".", column_name);
			}
			else if (!Prepared)
			{
				errors = string.Format("The table is {0}.", Util.unprepared);
			}
			else if (IsPkey(row))
			{
				errors = string.Format("The key column \"{0}\" is always synced.", column_name);
			}
			else if (start && !CanBeSynced(row, out string message))
			{
				errors = string.Format("The column \"{0}\" can't be synced: {1}", column_name, message);
			}
			else if (start != IsUnprepared(row))
			{
				errors = string.Format("The column \"{0}\" is already {1}.", column_name, start ? Util.prepared : Util.unprepared);
			}
			// Only the first failing check is reported.
			if (errors != null) return false;

			string old = OldTableName(_preparedDbFile);
			// The copy is changed in the DB file found at load time.
			string alter = start
				? string.Format("ALTER TABLE {0} ADD {1};\nGO\n", old, GetMsSqlColumnDefinitions(_allColumns, false, true, null, r => r == row))
				: string.Format("ALTER TABLE {0} DROP COLUMN {1};\nGO\n", old, Quote((string)row["column_name"]));
			if (start)
			{
				// Fills the new column from the table, joined on every key column; a key (a, b)
				// gives "o.[a] = t.[a] AND o.[b] = t.[b]".
				alter += string.Format("UPDATE o SET o.{0} = t.{0} FROM {1} o JOIN {2}.{3} t ON {4};\nGO\n", Quote((string)row["column_name"]), old, Quote(_schema), Quote(_name),
					string.Join(" AND ", PkeyColumns.Rows.Cast<DataRow>().Select(r => "o." + Quote((string)r["column_name"]) + " = t." + Quote((string)r["column_name"]))));
			}
			// The triggers are rebuilt so they match the changed copy.
			alter += UpdateSchemaScript(_preparedDbFile);
			// Returns whether the batch ran, with the server's messages in errors.
			return _db.ExecuteDBOperationAndCaptureMessages(() => _db.ExecuteBatchSql(alter), out errors);
		}
	}
}
