using Lanvadex.JaltenorLib;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Lanvadex.JaltenorLib.DB
{
	/// <summary>
	/// The process of synchronizing an Accordion client with the server is presented with 
	/// a number of conflict situations that must be resolved.  A default resolution for each 
	/// situation can be specified at the table level, but at times there may be a need to 
	/// specify something different for a particular client.  This class allows us to specify
	/// alternative rules for conflict resolutions.
	/// </summary>
	public abstract class ZConflictResolution
	{
		#region Abstract

		/// <summary>
		/// Defines the conditions under which conflicts are resolved.
		/// </summary>
		public abstract void GetConflictRules(int tbl_id,
			out ConflictRule rule_DelAfterMod,
			out ConflictRule rule_ModAfterDel,
			out ConflictRule rule_ModAfterMod, 
			out ConflictRule rule_PkConflict,
			out List<ConflictRule> rules_FkConflict);

		/// <summary>
		/// Defines the conditions under which conflicts are resolved.
		/// </summary>
		public abstract void SaveConflictRules(int tbl_id,
			ConflictRule rule_ModAfterDel,
			ConflictRule rule_DelAfterMod,
			ConflictRule rule_ModAfterMod, 
			ConflictRule rule_PkConflict, 
			List<ConflictRule> rules_FkConflict);
		
		/// <summary>
		/// For each row in the sync_column_merge_rule_map table for a given object id (tbl object id), 
		///   find the corresponding rule ID in the  sync_column_merge_rule table, and return the ID and rule name.
		///   Note that entries for the DEFAULT merge rule will have column_id of 0 and NOT be included in the array of column rules.
		/// </summary>
		public abstract void GetColumnMergeRules(int tbl_id,
			out ColumnMergeRule default_rule,
			out IDictionary<int, ColumnMergeRule> column_rules);
	
		/// <summary>
		/// Saves the per-column merge rules for a table; the default rule is passed apart from the
		/// per-column dictionary, which is keyed by column id.
		/// </summary>
		public abstract void SaveColumnMergeRules(int tbl_id,
			ColumnMergeRule default_rule,
			IDictionary<int, ColumnMergeRule> column_rules);

		#endregion

		/// <summary>
		/// Get the list of all possible rules for the DefaultConflictRule combobox.
		/// This is based on the given conflict situation.
		/// </summary>
		/// <returns>The possible conflict choices.</returns>
		/// <param name="sit">Sit.</param>
		public IList<ConflictRule> GetPossibleConflictChoices(bool hasIpk,
		                                                      ConflictSituation sit,
															  int fkId,
															  string fkName)
		{
			// Implementation Note:  The order of the items we return are important to the UI.

			var ret = new List<ConflictRule>();

			// The situation's default always comes first, so index 0 of the returned list is the
			// default entry.
			ret.Add(CreateDefaultRuleForSituation(hasIpk, sit, fkId, fkName));

			// With an identity primary key, a PK collision offers only the default, which is
			// UNIQUIFY from CreateDefaultRuleForSituation.
			if (sit == ConflictSituation.SITUATION_PK_COLLISION &&
				hasIpk)
			{
				// The best possible default for this situation is UNIQUIFY.  There's 
				// no other action we would want to present for this case. 
			}
			else
			{
				// All other situations that we won't allow uniquify for should at
				// least have the MERGE option, since that can be a possible conflict
				// for any situation.

				if (sit == ConflictSituation.SITUATION_MOD_AFTER_MOD)
				{
					// Column merge is offered only for mod-after-mod, and it also matches that
					// situation's default.
					ret.Add(
						new ConflictRule(
							hasIpk,
							sit,
							fkId,
							fkName,
							ConflictAction.ACTION_COLUMN_MERGE,
							false));
				}

				// Accept is left out for PK collisions and for FK violations on insert, since
				// Rendered has no text for either pair.
				if ((sit != ConflictSituation.SITUATION_PK_COLLISION) &&
				    (sit != ConflictSituation.SITUATION_FK_VIOLATION_ON_INSERT))
				{
					ret.Add(
						new ConflictRule(
							hasIpk,
							sit,
							fkId,
							fkName,
							ConflictAction.ACTION_ACCEPT,
							false));
				}

				// Ignore is offered for every situation except a PK collision; Rendered gives no
				// text for ignore on a PK collision.
				if (sit != ConflictSituation.SITUATION_PK_COLLISION)
				{
					ret.Add(
						new ConflictRule(
							hasIpk,
							sit,
							fkId,
							fkName,
							ConflictAction.ACTION_IGNORE,
							false));
				}

				// Reject is offered in every non-UNIQUIFY branch and is placed after accept and
				// ignore.
				ret.Add(
					new ConflictRule(
						hasIpk,
						sit,
						fkId,
						fkName,
						ConflictAction.ACTION_REJECT,
						false));

				// Only a PK collision without an identity key reaches this, so its list is
				// default, reject, ignore-if-exact-duplicate.
				if (sit == ConflictSituation.SITUATION_PK_COLLISION)
				{
					ret.Add(
						new ConflictRule(
							hasIpk,
							sit,
							fkId,
							fkName,
							ConflictAction.ACTION_IGNORE_IFF_EXACT_DUPLICATE,
							false));
				}
			}

			return ret;
		}


		/// <summary>
		/// Get a list of all possible rules for each memory column's MRU.
		/// This does not know anything about the situation.
		/// </summary>
		/// <returns>The possible column merge choices.</returns>
		public IList<ColumnMergeRule> GetPossibleColumnMergeChoices(
		                                    ColumnMergeRule defaultRule,
		                                    bool bFallbackChoices)
		{
			// Order is default, accept, ignore, text merge (only when not listing fallbacks),
			// reject. A fallback list leaves out text merge.
			var ret = new List<ColumnMergeRule>();

			// The first entry wraps the given default, so it renders as the default rule's text
			// and not as a fixed action.
			ret.Add(new ColumnMergeRule(defaultRule));

			// A fallback of zero means none is set; FallbackRendered shows zero as "default (use
			// the incoming value)".
			ret.Add(new ColumnMergeRule(
							ConflictAction.ACTION_ACCEPT,
							(ConflictAction)0));

			ret.Add(new ColumnMergeRule(
							ConflictAction.ACTION_IGNORE,
							(ConflictAction)0));

			if (bFallbackChoices == false)
			{
				ret.Add(new ColumnMergeRule(
								ConflictAction.ACTION_ATTEMPT_TEXT_MERGE,
								(ConflictAction)0));
			}

			ret.Add(new ColumnMergeRule(
							ConflictAction.ACTION_REJECT,
							(ConflictAction)0));

			return ret;
		}

		/// <summary>
		/// Builds the rule a situation uses when no client-specific rule is set. IsDefaultAction is
		/// true, so Rendered wraps it as "default (...)".
		/// </summary>
		protected ConflictRule CreateDefaultRuleForSituation(bool hasIpk,
		                                                     ConflictSituation sit, 
		                                                     int fkId, 
		                                                     string fkName)
		{
			var actual_default = new ConflictRule();

			actual_default.HasIpk = hasIpk;
			actual_default.Sit = sit;
			actual_default.ForeignKeyObjectId = fkId;
			actual_default.ForeignKeyName = fkName;
			actual_default.IsDefaultAction = true;

			if (actual_default.Sit == ConflictSituation.SITUATION_DEL_AFTER_MOD)
			{
				actual_default.Act = ConflictAction.ACTION_IGNORE;
			}
			else if (actual_default.Sit == ConflictSituation.SITUATION_MOD_AFTER_DEL)
			{
				actual_default.Act = ConflictAction.ACTION_ACCEPT;
			}
			else if (actual_default.Sit == ConflictSituation.SITUATION_MOD_AFTER_MOD)
			{
				actual_default.Act = ConflictAction.ACTION_COLUMN_MERGE;
			}
			else if (actual_default.Sit == ConflictSituation.SITUATION_PK_COLLISION)
			{
				// UNIQUIFY is only possible with an identity key; without one, a colliding row is
				// rejected.
				if (actual_default.HasIpk)
				{
					actual_default.Act = ConflictAction.ACTION_UNIQUIFY;
				}
				else
				{
					actual_default.Act = ConflictAction.ACTION_REJECT;
				}
			}
			else if (actual_default.Sit == ConflictSituation.SITUATION_FK_VIOLATION_ON_INSERT)
			{
				actual_default.Act = ConflictAction.ACTION_REJECT;
			}

			return actual_default;
		}

		/// <summary>
		/// These values combine as bits: REJECT is ACCEPT|IGNORE (2|4 = 6), and
		/// IGNORE_IFF_EXACT_DUPLICATE is IGNORE|COLUMN_MERGE (4|8 = 12). Zero is not a member, and
		/// ColumnMergeRule treats it as "use the default".
		/// </summary>
		public enum ConflictAction
		{
			ACTION_UNIQUIFY = -1,
			ACTION_ATTEMPT_TEXT_MERGE = 1 << 0,
			ACTION_ACCEPT = 1 << 1,
			ACTION_IGNORE = 1 << 2,
			ACTION_REJECT = ACTION_ACCEPT | ACTION_IGNORE,
			ACTION_COLUMN_MERGE = 1 << 3,
			ACTION_IGNORE_IFF_EXACT_DUPLICATE = ACTION_IGNORE | ACTION_COLUMN_MERGE,
		}

		public enum ConflictSituation
		{
			SITUATION_DEL_AFTER_MOD = 1,
			SITUATION_MOD_AFTER_DEL = 2,
			SITUATION_MOD_AFTER_MOD = 3,
			SITUATION_PK_COLLISION = 4,
			SITUATION_FK_VIOLATION_ON_INSERT = 5,
			SITUATION_HARD_CUTOFF_PURGE = 98,
		}

		/// <summary>
		/// These values reuse the conflict situation numbers, so export salvage data = 1 and
		/// recovery failed = 2.
		/// </summary>
		public enum RollbackRecoverySituation
		{
			SITUATION_EXPORT_SALVAGE_DATA = ConflictSituation.SITUATION_DEL_AFTER_MOD,
			SITUATION_ROLLBACK_DATA_RECOVERY_FAILED = ConflictSituation.SITUATION_MOD_AFTER_DEL,
		}

		/// <summary>
		/// Represents the RuleType in sync_rule_type
		/// </summary>
		public class ConflictRule : ICloneable, IEquatable<ConflictRule>
		{
			public ConflictRule() {}

			public ConflictRule(bool hasIpk,
				ConflictSituation sit,
				int fkId,
				string fkName,
				ConflictAction act,
				bool isDefaultAction)
			{
				this.HasIpk = hasIpk;
				this.Sit = sit;
				this.ForeignKeyObjectId = fkId;
				this.ForeignKeyName = fkName;
				this.Act = act;
				this.IsDefaultAction = isDefaultAction;
			}

			public bool HasIpk;
			public ConflictSituation Sit;
			public int ForeignKeyObjectId;
			public string ForeignKeyName;
			public ConflictAction Act;

			public bool IsDefaultAction;

			#region ICloneable implementation

			public object Clone ()
			{
				return new ConflictRule(
											HasIpk,
											Sit, 
											ForeignKeyObjectId,
											ForeignKeyName,
											Act,
											IsDefaultAction);
			}

			#endregion

			#region IEquatable implementation

			/// <summary>
			/// ForeignKeyName is not compared, and a null other throws.
			/// </summary>
			public bool Equals (ConflictRule other)
			{
				return (other.Act == this.Act) &&
					   (other.Sit == this.Sit) &&
					   (other.ForeignKeyObjectId == this.ForeignKeyObjectId) &&
					   (other.IsDefaultAction == this.IsDefaultAction) &&
					   (other.HasIpk == this.HasIpk);
			}

			#endregion

			public string Rendered
			{
				get
				{
					// Any situation/action pair not listed in the switch leaves fmt empty, so it
					// renders as "" or "default ()".
					string deffmt = "{0}";

					if(IsDefaultAction)
					{
						deffmt = "default ({0})";
					}

					string fmt = "";

					switch(Sit)
					{
						case ConflictSituation.SITUATION_DEL_AFTER_MOD:
							switch(Act)
							{
								case ConflictAction.ACTION_ACCEPT:
									fmt = "delete the row";
									break;
								case ConflictAction.ACTION_IGNORE:
									fmt = "do not delete the row";
									break;
								case ConflictAction.ACTION_REJECT:
									fmt = "reject all changes from this client";
									break;
							}
							break;
						case ConflictSituation.SITUATION_MOD_AFTER_DEL:
							switch(Act)
							{
								case ConflictAction.ACTION_ACCEPT:
									fmt = "restore the row with new contents";
									break;
								case ConflictAction.ACTION_IGNORE:
									fmt = "the row stays deleted";
									break;
								case ConflictAction.ACTION_REJECT:
									fmt = "reject all changes from this client";
									break;
							}
							break;
						case ConflictSituation.SITUATION_MOD_AFTER_MOD:
							switch(Act)
							{
								case ConflictAction.ACTION_COLUMN_MERGE:
									fmt = "merge the columns";
									break;
								case ConflictAction.ACTION_ACCEPT:
									fmt = "replace with the incoming row";
									break;
								case ConflictAction.ACTION_IGNORE:
									fmt = "ignore the incoming row";
									break;
								case ConflictAction.ACTION_REJECT:
									fmt = "reject all changes from this client";
									break;
							}
							break;
						case ConflictSituation.SITUATION_PK_COLLISION:
							switch(Act)
							{
								case ConflictAction.ACTION_UNIQUIFY:
									fmt = "assign the incoming row a new primary key value";
									break;
								case ConflictAction.ACTION_IGNORE_IFF_EXACT_DUPLICATE:
									fmt = "ignore the incoming row if it's an exact duplicate";
									break;
								case ConflictAction.ACTION_REJECT:
									fmt = "reject all changes from this client";
									break;
							}
							break;
						case ConflictSituation.SITUATION_FK_VIOLATION_ON_INSERT:
							switch(Act)
							{
								case ConflictAction.ACTION_IGNORE:
									fmt = "ignore the incoming row";
									break;
								case ConflictAction.ACTION_REJECT:
									fmt = "reject all changes from this client";
									break;
							}
							break;
					}

					return String.Format(deffmt, fmt);
				}
			}

			public override string ToString ()
			{
				return Rendered;
			}
		}

		public class ColumnMergeRule : ICloneable, IEquatable<ColumnMergeRule>
		{
			public ColumnMergeRule() {}

			/// <summary>
			/// Makes a rule that stands for the table default. It keeps a reference to the given
			/// rule and does not copy it; Act stays 0.
			/// </summary>
			public ColumnMergeRule(ColumnMergeRule defaultRule)
			{
				_defaultRule = defaultRule;
				_isDefault = true;
			}

			public ColumnMergeRule(
				ConflictAction act,
				ConflictAction fallbackAction)
			{
				Act = act;
				FallbackAct = fallbackAction;
				_isDefault = false;
			}

			// The point of this class is that we recurse when there
			// is a default involved.  We need the ColumnMergeRule for
			// the actual default, not just NULL, because several aspects
			// of the UI (e.g. the combo box) will need access to the
			// individual rules.
			public ColumnMergeRule _defaultRule;

			private ConflictAction _act;

			/// <summary>
			/// The actual Action
			/// </summary>
			public ConflictAction Act
			{
				get
				{
					return _act;
				}

				set
				{
					_act = value;

					// Setting Act to 0 turns the rule into a default. Any other value clears the
					// default flag, so Act and the flag stay in step.
					if(value == (ConflictAction)0)
					{
						_isDefault = true;
					}
					else
					{
						_isDefault = false;
					}
				}
			}

			private ConflictAction _fallbackAct;
			/// <summary>
			/// If COLUMN_MERGE by itself fails, this action will is what the
			/// client will fall back to.
			/// </summary>
			public ConflictAction FallbackAct
			{
				get
				{
					return _fallbackAct;
				}

				set
				{
					_fallbackAct = value;
				}
			}

			public string Rendered
			{
				get
				{
					String fmt = "";

					String deffmt = "{0}";

					// A default renders the rule it refers to. "default (...)" is added only when
					// that rule is itself a concrete action and this is not the built-in default.
					if(_isDefault)
					{
						if(!IsDefaultDefault)
						{
							if(!_defaultRule._isDefault)
							{
								deffmt = "default ({0})";
							}
						}

						// Renders through _defaultRule, which throws if a default rule was built
						// without one. A chain of defaults is rendered recursively.
						fmt = _defaultRule.Rendered;
					}
					else
					{
						switch(Act)
						{
							case ConflictAction.ACTION_ACCEPT:
								fmt = "use the incoming value";
								break;
							case ConflictAction.ACTION_IGNORE:
								fmt = "use the existing value";
								break;
							case ConflictAction.ACTION_ATTEMPT_TEXT_MERGE:
								fmt = "attempt a text merge";
								break;
							case ConflictAction.ACTION_REJECT:
								fmt = "reject all changes from this client";
								break;
						}
					}

					return String.Format(deffmt, fmt);
				}
			}

			public string FallbackRendered
			{
				get
				{
					String fmt = "";

					String deffmt = "{0}";

					switch(FallbackAct)
					{
						case ConflictAction.ACTION_ACCEPT:
							fmt = "use the incoming value";
							break;
						case ConflictAction.ACTION_IGNORE:
							fmt = "use the existing value";
							break;
						case ConflictAction.ACTION_REJECT:
							fmt = "reject all changes from this client";
							break;
						default:
							// NOTE: We don't _ever_ let the action be 0 unless _isDefault is true.  So
							// this technically should _never_ happen, but I am providing a text rendering
							// to match the default Act rule, just in case it _does_ happen.

							deffmt = "default ({0})";
							fmt = "use the incoming value";

							break;
					}

					return String.Format(deffmt, fmt);
				}
			}

			public bool IsDefault
			{
				get
				{
					return _isDefault;
				}
			}

			private bool _isDefault;

			public bool IsDefaultDefault;

			/// <summary>
			/// Clears both actions, then keeps its own clone of the given rule, so later edits to
			/// that rule do not show through here. _isDefault is set last because setting
			/// FallbackAct does not change it.
			/// </summary>
			public void MakeDefault(ColumnMergeRule default_rule)
			{
				Act = (ConflictAction)0;
				FallbackAct = (ConflictAction)0;
				_defaultRule = (ColumnMergeRule)default_rule.Clone();
				_isDefault = true;
			}

			#region ICloneable implementation

			public object Clone ()
			{
				// A default clone deep-copies its referenced rule. IsDefaultDefault is not carried
				// over to either kind of clone.
				if(_isDefault)
				{
					return new ColumnMergeRule((ColumnMergeRule)_defaultRule.Clone());
				}
				else
				{
					return new ColumnMergeRule(Act, FallbackAct);
				}
			}

			#endregion

			#region IEquatable implementation

			/// <summary>
			/// Two defaults compare equal whatever rules they refer to, since both have Act and
			/// FallbackAct of 0. A null other throws.
			/// </summary>
			public bool Equals (ColumnMergeRule other)
			{
				// NOTE: ignore defaults for determine equality.

				return other.Act == this.Act && other.FallbackAct == this.FallbackAct;
			}

			#endregion
		}

		/// <summary>
		/// Returns the built-in default column merge rule.
		/// </summary>
		public static ColumnMergeRule GetDefaultDefaultColumnMergeRule()
		{
			// The built-in rule is accept the incoming value with no fallback. The default clause
			// in FallbackRendered mirrors this.
			return new ColumnMergeRule(
								ConflictAction.ACTION_ACCEPT,
								(ConflictAction)0);
		}
	}
}
