/*
 * Persists a set of per-table filters for one prepared database file in SQL Server and decides
 * whether tables may be included or excluded. Filter serializes its tables to JSON, replaces its
 * row in the file's $t$f table with a new one and relinks each user in the $t$uf table to the new
 * id. FilteredTable checks a table's WHERE clause by running it against the live table and then
 * the matching $z$old$ table, keeping the outcome in _whereClauseValid.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace Lanvadex.JaltenorLib.DB.SqlServer
{
	// I think the naming here is inconsistent.  The Filter class is a collection of FilteredTable instances.
	internal class Filter: ZFilter
	{
		private readonly SqlServerDatabase _db; // this is here to avoid a bunch of casting.

		public Filter(SqlServerDatabase db, string dbfile, AuthenticationSource authSource): base(dbfile)
		{
			this._db = db;
			this.AuthSource = authSource;
		}

		/// <summary>
		/// Restores a stored filter from its row id and the JSON it was saved as.
		/// </summary>
		public Filter(SqlServerDatabase db, string dbfile, long id, string JSON, AuthenticationSource authSource): this(db, dbfile, authSource)
		{
			this._id = id;
			this.FromJSON(JSON);
		}

		internal override ZDatabase DB
		{
			get
			{
				return _db;
			}
		}

		/// <summary>
		/// Does nothing unless IsDirty. Otherwise it removes the old filter row by id, inserts a
		/// fresh one and takes the new identity as _id, so the id changes on every save.
		/// </summary>
		public override void SaveToDB(System.Data.Common.DbTransaction tx)
		{
			if (!this.IsDirty)
				return;

			string JSON = null;
			// trulyEmpty turns false once a clean table is non-empty or a dirty table serializes
			// to non-blank JSON; with no tables at all it stays true.
			bool trulyEmpty = true;
			foreach (FilteredTable x in _tables.Values)
			{
				if (x.IsDirty)
				{
					// ToJSON serializes the whole filter, not only table x, so the first dirty
					// table ends the loop.
					JSON = this.ToJSON(Newtonsoft.Json.Formatting.None);
					if (string.IsNullOrWhiteSpace(JSON))
						break;
					else
					{
						// we have just one dirty filtered table. that's enough. 
						trulyEmpty = false;
						break;
					}
				}
				else if (!x.IsEmpty)
					trulyEmpty = false;
			}

			// Example: a single clean table that IsEmpty gives "{}", while a single clean
			// non-empty table gives the serialized filter.
			if (trulyEmpty)
				JSON = "{}";
			else if (JSON == null)
				JSON = this.ToJSON(Newtonsoft.Json.Formatting.None);

			if (this._id.HasValue)
				this._db.DeleteFilter(tx, this._dbfile, this._id.Value, this.AuthSource.Scheme);

			if (null != JSON)
			{
				// The file name sits inside a bracketed identifier with each ] doubled, as T-SQL
				// requires within [ ]. SCOPE_IDENTITY returns the identity generated by this
				// INSERT.
				SqlCommand cmd = this._db.SqlServerConnection.CreateCommand();
				cmd.Transaction = (SqlTransaction)tx;
				// Written on every save: the tables' filters, or "{}" when nothing is filtered.
				cmd.CommandText = string.Format("INSERT INTO [lanvadex].[{0:s}$t$f] ([filter]) VALUES (@filter); SELECT SCOPE_IDENTITY();", this._dbfile.Replace("]", "]]"));
				cmd.Parameters.AddWithValue("@filter", JSON);
				this._id = Convert.ToInt64(cmd.ExecuteScalar());
			}

			if (this._id.HasValue)
			{
				SqlCommand cmd = this._db.SqlServerConnection.CreateCommand();
				cmd.Transaction = (SqlTransaction)tx;
				cmd.CommandText = string.Format("INSERT INTO [lanvadex].[{0:s}$t$uf] ([priority], [scheme], [who], [filter]) VALUES (@priority, @scheme, @who, @filter)", this._dbfile.Replace("]", "]]"));

				// Prepared once and executed per user, with only scheme and who changing between
				// runs.
				SqlParameter param_priority = cmd.Parameters.Add("@priority", System.Data.SqlDbType.BigInt);
				SqlParameter param_scheme = cmd.Parameters.Add("@scheme", System.Data.SqlDbType.NVarChar, 300);
				SqlParameter param_who = cmd.Parameters.Add("@who", System.Data.SqlDbType.NVarChar, 100);
				SqlParameter param_filter = cmd.Parameters.Add("@filter", System.Data.SqlDbType.BigInt);

				cmd.Prepare();

				param_filter.Value = this._id;
				// A null priority is stored as SQL NULL.
				param_priority.Value = this.GetPriority() ?? (object)System.DBNull.Value;

				// first, delete all existing references to this filter anywhere in $t$uf since we're
				// going to re-insert all of them.
				SqlCommand del_uf = this._db.SqlServerConnection.CreateCommand();
				del_uf.Transaction = (SqlTransaction)tx;
				del_uf.CommandText = string.Format("DELETE FROM [lanvadex].[{0:s}$t$uf] where [filter] = @id", this._dbfile.Replace("]", "]]"));
				del_uf.Parameters.Add("@id", System.Data.SqlDbType.BigInt).Value = this._id;
				del_uf.ExecuteNonQuery();

				foreach (string user in this._dbUsers)
				{
					// The user "anyone" is stored with an empty scheme; every other user gets this
					// filter's AuthSource.Scheme.
					if (user == "anyone")
						param_scheme.Value = string.Empty;
					else
						param_scheme.Value = this.AuthSource.Scheme;
					param_who.Value = user;
					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// A table can be excluded only if every other prepared table that references it is fully
		/// excluded by this filter. A referencing table with no entry here blocks exclusion, and
		/// self-references are skipped.
		/// </summary>
		public override bool TableCanBeExcluded(IZHostTable tbl)
		{
			// Both checks cast to HostTable, so any other IZHostTable implementation throws
			// InvalidCastException.
			if (((HostTable)tbl).ReferencedByPreparedTables(out List<int> li))
			{
				foreach (int tableId in li)
				{
					if (tableId != tbl.ObjectId)
					{
						ZFilteredTable zft = this.Table(tableId);
						if (null == zft)
							return false;
						else if (!zft.ExludeEntireTable)
							return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// A table can be included unless some prepared table it depends on is fully excluded; a
		/// table with no entry in this filter does not block inclusion.
		/// </summary>
		public override bool TableCanBeIncluded(IZHostTable tbl)
		{
			if (((HostTable)tbl).DependsOnPreparedTables(out List<int> li))
			{
				foreach (int tableId in li)
				{
					ZFilteredTable zft = this.Table(tableId);
					if (null != zft)
					{
						if (zft.ExludeEntireTable)
							return false;
					}
				}
			}
			return true;
		}
	}

	/// <summary>
	/// Built from a HostTable (keeping it and its ObjectId), from a bare object id, or from a JSON
	/// reader.
	/// </summary>
	internal class FilteredTable : ZFilteredTable
	{
		private readonly SqlServerDatabase _db; // this is here to avoid a bunch of casting.

		public FilteredTable(SqlServerDatabase db, HostTable hostTable)
		{
			this._db = db;
			this._hostTable = hostTable;
			this._object_id = hostTable.ObjectId;
		}

		public FilteredTable(SqlServerDatabase db, int object_id)
		{
			this._db = db;
			this._object_id = object_id;
		}

		public FilteredTable(SqlServerDatabase db, Newtonsoft.Json.JsonTextReader reader)
		{
			this._db = db;
			this.FromJSON(reader);
		}

		internal override ZDatabase DB
		{
			get
			{
				return _db;
			}
		}

		/// <summary>
		/// Returns true when the query runs, whatever rows it finds; any exception is kept in
		/// LatestFilterTestException and gives false. The table is aliased z$this, the sync-time
		/// token becomes a fixed datetime literal and the user token becomes 1, so the clause runs
		/// without a real sync time or user.
		/// </summary>
		private bool TestWhere(string clause, string selectCol, string schema, string name)
		{
			bool ret = false;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("SELECT TOP 1 [");
			sb.Append(selectCol.Replace("]", "]]"));
			sb.Append("] FROM [");
			sb.Append(schema.Replace("]", "]]"));
			sb.Append("].[");
			sb.Append(name.Replace("]", "]]"));
			sb.Append("] z$this WHERE ");
			sb.Append(clause.Replace(FilteredTable.TIME_OF_SYNC_TOKEN, "(CAST ('2000-01-01T00:00:00' AS datetime))"));
			sb.Replace(FilteredTable.WHERE_USER_TOKEN, "1");

			this.LatestFilterTestException = null;
			try
			{
				System.Data.Common.DbCommand cmd = this._db.SqlServerConnection.CreateCommand();
				cmd.CommandText = sb.ToString();
				cmd.ExecuteScalar();
				ret = true;
			}
			catch (Exception ex)
			{
				this.LatestFilterTestException = ex;
				ret = false;
			}
			return ret;
		}

		/// <summary>
		/// Runs only while _whereClauseValid is null, so a result, once set, is reused. A blank
		/// clause is valid outright. Otherwise the clause is tested on the live table and, if that
		/// passes, on lanvadex.{PreparedDbFile}$z$old${ObjectId}. Passing the first test but
		/// failing the second marks the clause invalid and sets _whereClauseRefUnsynched.
		/// </summary>
		public override void ValidateWhereClauseAgainstSQL(IZHostTable iht)
		{
			HostTable ht = (HostTable)iht;
			if (!this._whereClauseValid.HasValue)
			{
				if (string.IsNullOrWhiteSpace(this._whereClause))
				{
					this._whereClauseValid = true;
					_whereClauseRefUnsynched = false;
					return;
				}

				this._whereClauseRefUnsynched = false;
				// Row 0 of AllColumns supplies the selected column, so the table must list at
				// least one column here.
				string columnName = (string)ht.AllColumns.Rows[0]["column_name"];
				this._whereClauseValid = TestWhere(this._whereClause, columnName, ht.Schema, ht.Name);

				if (this._whereClauseValid.Value)
				{
					this._whereClauseValid = TestWhere(this._whereClause, columnName, "lanvadex", string.Format("{0}$z$old${1}", iht.PreparedDbFile, iht.ObjectId));

					if (!this._whereClauseValid.Value)
					{
						this._whereClauseValid = false;
						this._whereClauseRefUnsynched = true;
					}
				}
			}
		}
	}
}
