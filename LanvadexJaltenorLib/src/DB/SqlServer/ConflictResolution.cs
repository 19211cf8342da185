/*
 * Reads and writes per-table conflict rules and column merge rules kept in SQL Server tables of
 * the lanvadex schema, using the owning SqlServerDatabase's connection. Reads fill every situation
 * that has no stored row from CreateDefaultRuleForSituation. Saves mirror this inside one
 * transaction per call: a rule flagged as default deletes its row, and any other rule is written
 * by an UPDATE followed by an INSERT only when no row matched. Column merge rules pack a
 * text-merge attempt and its fallback action into one integer, unpacked on read and repacked on
 * write.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace Lanvadex.JaltenorLib.DB.SqlServer
{
	using SQL_ConflictAction = ZConflictResolution.ConflictAction;
	using SQL_ConflictSituation = ZConflictResolution.ConflictSituation;

	/// <summary>
	/// Binds the base conflict-rule API to SQL Server; every query here runs on
	/// _db.SqlServerConnection.
	/// </summary>
	internal class ConflictResolution : ZConflictResolution
	{
		private readonly SqlServerDatabase _db; // this is here to avoid a bunch of casting.

		public ConflictResolution(SqlServerDatabase db)
		{
			this._db = db;
		}

		/// <summary>
		/// Every out parameter is assigned before return. The four record rules come from
		/// rules_record or, failing that, from CreateDefaultRuleForSituation. rules_FkConflict
		/// holds one entry per foreign key of the table that points at another table.
		/// </summary>
		public override void GetConflictRules(int tbl_id, out ConflictRule rule_DelAfterMod, out ConflictRule rule_ModAfterDel, out ConflictRule rule_ModAfterMod, out ConflictRule rule_PkConflict, out List<ConflictRule> rules_FkConflict)
		{
			// hasIpk goes to every default-rule call, so defaults can differ by whether
			// TableHasIpk holds for this table.
			bool hasIpk = this._db.TableHasIpk(tbl_id);
			SqlCommand cmd = this._db.SqlServerConnection.CreateCommand();
			cmd.CommandText = "SELECT sit, act FROM [lanvadex].[rules_record] WHERE tbl_id=@tbl_id;";
			cmd.Parameters.Add("@tbl_id", System.Data.SqlDbType.Int);
			// Parameter types are declared before Prepare and values are set afterward; the value
			// is bound when the command executes.
			cmd.Prepare();
			cmd.Parameters["@tbl_id"].Value = tbl_id;

			// Start from null so the checks after the loop can tell which situations had no row.
			rule_DelAfterMod = null;
			rule_ModAfterDel = null;
			rule_ModAfterMod = null;
			rule_PkConflict = null;

			using (SqlDataReader reader = this._db.SqlServerConnection.ExecuteReader(cmd, System.Data.CommandBehavior.Default))
			{
				while (reader.Read())
				{
					ConflictRule rule = new ConflictRule();

					// sit is cast straight from the stored integer; a value matching none of the
					// four situations below is read but never assigned to an output.
					SQL_ConflictSituation sit = (SQL_ConflictSituation)reader.GetInt32(0);
					// A row whose act is NULL still yields a rule, built as the default for that
					// situation with no foreign key (id 0, empty name).
					if (reader.IsDBNull(1))
					{
						// special case: NULL == the default action for this given situation
						rule = CreateDefaultRuleForSituation(hasIpk, sit, 0, "");
					}
					else
					{
						rule.IsDefaultAction = false;
						rule.Sit = sit;
						rule.Act = (ConflictAction)reader.GetInt32(1);
					}

					// If several rows carry the same situation, the last one read wins.
					if (rule.Sit == SQL_ConflictSituation.SITUATION_DEL_AFTER_MOD)
						rule_DelAfterMod = rule;
					else if (rule.Sit == SQL_ConflictSituation.SITUATION_MOD_AFTER_DEL)
						rule_ModAfterDel = rule;
					else if (rule.Sit == SQL_ConflictSituation.SITUATION_MOD_AFTER_MOD)
						rule_ModAfterMod = rule;
					else if (rule.Sit == SQL_ConflictSituation.SITUATION_PK_COLLISION)
						rule_PkConflict = rule;
				}
			}
			// A situation with no row at all gets the same default as one whose act is NULL.
			if (null == rule_DelAfterMod)
				rule_DelAfterMod = CreateDefaultRuleForSituation(hasIpk, SQL_ConflictSituation.SITUATION_DEL_AFTER_MOD, 0, "");
			if (null == rule_ModAfterDel)
				rule_ModAfterDel = CreateDefaultRuleForSituation(hasIpk, SQL_ConflictSituation.SITUATION_MOD_AFTER_DEL, 0, "");
			if (null == rule_ModAfterMod)
				rule_ModAfterMod = CreateDefaultRuleForSituation(hasIpk, SQL_ConflictSituation.SITUATION_MOD_AFTER_MOD, 0, "");
			if (null == rule_PkConflict)
				rule_PkConflict = CreateDefaultRuleForSituation(hasIpk, SQL_ConflictSituation.SITUATION_PK_COLLISION, 0, "");

			// foreign keys, when things are inserted, are a separate special case

			{
				SqlCommand cmd_fk = this._db.SqlServerConnection.CreateCommand();
				// The LEFT OUTER JOIN keeps every foreign key of the table even without a stored
				// rule (r.act is then NULL). Joining on sit picks only insert-time rules, and
				// foreign keys that refer back to the table itself are left out.
				cmd_fk.CommandText = "SELECT f.[object_id], f.name, r.act FROM sys.foreign_keys f "
										+ "LEFT OUTER JOIN [lanvadex].[rules_fk] r "
										+ "ON r.fk_id = f.[object_id] AND r.sit=@sit "
										+ "WHERE f.parent_object_id=@tbl_id AND f.referenced_object_id<>@tbl_id;";
				cmd_fk.Parameters.Add("@sit", System.Data.SqlDbType.Int);
				cmd_fk.Parameters.Add("@tbl_id", System.Data.SqlDbType.Int);
				cmd_fk.Prepare();
				cmd_fk.Parameters["@sit"].Value = SQL_ConflictSituation.SITUATION_FK_VIOLATION_ON_INSERT;
				cmd_fk.Parameters["@tbl_id"].Value = tbl_id;
				// The list is created before reading, so a table without foreign keys yields an
				// empty list rather than null.
				rules_FkConflict = new List<ConflictRule>();
				using (SqlDataReader reader = this._db.SqlServerConnection.ExecuteReader(cmd_fk, System.Data.CommandBehavior.Default))
				{
					while (reader.Read())
					{
						ConflictRule rule = new ConflictRule();

						int fk_id = reader.GetInt32(0);
						string fk_name = reader.GetString(1);
						// A NULL act means no stored rule for this key; the default still carries
						// fk_id and fk_name so a later save can address this key.
						if (reader.IsDBNull(2))
						{
							// special case: NULL == the default action for this given situation
							rule = CreateDefaultRuleForSituation(hasIpk, SQL_ConflictSituation.SITUATION_FK_VIOLATION_ON_INSERT, fk_id, fk_name);
						}
						else
						{
							rule.IsDefaultAction = false;
							rule.Sit = SQL_ConflictSituation.SITUATION_FK_VIOLATION_ON_INSERT;
							rule.ForeignKeyObjectId = fk_id;
							rule.ForeignKeyName = fk_name;
							rule.Act = (ConflictAction)reader.GetInt32(2);
						}
						rules_FkConflict.Add(rule);
					}
				}
			}
		}

		/// <summary>
		/// Writes all rules in one transaction: either every rule is stored, or on any exception
		/// the rollback undoes the partial writes and the exception propagates. Each rule carries
		/// its own Sit, so rows are keyed by the rule, not by argument position.
		/// </summary>
		public override void SaveConflictRules(int tbl_id, ConflictRule rule_ModAfterDel, ConflictRule rule_DelAfterMod, ConflictRule rule_ModAfterMod, ConflictRule rule_PkConflict, List<ConflictRule> rules_FkConflict)
		{
			SqlTransaction trans = this._db.SqlServerConnection.BeginTransaction(System.Data.IsolationLevel.Unspecified);
			try
			{
				this.SaveConflictRule(trans, tbl_id, rule_ModAfterDel);
				this.SaveConflictRule(trans, tbl_id, rule_DelAfterMod);
				this.SaveConflictRule(trans, tbl_id, rule_ModAfterMod);
				this.SaveConflictRule(trans, tbl_id, rule_PkConflict);
				foreach (ConflictRule f in rules_FkConflict)
				{
					this.SaveFkConflictRule(trans, f);
				}
				trans.Commit();
			}
			catch (Exception)
			{
				trans.Rollback();
				throw;
			}
		}

		/// <summary>
		/// Stores one record rule keyed by (tbl_id, rule.Sit). A default rule is stored as the
		/// absence of a row, which GetConflictRules turns back into the default; any other rule is
		/// upserted.
		/// </summary>
		private void SaveConflictRule(SqlTransaction trans, int tbl_id, ConflictRule rule)
		{
			if (rule.IsDefaultAction)
			{
				SqlCommand cmd = this._db.SqlServerConnection.CreateCommand();
				cmd.Transaction = trans;
				cmd.CommandText = "DELETE FROM [lanvadex].[rules_record] WHERE tbl_id=@tbl_id AND sit=@sit;";
				cmd.Parameters.Add("@tbl_id", System.Data.SqlDbType.Int);
				cmd.Parameters.Add("@sit", System.Data.SqlDbType.Int);
				cmd.Prepare();
				cmd.Parameters["@tbl_id"].Value = tbl_id;
				cmd.Parameters["@sit"].Value = rule.Sit;
				this._db.SqlServerConnection.ExecuteNonQuery(cmd);
			}
			else
			{
				SqlCommand cmd_upd = this._db.SqlServerConnection.CreateCommand();
				cmd_upd.Transaction = trans;
				cmd_upd.CommandText = "UPDATE [lanvadex].[rules_record] SET act=@act WHERE tbl_id=@tbl_id AND sit=@sit;";
				cmd_upd.Parameters.Add("@tbl_id", System.Data.SqlDbType.Int);
				cmd_upd.Parameters.Add("@sit", System.Data.SqlDbType.Int);
				cmd_upd.Parameters.Add("@act", System.Data.SqlDbType.Int);
				cmd_upd.Prepare();
				cmd_upd.Parameters["@tbl_id"].Value = tbl_id;
				cmd_upd.Parameters["@sit"].Value = rule.Sit;
				cmd_upd.Parameters["@act"].Value = rule.Act;
				// Update-then-insert: zero affected rows means no row existed yet, so one is
				// inserted; an existing row is overwritten in place, keeping one row per table and
				// situation.
				if (0 == this._db.SqlServerConnection.ExecuteNonQuery(cmd_upd))
				{
					SqlCommand cmd_ins = this._db.SqlServerConnection.CreateCommand();
					cmd_ins.Transaction = trans;
					cmd_ins.CommandText = "INSERT INTO [lanvadex].[rules_record] (tbl_id, sit, act) VALUES (@tbl_id, @sit, @act);";
					cmd_ins.Parameters.Add("@tbl_id", System.Data.SqlDbType.Int);
					cmd_ins.Parameters.Add("@sit", System.Data.SqlDbType.Int);
					cmd_ins.Parameters.Add("@act", System.Data.SqlDbType.Int);
					cmd_ins.Prepare();
					cmd_ins.Parameters["@tbl_id"].Value = tbl_id;
					cmd_ins.Parameters["@sit"].Value = rule.Sit;
					cmd_ins.Parameters["@act"].Value = rule.Act;
					this._db.SqlServerConnection.ExecuteNonQuery(cmd_ins);
				}
			}
		}

		/// <summary>
		/// Same delete-or-upsert scheme as SaveConflictRule, but rules_fk rows are keyed by the
		/// foreign key's object id and situation only, without tbl_id.
		/// </summary>
		private void SaveFkConflictRule(SqlTransaction trans, ConflictRule rule)
		{
			if (rule.IsDefaultAction)
			{
				SqlCommand cmd = this._db.SqlServerConnection.CreateCommand();
				cmd.Transaction = trans;
				cmd.CommandText = "DELETE FROM [lanvadex].[rules_fk] WHERE fk_id=@fk_id AND sit=@sit;";
				cmd.Parameters.Add("@fk_id", System.Data.SqlDbType.Int);
				cmd.Parameters.Add("@sit", System.Data.SqlDbType.Int);
				cmd.Prepare();
				cmd.Parameters["@fk_id"].Value = rule.ForeignKeyObjectId;
				cmd.Parameters["@sit"].Value = rule.Sit;
				this._db.SqlServerConnection.ExecuteNonQuery(cmd);
			}
			else
			{
				SqlCommand cmd_upd = this._db.SqlServerConnection.CreateCommand();
				cmd_upd.Transaction = trans;
				cmd_upd.CommandText = "UPDATE [lanvadex].[rules_fk] SET act=@act WHERE fk_id=@fk_id AND sit=@sit;";
				cmd_upd.Parameters.Add("@fk_id", System.Data.SqlDbType.Int);
				cmd_upd.Parameters.Add("@sit", System.Data.SqlDbType.Int);
				cmd_upd.Parameters.Add("@act", System.Data.SqlDbType.Int);
				cmd_upd.Prepare();
				cmd_upd.Parameters["@fk_id"].Value = rule.ForeignKeyObjectId;
				cmd_upd.Parameters["@sit"].Value = rule.Sit;
				cmd_upd.Parameters["@act"].Value = rule.Act;
				if (0 == this._db.SqlServerConnection.ExecuteNonQuery(cmd_upd))
				{
					SqlCommand cmd_ins = this._db.SqlServerConnection.CreateCommand();
					cmd_ins.Transaction = trans;
					cmd_ins.CommandText = "INSERT INTO [lanvadex].[rules_fk] (fk_id, sit, act) VALUES (@fk_id, @sit, @act);";
					cmd_ins.Parameters.Add("@fk_id", System.Data.SqlDbType.Int);
					cmd_ins.Parameters.Add("@sit", System.Data.SqlDbType.Int);
					cmd_ins.Parameters.Add("@act", System.Data.SqlDbType.Int);
					cmd_ins.Prepare();
					cmd_ins.Parameters["@fk_id"].Value = rule.ForeignKeyObjectId;
					cmd_ins.Parameters["@sit"].Value = rule.Sit;
					cmd_ins.Parameters["@act"].Value = rule.Act;
					this._db.SqlServerConnection.ExecuteNonQuery(cmd_ins);
				}
			}
		}

		/// <summary>
		/// The table-wide default comes from the row whose col_id is NULL, and per-column rules
		/// come from the other rows. column_rules maps col_id to its rule and is empty, not null,
		/// when no column has a row.
		/// </summary>
		public override void GetColumnMergeRules(int tbl_id, out ColumnMergeRule default_rule, out IDictionary<int, ColumnMergeRule> column_rules)
		{
			SqlCommand cmd = this._db.SqlServerConnection.CreateCommand();
			cmd.CommandText = "SELECT act FROM [lanvadex].[rules_column] WHERE tbl_id=@tbl_id AND col_id IS NULL;";
			cmd.Parameters.Add("@tbl_id", System.Data.SqlDbType.Int);
			cmd.Prepare();
			cmd.Parameters["@tbl_id"].Value = tbl_id;

			default_rule = null;
			column_rules = new Dictionary<int, ColumnMergeRule>();

			using (SqlDataReader reader = this._db.SqlServerConnection.ExecuteReader(cmd, System.Data.CommandBehavior.Default))
			{
				while (reader.Read())
				{
					int acti = reader.GetInt32(0);

					SQL_ConflictAction act;
					SQL_ConflictAction fallbackact = 0;

					// we store 2 actions in a single integer in the database
					// (the primary action, and the fallback action if the first fails)
					// so we have to check for the ATTEMPT_TEXT_MERGE bit
					if (0 != (acti & (int)SQL_ConflictAction.ACTION_ATTEMPT_TEXT_MERGE))
					{
						// the first action is a textmerge attempt
						act = SQL_ConflictAction.ACTION_ATTEMPT_TEXT_MERGE;
						// XOR clears only the text-merge bit and leaves the fallback. For example,
						// a stored ACTION_ATTEMPT_TEXT_MERGE | ACTION_ACCEPT gives act
						// ACTION_ATTEMPT_TEXT_MERGE with fallback ACTION_ACCEPT. Without the bit,
						// the fallback stays 0.
						fallbackact = (SQL_ConflictAction)acti ^ SQL_ConflictAction.ACTION_ATTEMPT_TEXT_MERGE;
					}
					else
					{
						// the first action is NOT a textmerge attempt, so
						// just take it as-is
						act = (SQL_ConflictAction)acti;
					}
					// If more than one col_id-NULL row exists, the last one read becomes the
					// default.
					default_rule = new ColumnMergeRule(act, fallbackact);
				}
			}

			// With no stored default, the default is ACTION_ACCEPT with no fallback. It is marked
			// IsDefaultDefault and passed through the ColumnMergeRule constructor that takes
			// another rule.
			if (default_rule == null)
			{
				ColumnMergeRule defaultDefault = new ColumnMergeRule(SQL_ConflictAction.ACTION_ACCEPT, 0);
				defaultDefault.IsDefaultDefault = true;
				default_rule = new ColumnMergeRule(defaultDefault);
			}

			SqlCommand cmd_c = this._db.SqlServerConnection.CreateCommand();
			cmd_c.CommandText = "SELECT act, col_id FROM [lanvadex].[rules_column] WHERE tbl_id=@tbl_id AND col_id IS NOT NULL;";
			cmd_c.Parameters.Add("@tbl_id", System.Data.SqlDbType.Int);
			cmd_c.Prepare();
			cmd_c.Parameters["@tbl_id"].Value = tbl_id;
			using (SqlDataReader reader = this._db.SqlServerConnection.ExecuteReader(cmd_c, System.Data.CommandBehavior.Default))
			{
				while (reader.Read())
				{
					int acti = reader.GetInt32(0);
					int col_id = reader.GetInt32(1);
					SQL_ConflictAction act;
					SQL_ConflictAction fallbackact = 0;

					// we store 2 actions in a single integer in the database
					// (the primary action, and the fallback action if the first fails)
					// so we have to check for the ATTEMPT_TEXT_MERGE bit
					if (0 != (acti & (int)SQL_ConflictAction.ACTION_ATTEMPT_TEXT_MERGE))
					{
						// the first action is a textmerge attempt
						act = SQL_ConflictAction.ACTION_ATTEMPT_TEXT_MERGE;
						// Same split as for the default row: the stored integer minus the
						// text-merge bit is the fallback.
						fallbackact = (SQL_ConflictAction)acti ^ SQL_ConflictAction.ACTION_ATTEMPT_TEXT_MERGE;
					}
					else
					{
						// the first action is NOT a textmerge attempt, so
						// just take it as-is
						act = (SQL_ConflictAction)acti;
					}
					// Indexer assignment, so a repeated col_id replaces the earlier rule instead
					// of throwing.
					column_rules[col_id] = new ColumnMergeRule(act, fallbackact);
				}
			}
		}

		/// <summary>
		/// Once the col_id-NULL row is gone, GetColumnMergeRules falls back to ACTION_ACCEPT with
		/// IsDefaultDefault set.
		/// </summary>
		private void DeleteDefaultColumnMergeRule(ZSqlServerConn conn, SqlTransaction trans, int tbl_id)
		{
			SqlCommand cmd_del = conn.CreateCommand();
			cmd_del.Transaction = trans;
			cmd_del.CommandText = "DELETE FROM [lanvadex].[rules_column] WHERE tbl_id=@tbl_id AND col_id IS NULL;";
			cmd_del.Parameters.Add("@tbl_id", System.Data.SqlDbType.Int);
			cmd_del.Prepare();
			cmd_del.Parameters["@tbl_id"].Value = tbl_id;
			conn.ExecuteNonQuery(cmd_del);
		}

		private void SetDefaultColumnMergeRule(ZSqlServerConn conn, SqlTransaction trans, int tbl_id, ColumnMergeRule rule)
		{
			// Packs the fallback into the same integer only for a text-merge attempt, the inverse
			// of the XOR split in GetColumnMergeRules; for any other action the fallback is not
			// stored.
			int iact = (int)rule.Act;
			if (rule.Act == SQL_ConflictAction.ACTION_ATTEMPT_TEXT_MERGE)
			{
				iact |= (int)rule.FallbackAct;
			}

			SqlCommand cmd_upd = conn.CreateCommand();
			cmd_upd.Transaction = trans;
			cmd_upd.CommandText = "UPDATE [lanvadex].[rules_column] SET act=@act WHERE tbl_id=@tbl_id AND col_id IS NULL;";
			cmd_upd.Parameters.Add("@tbl_id", System.Data.SqlDbType.Int);
			cmd_upd.Parameters.Add("@act", System.Data.SqlDbType.Int);
			cmd_upd.Prepare();
			cmd_upd.Parameters["@tbl_id"].Value = tbl_id;
			cmd_upd.Parameters["@act"].Value = iact;
			// Zero rows updated means no default row existed, so it is inserted with col_id NULL.
			if (0 == conn.ExecuteNonQuery(cmd_upd))
			{
				SqlCommand cmd_ins = conn.CreateCommand();
				cmd_ins.Transaction = trans;
				cmd_ins.CommandText = "INSERT INTO [lanvadex].[rules_column] (tbl_id, col_id, act) VALUES (@tbl_id, NULL, @act);";
				cmd_ins.Parameters.Add("@tbl_id", System.Data.SqlDbType.Int);
				cmd_ins.Parameters.Add("@act", System.Data.SqlDbType.Int);
				cmd_ins.Prepare();
				cmd_ins.Parameters["@tbl_id"].Value = tbl_id;
				cmd_ins.Parameters["@act"].Value = iact;
				conn.ExecuteNonQuery(cmd_ins);
			}
		}

		private void DeleteColumnMergeRule(ZSqlServerConn conn, SqlTransaction trans, int tbl_id, int col_id)
		{
			SqlCommand cmd_del = conn.CreateCommand();
			cmd_del.Transaction = trans;
			cmd_del.CommandText = "DELETE FROM [lanvadex].[rules_column] WHERE tbl_id=@tbl_id AND col_id=@col_id;";
			cmd_del.Parameters.Add("@tbl_id", System.Data.SqlDbType.Int);
			cmd_del.Parameters.Add("@col_id", System.Data.SqlDbType.Int);
			cmd_del.Prepare();
			cmd_del.Parameters["@tbl_id"].Value = tbl_id;
			cmd_del.Parameters["@col_id"].Value = col_id;
			conn.ExecuteNonQuery(cmd_del);
		}

		/// <summary>
		/// Same packing and update-then-insert as SetDefaultColumnMergeRule, keyed by (tbl_id,
		/// col_id) instead of the NULL column.
		/// </summary>
		private void SetColumnMergeRule(ZSqlServerConn conn, SqlTransaction trans, int tbl_id, int col_id, ColumnMergeRule rule)
		{
			int iact = (int)rule.Act;
			if (rule.Act == SQL_ConflictAction.ACTION_ATTEMPT_TEXT_MERGE)
			{
				iact |= (int)rule.FallbackAct;
			}

			SqlCommand cmd_upd = conn.CreateCommand();
			cmd_upd.Transaction = trans;
			cmd_upd.CommandText = "UPDATE [lanvadex].[rules_column] SET act=@act WHERE tbl_id=@tbl_id AND col_id=@col_id;";
			cmd_upd.Parameters.Add("@tbl_id", System.Data.SqlDbType.Int);
			cmd_upd.Parameters.Add("@col_id", System.Data.SqlDbType.Int);
			cmd_upd.Parameters.Add("@act", System.Data.SqlDbType.Int);
			cmd_upd.Prepare();
			cmd_upd.Parameters["@tbl_id"].Value = tbl_id;
			cmd_upd.Parameters["@act"].Value = iact;
			cmd_upd.Parameters["@col_id"].Value = col_id;
			if (0 == conn.ExecuteNonQuery(cmd_upd))
			{
				SqlCommand cmd_ins = conn.CreateCommand();
				cmd_ins.Transaction = trans;
				cmd_ins.CommandText = "INSERT INTO [lanvadex].[rules_column] (tbl_id, col_id, act) VALUES (@tbl_id, @col_id, @act);";
				cmd_ins.Parameters.Add("@tbl_id", System.Data.SqlDbType.Int);
				cmd_ins.Parameters.Add("@col_id", System.Data.SqlDbType.Int);
				cmd_ins.Parameters.Add("@act", System.Data.SqlDbType.Int);
				cmd_ins.Prepare();
				cmd_ins.Parameters["@tbl_id"].Value = tbl_id;
				cmd_ins.Parameters["@act"].Value = iact;
				cmd_ins.Parameters["@col_id"].Value = col_id;
				conn.ExecuteNonQuery(cmd_ins);
			}
		}

		/// <summary>
		/// One transaction covers the default and every column, and any exception rolls all of it
		/// back and rethrows. Columns absent from column_rules are not touched and keep whatever
		/// row they already have.
		/// </summary>
		public override void SaveColumnMergeRules(int tbl_id, ColumnMergeRule default_rule, IDictionary<int, ColumnMergeRule> column_rules)
		{
			SqlTransaction trans = this._db.SqlServerConnection.BeginTransaction(System.Data.IsolationLevel.Unspecified);
			try
			{
				// A default whose Act and FallbackAct are both 0 is removed rather than stored.
				if ((0 == (int)default_rule.Act) && (0 == (int)default_rule.FallbackAct))
					this.DeleteDefaultColumnMergeRule(this._db.SqlServerConnection, trans, tbl_id);
				else
					this.SetDefaultColumnMergeRule(this._db.SqlServerConnection, trans, tbl_id, default_rule);

				foreach (int col_id in column_rules.Keys)
				{
					// A column rule flagged IsDefault deletes its row instead of storing one.
					if (column_rules[col_id].IsDefault)
						this.DeleteColumnMergeRule(this._db.SqlServerConnection, trans, tbl_id, col_id);
					else
						this.SetColumnMergeRule(this._db.SqlServerConnection, trans, tbl_id, col_id, column_rules[col_id]);
				}
				trans.Commit();
			}
			catch
			{
				trans.Rollback();
				throw;
			}
		}

	}
}
