/*
 * Describes how one host table is filtered: excluded whole, rows limited by a where clause that
 * may be flagged write-blocking, or single columns excluded with optional default values. Setters
 * that change state set _dirty, and IsDirty also checks each excluded column. ToJSON and FromJSON
 * round-trip one table as a property named by its object id. Columns the host table reports as
 * unprepared are merged in lazily and flagged Unprepared; they neither dirty the table nor make it
 * non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using Newtonsoft.Json;
using System.IO;

namespace Lanvadex.JaltenorLib.DB
{
	public abstract class ZFilteredTable
	{
		 internal abstract ZDatabase DB { get; }

		public const string WHERE_USER_TOKEN = "{{{LANVADEX_USER_NAME}}}";
		public const string TIME_OF_SYNC_TOKEN = "{{{TIME_OF_SYNC}}}";
		/// <summary>
		/// Prepended to the serialized where clause to carry the write-blocking flag; FromJSON
		/// strips it out again.
		/// </summary>
		private const string WRITE_BLOCKING_TOKEN = "{{{WRITE_BLOCKING}}}";

		/// <summary>
		/// Fetched from DB on first read and kept in _hostTable afterwards.
		/// </summary>
		public IZHostTable HostTable
		{
			get
			{
				if (_hostTable == null)
				{
					_hostTable = DB.GetHostTable(_object_id);
				}
				return _hostTable;
			}
		}
		public Exception LatestFilterTestException { get; protected set; }
		public abstract void ValidateWhereClauseAgainstSQL(IZHostTable ht);

		protected const string FILTER_KEY_EXCLUDE = "exclude";
		protected const string FILTER_KEY_DEFAULT_VAL = "defval";
		protected const string FILTER_KEY_COLS = "cols";
		protected const string FILTER_KEY_WHERE = "where";

		protected int _object_id;
		protected bool _excludeEntireTable;
		protected Dictionary<int, ZExcludedColumn> _excludedColumns = new Dictionary<int, ZExcludedColumn>();
		protected string _whereClause;
		protected bool _whereClauseWriteBlocking;
		/// <summary>
		/// Null means the where clause has not been checked. SetWhereClause resets it to null, and
		/// Valid treats null as passing.
		/// </summary>
		protected bool? _whereClauseValid;
		protected bool _whereClauseRefUnsynched;
		protected bool _dirty;
		protected IZHostTable _hostTable = null;
		/// <summary>
		/// Set once LoadUnpreparedColumns has run, so the merge happens at most once per instance.
		/// </summary>
		private bool _bLoadedUnpreparedColumns = false;

		public int ObjectId
		{
			get { return _object_id; }
		}

		public bool ExludeEntireTable
		{
			get
			{
				return this._excludeEntireTable;
			}
			set
			{
				if( value != this._excludeEntireTable )
				{
					this._excludeEntireTable = value;
					this._dirty = true;
				}
			}
		}

		public bool WhereClauseIsWriteBlocking
		{
			get
			{
				return this._whereClauseWriteBlocking;
			}
			// Counts as a change only when a nonblank where clause exists, because ToJSON writes
			// the flag only together with the clause.
			set
			{
				if( value != this._whereClauseWriteBlocking )
				{
					this._whereClauseWriteBlocking = value;
					if (!string.IsNullOrWhiteSpace(this._whereClause))
					{
						this._dirty = true;
					}
				}
			}
		}

		public string RowInclusionWhereClause
		{
			get
			{
				// Never returns null; an unset clause reads as an empty string.
				return _whereClause == null ? "" : _whereClause;
			}
		}

		/// <summary>
		/// A column that is already excluded only gets Unprepared set. Any other column is added
		/// through ExcludeColumn with unprepared true, which leaves _dirty unchanged. A DBNull
		/// default_value becomes a null default.
		/// </summary>
		private void LoadUnpreparedColumns()
		{
			foreach (DataRow colRow in this.HostTable.UnpreparedColumns.Rows)
			{
				string lanvadexDefaultValue = null;
				if (colRow["default_value"] != DBNull.Value)
					lanvadexDefaultValue = (string)colRow["default_value"];

				ZExcludedColumn col;
				if (_excludedColumns.TryGetValue((int)colRow["column_id"], out col))
				{
					col.Unprepared = true;
				}
				else
				{
					ExcludeColumn((int)colRow["column_id"], lanvadexDefaultValue, true);
				}
			}

			this._bLoadedUnpreparedColumns = true;
		}

		/// <summary>
		/// The first read triggers the unprepared-column merge. HasExcludedColumn and
		/// TryGetExcludedColumn do not trigger it, so before that read they see only explicitly
		/// excluded or loaded columns.
		/// </summary>
		public IEnumerable<ZExcludedColumn> ExcludedColumns
		{
			get
			{
				if (!_bLoadedUnpreparedColumns)
					LoadUnpreparedColumns();

				return this._excludedColumns.Values;
			}
		}

		/// <summary>
		/// Marks dirty only when the column was actually excluded.
		/// </summary>
		public void IncludeColumn(int column_id)
		{
			if( this._excludedColumns.Remove(column_id) )
			{
				this._dirty = true;
			}
		}

		public bool HasExcludedColumn(int column_id)
		{
			return this._excludedColumns.ContainsKey(column_id);
		}

		public bool TryGetExcludedColumn(int column_id, out ZExcludedColumn defaultValue)
		{
			return _excludedColumns.TryGetValue(column_id, out defaultValue);
		}

		/// <summary>
		/// For a column already excluded, only a differing default value changes anything and marks
		/// dirty; its Unprepared flag is kept. A new column comes from DB and marks dirty unless
		/// unprepared. For example, ExcludeColumn(4, "0") called twice dirties only once.
		/// </summary>
		public void ExcludeColumn(int column_id, string defaultValue = null, bool unprepared = false)
		{
			ZExcludedColumn col;
			if( this._excludedColumns.TryGetValue(column_id, out col) )
			{
				if( col.LanvadexDefaultValue != defaultValue )
				{
					col.LanvadexDefaultValue = defaultValue;
					this._dirty = true;
				}
			}
			else
			{
				col = this.DB.GetExcludedColumn(this._object_id, column_id, defaultValue);
				col.Unprepared = unprepared;
				this._excludedColumns.Add(column_id, col);
				if( !unprepared )
				{
					this._dirty = true;
				}
			}
		}

		/// <summary>
		/// Setting an identical clause does nothing; any change clears the validity result back to
		/// unknown.
		/// </summary>
		public void SetWhereClause(string whereClause)
		{
			if( this._whereClause != whereClause )
			{
				this._whereClause = whereClause;
				this._whereClauseValid = null;
				this._dirty = true;
			}
		}

		/// <summary>
		/// Empty means there is nothing to write: the table is not excluded whole, has no where
		/// clause, and has no excluded columns other than unprepared ones. A table holding only
		/// unprepared columns is therefore empty, and ZFilter.ToJSON skips it.
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				var cols = true;

				foreach( ZExcludedColumn col in this._excludedColumns.Values )
				{
					if( !col.Unprepared )
					{
						cols = false;
						break;
					}
				}

				return (!this._excludeEntireTable && cols && String.IsNullOrEmpty(this._whereClause));
			}
		}

		public bool IsDirty
		{
			get
			{
				if( this._dirty )
				{
					return true;
				}

				foreach( ZExcludedColumn col in this._excludedColumns.Values )
				{
					if( col.Dirty )
					{
						return true;
					}
				}

				return false;
			}
		}

		public bool Valid
		{
			get
			{
				// Only an explicit false fails here; an unchecked clause passes. After that, every
				// excluded column, unprepared ones included, must be valid.
				if(_whereClauseValid == false) return false;

				foreach( ZExcludedColumn col in this._excludedColumns.Values )
				{
					if( !col.Valid )
					{
						return false;
					}
				}

				return true;
			}
		}

		public bool WhereClauseRefsUnsynchedCols
		{
			get
			{
				// A valid table never reports unsynched references, whatever
				// _whereClauseRefUnsynched holds.
				if (this.Valid)
				{
					return false;
				}

				if (_whereClauseRefUnsynched)
				{
					return true;
				}

				return false;
			}
		}

		public bool? WhereClauseValid
		{
			get
			{
				return this._whereClauseValid;
			}
		}

		protected ZFilteredTable()
		{
		}

		/// <summary>
		/// When the whole table is excluded, only "exclude":true is written, and any stored where
		/// clause and columns are left out. Otherwise a nonblank clause is written, with the token
		/// prefix when write-blocking. Every excluded column, unprepared ones included, is written
		/// as {"exclude":true}, plus "defval" when its default is not null.
		/// </summary>
		public void ToJSON(JsonWriter w)
		{
			w.WritePropertyName(this._object_id.ToString());
			w.WriteStartObject();

			w.WritePropertyName(FILTER_KEY_EXCLUDE);
			w.WriteValue(this._excludeEntireTable);

			if( !this._excludeEntireTable )
			{
				if (!string.IsNullOrWhiteSpace(_whereClause))
				{
					w.WritePropertyName(FILTER_KEY_WHERE);
					if (_whereClauseWriteBlocking)
					{
						w.WriteValue(WRITE_BLOCKING_TOKEN + _whereClause);
					}
					else
					{
						w.WriteValue(_whereClause);
					}

				}

				if( this._excludedColumns.Count > 0 )
				{
					w.WritePropertyName(FILTER_KEY_COLS);
					w.WriteStartObject();

					foreach( KeyValuePair<int, ZExcludedColumn> pair in this._excludedColumns )
					{
						w.WritePropertyName(pair.Key.ToString());
						w.WriteStartObject();

						w.WritePropertyName(FILTER_KEY_EXCLUDE);
						w.WriteValue(true);

						if( pair.Value.LanvadexDefaultValue != null )
						{
							w.WritePropertyName(FILTER_KEY_DEFAULT_VAL);
							w.WriteValue(pair.Value.LanvadexDefaultValue);
						}

						w.WriteEndObject();
					}

					w.WriteEndObject();
				}
			}

			w.WriteEndObject();
		}

		/// <summary>
		/// Starts with the reader on the table's id property and returns with it on the table's
		/// closing brace. Keys may come in any order, and unknown keys throw. Fields are assigned
		/// directly, so loading leaves _dirty unchanged, and a non-numeric id makes int.Parse
		/// throw.
		/// </summary>
		protected void FromJSON(JsonTextReader reader)
		{
			if( reader.TokenType != JsonToken.PropertyName )
			{
				throw FilterException.Create("Expected property name", reader);
			}

			this._object_id = int.Parse(reader.Value.ToString());

			reader.Read();

			if( reader.TokenType != JsonToken.StartObject )
			{
				throw FilterException.Create("Expected start of table object", reader);
			}

			reader.Read();

			while( reader.TokenType != JsonToken.EndObject )
			{
				if( reader.TokenType != JsonToken.PropertyName )
				{
					throw FilterException.Create("Expected property name", reader);
				}

				switch( (string)reader.Value )
				{
					case FILTER_KEY_EXCLUDE:
						reader.Read();
						if( !(reader.Value is bool) )
						{
							throw FilterException.Create("Expected boolean", reader);
						}
						this._excludeEntireTable = (bool)reader.Value;
						break;

					case FILTER_KEY_WHERE:
						_whereClause = reader.ReadAsString();
						// Any occurrence of the token sets the flag, and Replace removes every
						// occurrence, not only a leading one.
						if (_whereClause.Contains(WRITE_BLOCKING_TOKEN))
						{
							_whereClauseWriteBlocking = true;
							_whereClause = _whereClause.Replace(WRITE_BLOCKING_TOKEN, "");
						}
						else
						{
							_whereClauseWriteBlocking = false;
						}
						break;

					case FILTER_KEY_COLS:
						reader.Read();
						if( reader.TokenType != JsonToken.StartObject )
						{
							throw FilterException.Create("Expected start of cols object", reader);
						}
						reader.Read();

						while( reader.TokenType != JsonToken.EndObject )
						{
							// ColFromJSON leaves the reader on the column's closing brace; the
							// following Read moves to the next column id or to the end of cols.
							this.ColFromJSON(int.Parse(reader.Value.ToString()), reader);
							reader.Read();
						}
						break;

					default:
						throw FilterException.Create("Expected \"exclude\", \"where\", or \"cols\"", reader);
				}

				// Advances past the value or closing brace just handled, to the next key or the
				// table's end.
				reader.Read();
			}
		}

		/// <summary>
		/// Every listed column ends up excluded, because the value of its "exclude" key is read and
		/// ignored. Only "defval" is kept, and it is null when absent. Dictionary.Add makes a
		/// repeated column id throw.
		/// </summary>
		private void ColFromJSON(int colid, JsonTextReader reader)
		{
			string lanvadexDefaultValue = null;

			reader.Read();

			if( reader.TokenType != JsonToken.StartObject )
			{
				throw FilterException.Create("Expected start object", reader);
			}

			reader.Read();

			while( reader.TokenType != JsonToken.EndObject )
			{
				if( reader.TokenType != JsonToken.PropertyName )
				{
					throw FilterException.Create("Expected Property Name", reader);
				}

				switch( (string)reader.Value )
				{
					case FILTER_KEY_EXCLUDE:
						reader.Read();
						break;

					case FILTER_KEY_DEFAULT_VAL:
						lanvadexDefaultValue = reader.ReadAsString();
						break;

					default:
						throw FilterException.Create("Expected \"exclude\", or \"defval\"", reader);
				}

				reader.Read();
			}

			this._excludedColumns.Add(colid, this.DB.GetExcludedColumn(this._object_id, colid, lanvadexDefaultValue));
		}
	}
}
