/*
 * Loads and saves the access rules of one user or group for one DB file, kept as ACL rows in a SQL
 * Server table. For a database auth source with a user database, it also saves the password hash
 * and group membership. The constructor prepares parameterized commands and reads existing rows
 * into the base class's per-table map and a single any-table entry. SaveStateInMemory copies the
 * current edit into those entries. CommitToDB calls it, then writes user or group data and the ACL
 * rows inside transactions, with a second one when the user database has its own connection. Each
 * row's id is kept so a later save updates it instead of inserting.
 */
using System;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System.Data;

namespace Lanvadex.JaltenorLib.DB.SqlServer
{
	class Permissions : ZPermissions
	{
		/// <summary>
		/// Connection holding the ACL table.
		/// </summary>
		readonly ZSqlServerConn _conn;
		/// <summary>
		/// User database connection for a database source that has one; otherwise the same object
		/// as _conn.
		/// </summary>
		readonly ZSqlServerConn _userConn;

		SqlCommand _cmdCheckUser;
		SqlCommand _cmdSaveUser;

		SqlCommand _cmdCheckGroup;
		SqlCommand _cmdClearGroupMembership;
		SqlCommand _cmdMergeGroupMembership;

		SqlCommand _cmdGetACL;
		SqlCommand _cmdMergeACLRecord;

		/// <summary>
		/// A database source checks and writes its users and groups in its own tables; any other
		/// source checks the names against this DB file's ACL rows. An existing who is loaded with
		/// its ACL rows for the source's scheme, and a group of a database source with its members.
		/// </summary>
		public Permissions(ZSqlServerConn conn, AuthenticationSource authSource, string who, bool isGroup)
			: base(authSource, who, isGroup)
		{
			_conn = conn;
			var da = authSource as DatabaseAuthSource;
			_userConn = (da != null && da.UserDatabase != null) ? (ZSqlServerConn)da.UserDatabase.Connection : conn;

			// Table names cannot be SQL parameters, so the ACL table and the source's user and
			// group tables are formatted into the command text.
			string acl = string.Format("[lanvadex].[{0}{1}]", authSource.DBFile, DB_ACL_TABLE_SUFFIX);
			if (da != null)
			{
				_cmdCheckUser = NewCommand(_userConn, string.Format("SELECT [name] FROM {0} WHERE [name] = @name", da.UserTable), "@name");
				_cmdCheckGroup = NewCommand(_userConn, string.Format("SELECT COUNT(*) FROM {0} WHERE [groupname] = @groupname", da.GroupTable), "@groupname");
			}
			else
			{
				_cmdCheckUser = NewCommand(_conn, string.Format("SELECT [who] FROM {0} WHERE [who] = @name AND [scheme] = @scheme", acl), "@name", "@scheme");
				_cmdCheckGroup = NewCommand(_conn, string.Format("SELECT COUNT(*) FROM {0} WHERE [who] = @groupname AND [scheme] = @scheme", acl), "@groupname", "@scheme");
				// The scheme is fixed for this object, so it is set once here; UserExistsInDB and
				// GroupExistsInDB fill only the name.
				_cmdCheckUser.Parameters["@scheme"].Value = _cmdCheckGroup.Parameters["@scheme"].Value = authSource.Scheme;
			}
			// Save and membership commands are created only here; without a user database they
			// stay null.
			if (da != null && da.UserDatabase != null)
			{
				// Update first and insert only when no row matched, so saving an existing name
				// replaces its hash instead of adding a duplicate.
				_cmdSaveUser = NewCommand(_userConn, string.Format("UPDATE {0} SET [pass] = @pass WHERE [name] = @name; IF @@ROWCOUNT = 0 INSERT INTO {0} ([name], [pass]) VALUES (@name, @pass);", da.UserTable), "@name", "@pass");
				_cmdClearGroupMembership = NewCommand(_userConn, string.Format("DELETE FROM {0} WHERE [groupname] = @groupname", da.GroupTable), "@groupname");
				// Inserts a pair only when it is absent, so repeated usernames in the member list
				// produce one row.
				_cmdMergeGroupMembership = NewCommand(_userConn, string.Format("IF NOT EXISTS (SELECT * FROM {0} WHERE [groupname] = @groupname AND [username] = @username) INSERT INTO {0} ([username], [groupname]) VALUES (@username, @groupname);", da.GroupTable), "@groupname", "@username");
			}

			_cmdGetACL = NewCommand(_conn, string.Format("SELECT [id], [tbl_id], [op], [result], [priority] FROM {0} WHERE [who] = @who AND [scheme] = @scheme", acl), "@who", "@scheme");

			_cmdMergeACLRecord = _conn.CreateCommand();
			// Update by id, or insert when no row has that id; either way one bigint comes back.
			// It is @id after an update or the new identity after an insert, which lets
			// CommitPermission cast the scalar to long and keep it.
			_cmdMergeACLRecord.CommandText = string.Format("UPDATE {0} SET [tbl_id] = @tbl_id, [op] = @op, [result] = @result, [scheme] = @scheme, [who] = @who, [priority] = @priority WHERE [id] = @id; "
				+ "IF @@ROWCOUNT = 0 BEGIN INSERT INTO {0} ([tbl_id], [op], [result], [scheme], [who], [priority]) VALUES (@tbl_id, @op, @result, @scheme, @who, @priority); SELECT CAST(SCOPE_IDENTITY() AS bigint); END ELSE SELECT @id;", acl);
			// Typed numeric parameters here, unlike NewCommand's text-only ones, because id,
			// tbl_id and priority are numbers.
			_cmdMergeACLRecord.Parameters.Add("@id", SqlDbType.BigInt);
			_cmdMergeACLRecord.Parameters.Add("@tbl_id", SqlDbType.Int);
			_cmdMergeACLRecord.Parameters.Add("@op", SqlDbType.NVarChar, 50);
			_cmdMergeACLRecord.Parameters.Add("@result", SqlDbType.NVarChar, 6);
			_cmdMergeACLRecord.Parameters.Add("@scheme", SqlDbType.NVarChar, 300);
			_cmdMergeACLRecord.Parameters.Add("@who", SqlDbType.NVarChar, 100);
			_cmdMergeACLRecord.Parameters.Add("@priority", SqlDbType.Int);

			// A null who is a new entry: there are no rows or members to load, and UpdateState is
			// not reached.
			if (who == null) return;

			// Rows are stored under the DB form of the name, and the scheme string is derived from
			// that DB name.
			string dbWho = isGroup ? ZACL.UiToDbGroupname(who) : ZACL.UiToDbUsername(who);
			_cmdGetACL.Parameters["@who"].Value = dbWho;
			_cmdGetACL.Parameters["@scheme"].Value = ZACL.GetSchemeStringForDbUsername(dbWho, authSource.Scheme);
			using (var reader = _conn.ExecuteReader(_cmdGetACL))
			{
				while (reader.Read())
				{
					TblPermission p;
					// A null tbl_id marks a rule for any table; all such rows fold into the one
					// _anyTablePermission.
					if (reader.IsDBNull(1))
					{
						if (_anyTablePermission == null) _anyTablePermission = new TblPermission();
						p = _anyTablePermission;
					}
					else if (!_permissions.TryGetValue(reader.GetInt32(1), out p))
					{
						p = new TblPermission();
						_permissions.Add(reader.GetInt32(1), p);
					}
					long id = reader.GetInt64(0);
					// A null result column is loaded as DB_RESULT_UNSET.
					object result = reader.IsDBNull(3) ? DB_RESULT_UNSET : reader.GetString(3);
					// The op column chooses which of the four result and id pairs the row fills. A
					// row with an unknown op is dropped, though its table entry has already been
					// created.
					switch (reader.GetString(2))
					{
						case DB_OP_ADD: p.Add = result; p.idAdd = id; break;
						case DB_OP_MOD: p.Modify = result; p.idModify = id; break;
						case DB_OP_DEL: p.Delete = result; p.idDelete = id; break;
						case DB_OP_PULL: p.Pull = result; p.idPull = id; break;
					}
					// Each non-null priority overwrites the last, so the last such row read
					// decides _priority.
					if (!reader.IsDBNull(4)) _priority = reader.GetInt32(4);
				}
			}

			// Members are read only for a group of a database source whose group table exists.
			if (isGroup && da != null && da.UserDatabase != null && da.UserDatabase.TableExists(da.GroupTable))
			{
				foreach (DataRow r in da.UserDatabase.GetGroupMembers(who, da.GroupTable).Rows)
				{
					_groupMembers.Add((string)r["username"]);
				}
			}
			UpdateState();
		}

		/// <summary>
		/// Every parameter is created as nvarchar(300).
		/// </summary>
		private static SqlCommand NewCommand(ZSqlServerConn conn, string sql, params string[] parameters)
		{
			var cmd = conn.CreateCommand();
			cmd.CommandText = sql;
			foreach (var name in parameters)
			{
				cmd.Parameters.Add(name, SqlDbType.NVarChar, 300);
			}
			return cmd;
		}

		/// <summary>
		/// Copies the UI results for the current table _tbl into its entry, creating the entry if
		/// needed; nothing happens when nothing changed. Pull is written only for the any-table
		/// entry, so a table-specific entry keeps whatever Pull it loaded.
		/// </summary>
		public override void SaveStateInMemory()
		{
			if (!_dirty) return;

			TblPermission p;
			if (_tbl == DB_TABLE_ANY)
			{
				if (_anyTablePermission == null) _anyTablePermission = new TblPermission();
				p = _anyTablePermission;
			}
			else if (!_permissions.TryGetValue(_tbl.Value, out p))
			{
				p = new TblPermission();
				_permissions.Add(_tbl.Value, p);
			}

			p.Add = UiToDbResult(_addResult);
			p.Modify = UiToDbResult(_modResult);
			p.Delete = UiToDbResult(_delResult);
			if (_tbl == DB_TABLE_ANY){
				p.Pull = UiToDbResult(_pullResult);
			}

			_dirty = false;
		}

		void CommitPermission(int? tbl_id, TblPermission p)
		{
			if (!tbl_id.HasValue)
			{
				_cmdMergeACLRecord.Parameters["@tbl_id"].Value = System.DBNull.Value;
			}
			else
			{
				_cmdMergeACLRecord.Parameters["@tbl_id"].Value = tbl_id;
			}

			_cmdMergeACLRecord.Parameters["@id"].Value = p.idAdd;
			_cmdMergeACLRecord.Parameters["@op"].Value = DB_OP_ADD;
			_cmdMergeACLRecord.Parameters["@result"].Value = p.Add;
			p.idAdd = (long)_conn.ExecuteScalar(_cmdMergeACLRecord);

			_cmdMergeACLRecord.Parameters["@id"].Value = p.idModify;
			_cmdMergeACLRecord.Parameters["@op"].Value = DB_OP_MOD;
			_cmdMergeACLRecord.Parameters["@result"].Value = p.Modify;
			p.idModify = (long)_conn.ExecuteScalar(_cmdMergeACLRecord);

			_cmdMergeACLRecord.Parameters["@id"].Value = p.idDelete;
			_cmdMergeACLRecord.Parameters["@op"].Value = DB_OP_DEL;
			_cmdMergeACLRecord.Parameters["@result"].Value = p.Delete;
			p.idDelete = (long)_conn.ExecuteScalar(_cmdMergeACLRecord);

			// SaveACLEntries passes null for the any-table entry; the pull row is written only
			// when tbl_id equals DB_TABLE_ANY.
			if (tbl_id == DB_TABLE_ANY)
			{
				_cmdMergeACLRecord.Parameters["@id"].Value = p.idPull;
				_cmdMergeACLRecord.Parameters["@op"].Value = DB_OP_PULL;
				_cmdMergeACLRecord.Parameters["@result"].Value = p.Pull;
				p.idPull = (long)_conn.ExecuteScalar(_cmdMergeACLRecord);
			}

		}

		/// <summary>
		/// Replaces a group's membership: all its rows are deleted, then one row is inserted per
		/// entry in _groupMembers. Calls for non-groups or a null name do nothing.
		/// </summary>
		void CommitGroupMembership(string groupname)
		{
			if (!this._isGroup) return;
			if (groupname == null) return;

			_cmdClearGroupMembership.Parameters["@groupname"].Value = groupname;
			_userConn.ExecuteNonQuery(_cmdClearGroupMembership);

			if (_groupMembers != null)
			{
				_cmdMergeGroupMembership.Parameters["@groupname"].Value = groupname;
				foreach (var username in _groupMembers)
				{
					_cmdMergeGroupMembership.Parameters["@username"].Value = username;
					_userConn.ExecuteNonQuery(_cmdMergeGroupMembership);
				}
			}
		}

		/// <summary>
		/// True when the check query returns at least one row.
		/// </summary>
		public override bool UserExistsInDB(string username)
		{
			bool found = false;
			_cmdCheckUser.Parameters["@name"].Value = username;
			using (var reader = _userConn.ExecuteReader(_cmdCheckUser))
			{
				while (reader.Read())
				{
					found = true;
				}
			}
			return found;
		}

		public override bool GroupExistsInDB(string groupname)
		{
			_cmdCheckGroup.Parameters["@groupname"].Value = groupname;
			// COUNT(*) comes back as an int, hence the cast.
			var found = (int)_userConn.ExecuteScalar(_cmdCheckGroup);
			return found > 0;
		}
 
		/// <summary>
		/// who defaults to the loaded name. The any-table entry is written first, then each table's
		/// entry, all in transaction tx.
		/// </summary>
		public override void SaveACLEntries(DbTransaction tx, string who = null)
		{
			if (who == null) who = _who;

			_cmdMergeACLRecord.Transaction = (SqlTransaction)tx;

			// The built-in "anyone" is stored with an empty scheme; every other name gets the
			// source's scheme.
			_cmdMergeACLRecord.Parameters["@scheme"].Value = (who == "anyone") ? ("") : _authSource.Scheme;
			_cmdMergeACLRecord.Parameters["@who"].Value = who;

			// Only named groups carry a priority; users and the two built-in groups store NULL.
			if (_isGroup &&
				(who != "anyone") &&
				(who != "any_authenticated_user")
			){
				_cmdMergeACLRecord.Parameters["@priority"].Value = _priority;
			}
			else
			{
				_cmdMergeACLRecord.Parameters["@priority"].Value = DBNull.Value;
			}

			if (_anyTablePermission != null)
			{
				CommitPermission(null, _anyTablePermission);
			}
			foreach (var pair in _permissions)
			{
				CommitPermission(pair.Key, pair.Value);				
			}
		}

		/// <summary>
		/// SaveStateInMemory runs first, so the latest edit is included before anything is written.
		/// </summary>
		public override void CommitToDB(string username, string pass)
		{
			this.SaveStateInMemory();

			var myTx = _conn.BeginTransaction(IsolationLevel.Unspecified);
			SqlTransaction userTx = myTx;
			SqlTransaction extraUserTx = null;
			try
			{
				if (_authSource.Key == "Database")
				{
					// A user database on another connection needs its own transaction, since one
					// SqlTransaction covers one connection.
					if (_conn != _userConn)
					{
						// we end up with two transactions here only
						// because _isGroup is determined by content
						// that has possibly changed.
						extraUserTx = _userConn.BeginTransaction(IsolationLevel.Unspecified);
						userTx = extraUserTx;
					}

					// A user is saved when new (_who is null) or when pass differs from
					// DEFAULT_UNCHANGED_PASS. For example, editing an existing user while leaving
					// the password at that marker skips the write and keeps the stored hash.
					var save_user =
						(!_isGroup)
						&&
						(
							(_who == null)
							||
							(pass != DEFAULT_UNCHANGED_PASS)
						)
					;

					if (save_user)
					{
						_cmdSaveUser.Transaction = userTx;

						_cmdSaveUser.Parameters["@name"].Value = _who ?? username;
						// Only the BCrypt hash of pass is stored.
						_cmdSaveUser.Parameters["@pass"].Value = BCrypt.Net.BCrypt.HashPassword(pass);
						_userConn.ExecuteNonQuery(_cmdSaveUser);
					}
					else if (
						(_who != "Anyone") &&
						(_who != "Any Authenticated User")
					){
						var da = (DatabaseAuthSource)_authSource;
						_cmdMergeGroupMembership.Transaction = userTx;
						_cmdClearGroupMembership.Transaction = userTx;
						if (!da.UserDatabase.IsView(da.GroupTable, userTx))
						{
							// with views, we can't be certain how to do the update,
							// so we'll just do nothing.
							//
							CommitGroupMembership(_who ?? username);
						}
					}
				}

				// The ACL rows are keyed by the username argument in DB form, not by _who.
				string who_sql = _isGroup ? ZACL.UiToDbGroupname(username) : ZACL.UiToDbUsername(username);

				SaveACLEntries(myTx, who_sql);

				// The user-database transaction commits before the ACL transaction.
				if (extraUserTx != null) extraUserTx.Commit();

				myTx.Commit();
			}
			catch 
			{
				// On any failure both transactions are rolled back and the exception is rethrown.
				myTx.Rollback();
				if (extraUserTx != null) extraUserTx.Rollback();
				throw;
			}
		}

	}

}
