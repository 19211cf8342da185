/*
 * Holds a set of database users plus a cache of per-table filters keyed by table object id, and
 * converts the tables to and from a JSON document. Tables are fetched from DB on first request and
 * then cached, so later requests for the same id return the same instance. Changes to users or
 * priority set _dirty, and IsDirty also asks each cached table. ToJSON and FromJSON carry only
 * compat_level and the tables, not the users or the priority; persisting goes through SaveToDB.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Data.Common;
using Newtonsoft.Json;
using System.IO;
using System.Text;

namespace Lanvadex.JaltenorLib.DB
{
	public abstract class ZFilter
	{
		/// <summary>
		/// Supplies every table this filter caches, both on a cache miss and while parsing JSON.
		/// </summary>
		internal abstract ZDatabase DB { get; }

		public AuthenticationSource AuthSource { get; set; }

		/// <summary>
		/// Nothing in this class assigns _id, so it reads null unless a subclass sets it.
		/// </summary>
		public long? ID
		{
			get { return this._id; }
		}

		#region SaveToDB required
		public abstract void SaveToDB(DbTransaction tx);
		#endregion

		public abstract bool TableCanBeExcluded(IZHostTable tbl);
		public abstract bool TableCanBeIncluded(IZHostTable tbl);

		protected readonly string _dbfile;
		protected long? _id = null;
		protected Dictionary<int, ZFilteredTable> _tables = new Dictionary<int, ZFilteredTable>();
		protected List<string> _dbUsers = new List<string>();
		/// <summary>
		/// Null means no priority has been assigned.
		/// </summary>
		private int? _priority;
		protected bool _dirty;

		protected ZFilter(string dbfile)
		{
			this._dbfile = dbfile;

			this._tables = new Dictionary<int, ZFilteredTable>();
			this._dbUsers = new List<string>();
		}

		public ReadOnlyCollection<string> Users
		{
			get
			{
				return this._dbUsers.AsReadOnly();
			}
		}

		/// <summary>
		/// Looks up the cache by hostTable.ObjectId; on a miss DB supplies the table and it is
		/// stored, so later calls for that id, through either overload, return this instance.
		/// </summary>
		public ZFilteredTable Table(IZHostTable hostTable)
		{
			ZFilteredTable tbl;

			if( !this._tables.TryGetValue(hostTable.ObjectId, out tbl) )
			{
				tbl = this.DB.GetFilteredTable(hostTable);

				this._tables.Add(hostTable.ObjectId, tbl);
			}

			return tbl;
		}

		/// <summary>
		/// Same cache as the overload above; the miss goes through DB's lookup by id.
		/// </summary>
		public ZFilteredTable Table(int object_id)
		{
			ZFilteredTable tbl;

			if( !this._tables.TryGetValue(object_id, out tbl) )
			{
				tbl = this.DB.GetFilteredTable(object_id);
				
				this._tables.Add(object_id, tbl);
			}

			return tbl;
		}

		/// <summary>
		/// Reads only the cache and never calls DB: an id never requested and a cached table that
		/// IsEmpty both give false.
		/// </summary>
		public bool HasTable(int object_id)
		{
			ZFilteredTable tbl;

			if (this._tables.TryGetValue(object_id, out tbl))
			{
				return !tbl.IsEmpty;
			}

			return false;
		}

		/// <summary>
		/// Remove then Add replaces a cached table with the same id without a duplicate-key
		/// exception. The filter's own flag is not set here, but the new table's IsDirty still
		/// counts.
		/// </summary>
		public void AddOrUpdateTable(ZFilteredTable tbl)
		{
			this._tables.Remove(tbl.ObjectId);
			this._tables.Add(tbl.ObjectId, tbl);
		}

		/// <summary>
		/// Adding a user already in the list is ignored and leaves the filter clean.
		/// </summary>
		public void AddUser(string dbUser)
		{
			if( AddWithoutMarkingDirty(dbUser) )
			{
				this._dirty = true;
			}
		}

		/// <summary>
		/// Returns true only when the user was appended; _dirty is left alone.
		/// </summary>
		internal bool AddWithoutMarkingDirty(string dbUser)
		{
			if( !this._dbUsers.Contains(dbUser) )
			{
				this._dbUsers.Add(dbUser);

				return true;
			}

			return false;
		}

		public int? GetPriority()
		{
			return _priority;
		}

		/// <summary>
		/// Marks dirty even when the value is unchanged, so SetPriority(3) called twice still
		/// dirties.
		/// </summary>
		public void SetPriority(int? priority)
		{
			SetPriorityWithoutMarkingDirty(priority);
			this._dirty = true;
		}

		public void SetPriorityWithoutMarkingDirty(int? priority)
		{
			this._priority = priority;
		}

		/// <summary>
		/// Removing a user who is not in the list does nothing and keeps the filter clean.
		/// </summary>
		public void RemoveUser(string dbUser)
		{
			if( !this._dbUsers.Contains(dbUser) )
			{
				return;
			}

			this._dbUsers.Remove(dbUser);

			this._dirty = true;
		}

		/// <summary>
		/// Tables never requested are not in the cache and so are not consulted.
		/// </summary>
		public bool IsDirty
		{
			get
			{
				if( this._dirty )
				{
					return true;
				}

				foreach( ZFilteredTable tbl in this._tables.Values )
				{
					if( tbl.IsDirty )
					{
						return true;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// A filter with no users is never valid. A table whose validity check throws
		/// DrasanexManagerException counts as invalid rather than letting the exception escape.
		/// </summary>
		public bool Valid
		{
			get
			{
				if( this._dbUsers.Count == 0 )
				{
					return false;
				}

				foreach( ZFilteredTable tbl in this._tables.Values )
				{
					try
					{
						if( !tbl.Valid )
						{
							return false;
						}
					}
					catch( DrasanexManagerException )
					{
						return false;
					}
				}

				return true;
			}
		}

		/// <summary>
		/// Accepts only {} or compat_level followed by tbls, in that key order. For example,
		/// {"compat_level":1} fails with "Expected tbls" because the reader reaches EndObject.
		/// Tables are appended with Dictionary.Add, so an id already cached throws.
		/// </summary>
		protected void FromJSON(string JSON)
		{
			JsonTextReader reader = new JsonTextReader(new StringReader(JSON));

			reader.Read();

			if( reader.TokenType != JsonToken.StartObject )
			{
				throw FilterException.Create("Expected start object", reader);
			}

			reader.Read();

			if( reader.TokenType == JsonToken.EndObject )
			{
				return;
			}

			if( reader.TokenType != JsonToken.PropertyName || (string)reader.Value != "compat_level" )
			{
				throw FilterException.Create("Expected compat_level", reader);
			}

			// ReadAsInt32 consumes the value token, so a missing value or any number other than 1
			// fails here.
			if( reader.ReadAsInt32() != 1 )
			{
				throw FilterException.Create("Expected compat_level 1", reader);
			}

			reader.Read();

			if( reader.TokenType != JsonToken.PropertyName || (string)reader.Value != "tbls" )
			{
				throw FilterException.Create("Expected tbls", reader);
			}

			reader.Read();

			if( reader.TokenType != JsonToken.StartObject )
			{
				throw FilterException.Create("Expected start of tbls object", reader);
			}

			// The reader now sits on the first table's id property, or on the closing brace of an
			// empty tbls.
			reader.Read();

			while( reader.TokenType != JsonToken.EndObject  )
			{
				if( reader.TokenType == JsonToken.PropertyName )
				{
					ZFilteredTable tbl = this.DB.GetFilteredTable(reader);
					this._tables.Add(tbl.ObjectId, tbl);

					reader.Read(); // throw away filtered tbl end object token
				}
			}
		}

		/// <summary>
		/// The result is an empty string unless at least one table was written. With two cached
		/// tables that are both IsEmpty, {"compat_level":1,"tbls":{}} is built but discarded.
		/// </summary>
		protected string ToJSON(Formatting format)
		{
			int hasTables = 0;
			StringBuilder sb = new StringBuilder();

			using( JsonWriter w = new JsonTextWriter(new StringWriter(sb)) )
			{
				w.Formatting = format;

				w.WriteStartObject();

				w.WritePropertyName("compat_level");
				w.WriteValue(1);

				if( (this._tables != null) && (this._tables.Count > 0) )
				{
					w.WritePropertyName("tbls");
					w.WriteStartObject();

					foreach( KeyValuePair<int, ZFilteredTable> pair in this._tables )
					{
						if( !pair.Value.IsEmpty )
						{
							pair.Value.ToJSON(w);
							hasTables++;
						}
					}

					w.WriteEndObject();
				}

				w.WriteEndObject();
			}

			if( hasTables > 0 )
			{
				return sb.ToString();
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// Reading HostTable.Name forces the lazy host-table lookup, and any exception from it is
		/// printed and marks that object id as missing. Keys are copied with ToList so removal
		/// inside the loop is allowed, and each id's result is remembered in objCheckedExist.
		/// </summary>
		public void RemoveInvalidTables()
		{
			var objCheckedExist = new Dictionary<int, bool>();

			if(this._tables != null)
			foreach (int key in this._tables.Keys.ToList())
			{
				bool isInvalidTbl = false;
				var filterTable = this._tables[key];
				var objId = filterTable.ObjectId;
				try
				{
					if (objCheckedExist.ContainsKey(objId))
					{
						isInvalidTbl = !objCheckedExist[objId];
					}
					else
					{
						var hostTbl = filterTable.HostTable;
						var hostTblName = hostTbl.Name;
						objCheckedExist[objId] = true;
					}
				}
				catch (Exception e)
				{
					Console.WriteLine(e.ToString());
					objCheckedExist[objId] = false;
					isInvalidTbl = true;
				}

				if (isInvalidTbl)
				{
					this._tables.Remove(key);
				}
			}
		}

		/// <summary>
		/// Joins the users' UI names with a comma and a space; no users give an empty string.
		/// </summary>
		public string UserList()
		{
			string users = "";
			foreach (var user in this.Users)
			{
				if (users.Length > 0)
					users += ", ";
				users += ZACL.DbToUiName(user);
			}

			return users;
		}

		/// <summary>
		/// Copies the names first because RemoveUser changes the list that Users wraps, and
		/// changing a list while enumerating it throws. Each removal marks dirty, so an empty list
		/// leaves the filter clean.
		/// </summary>
		public void ClearUserList()
		{
			var tmpUsers = new List<string>();

			foreach (var user in this.Users)
			{
				tmpUsers.Add(user);
			}

			foreach (var user in tmpUsers)
			{
				RemoveUser(user);
			}
		}
	}
}
