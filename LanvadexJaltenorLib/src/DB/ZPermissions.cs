/*
 * Holds one user's or group's permissions for pull, add, modify and delete, shown in a property
 * grid as four UI strings. Stored entries live in _permissions by table id; _anyTablePermission is
 * used when no table id is selected. Setting Table copies the selected entry into the four strings
 * through UpdateState, converting stored values to UI text. The Explicit setters only store the
 * string and set _dirty. Checking users and groups and saving are left to the abstract members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;

namespace Lanvadex.JaltenorLib.DB
{
	public abstract class ZPermissions
	{
		#region SaveStateInMemory required
		public abstract void SaveStateInMemory();

		#endregion

		#region UserExistsInDB required
		public abstract bool UserExistsInDB(string username);
		#endregion
		
		#region GroupExistsInDB required
		public abstract bool GroupExistsInDB(string groupname);
		#endregion
		
		#region CommitToDB required
		public abstract void CommitToDB(string username, string pass);
		#endregion

		#region SaveAClEntries required
		public abstract void SaveACLEntries(DbTransaction tx, string who = null);
		#endregion

		public const string DEFAULT_UNCHANGED_PASS = " no password change ";

		public const string UI_TABLE_ANY = "(Any)";

		public const string DB_ACL_TABLE_SUFFIX = "$t$a";

		internal const string DB_OP_ANY = "*";
		internal const string DB_OP_PULL = "pull";
		internal const string DB_OP_REPORT_ROLLBACK_DATA = "report_rollback_data";
		internal const string DB_OP_RECOVER_ROLLBACK_DATA = "recover_rollback_data";
		internal const string DB_OP_ADD = "tbl_add_row";
		internal const string DB_OP_MOD = "tbl_update_row";
		internal const string DB_OP_DEL = "tbl_delete_row";

		protected const string UI_OP_PULL = "Pull";
		protected const string UI_OP_ADD = "Add Rows";
		protected const string UI_OP_MOD = "Modify Rows";
		protected const string UI_OP_DEL = "Delete Rows";

		/// <summary>
		/// Stored result strings; an unset result is DBNull.Value instead.
		/// </summary>
		internal const string DB_RESULT_ALLOW = "allow";
		internal const string DB_RESULT_DENY = "deny";

		protected const string UI_RESULT_UNSET = "(Unset)";
		protected const string UI_RESULT_ALLOW = "Allow";
		protected const string UI_RESULT_DENY = "Deny";

		protected const string UI_EXPLICIT_CATEGORY = "\tExplicit Permissions";
		protected const string UI_EFFECTIVE_CATEGORY = "Effective Permissions";

		/// <summary>
		/// Both are null, so a null table id selects the any-table entry in UpdateState, and the
		/// two constants cannot be told apart by value.
		/// </summary>
		protected static readonly int? DB_TABLE_NONE = null;
		protected static readonly int? DB_TABLE_ANY = null;
		
		/// <summary>
		/// DbToUiResult compares against this by reference, so only DBNull.Value maps to Unset.
		/// </summary>
		protected static readonly object DB_RESULT_UNSET = DBNull.Value;

		/// <summary>
		/// One table's stored results: each is DB_RESULT_UNSET or a stored result string, paired
		/// with an id that starts at -1.
		/// </summary>
		protected class TblPermission
		{
			public object Pull = DB_RESULT_UNSET;
			public long idPull = -1;
			public object Add = DB_RESULT_UNSET;
			public long idAdd = -1;
			public object Modify = DB_RESULT_UNSET;
			public long idModify = -1;
			public object Delete = DB_RESULT_UNSET;
			public long idDelete = -1;
		}

		protected AuthenticationSource _authSource;
		protected readonly string _who;
		protected int? _priority;
		protected bool _dirty;
		protected int? _tbl = DB_TABLE_ANY;
		protected bool _isGroup;
		protected readonly Dictionary<int, TblPermission> _permissions;
		protected TblPermission _anyTablePermission;
		/// <summary>
		/// UI results for the selected table; they start Unset and are overwritten by UpdateState.
		/// </summary>
		protected string _pullResult = UI_RESULT_UNSET;
		protected string _addResult = UI_RESULT_UNSET;
		protected string _modResult = UI_RESULT_UNSET;
		protected string _delResult = UI_RESULT_UNSET;
		protected List<string> _groupMembers;
		protected string _scheme;

		/// <summary>
		/// Maps stored values to UI text, for example "allow" to "Allow" and DBNull to "(Unset)".
		/// Any other string throws, and a value that is neither DBNull nor a string fails the cast.
		/// </summary>
		public static string DbToUiResult(object dbResult)
		{
			if (dbResult == DB_RESULT_UNSET)
				return UI_RESULT_UNSET;
			else if ((string)dbResult == DB_RESULT_ALLOW)
				return UI_RESULT_ALLOW;
			else if ((string)dbResult == DB_RESULT_DENY)
				return UI_RESULT_DENY;

			throw new Exception("unknown DB_RESULT: " + dbResult);
		}

		/// <summary>
		/// Inverse of DbToUiResult; text other than the three UI values throws.
		/// </summary>
		protected static object UiToDbResult(string uiResult)
		{
			if (uiResult == UI_RESULT_UNSET)
				return DB_RESULT_UNSET;
			else if (uiResult == UI_RESULT_ALLOW)
				return DB_RESULT_ALLOW;
			else if (uiResult == UI_RESULT_DENY)
				return DB_RESULT_DENY;

			throw new Exception("unknown UI_RESULT: " + uiResult);
		}

		/// <summary>
		/// The PermissionSetting converter lets the property grid offer the three UI results as
		/// choices.
		/// </summary>
		[Category(UI_EXPLICIT_CATEGORY)]
		[DisplayName("Pull")]
		[Browsable(true)]
		[DefaultValue(UI_RESULT_UNSET)]
		[Description("User may retrieve new data from the server.")]
		[TypeConverter(typeof(PermissionSetting))]
		public string ExplicitPull
		{
			get
			{
				return this._pullResult;
			}
			// Marks dirty even when the value is unchanged, and changes only the UI string, not
			// the stored TblPermission.
			set
			{
				this._pullResult = value;
				this._dirty = true;
			}
		}

		[Category(UI_EXPLICIT_CATEGORY)]
		[DisplayName("Add Rows")]
		[Browsable(true)]
		[DefaultValue(UI_RESULT_UNSET)]
		[Description("User may add new table rows.")]
		[TypeConverter(typeof(PermissionSetting))]
		public string ExplicitAdd
		{
			get { return this._addResult; }
			set
			{
				this._addResult = value;
				this._dirty = true;
			}
		}

		[Category(UI_EXPLICIT_CATEGORY)]
		[DisplayName("Modify Rows")]
		[Browsable(true)]
		[DefaultValue(UI_RESULT_UNSET)]
		[Description("User may modify existing table rows.")]
		[TypeConverter(typeof(PermissionSetting))]
		public string ExplicitMod
		{
			get { return this._modResult; }
			set
			{
				this._modResult = value;
				this._dirty = true;
			}
		}

		[Category(UI_EXPLICIT_CATEGORY)]
		[DisplayName("Delete Rows")]
		[Browsable(true)]
		[DefaultValue(UI_RESULT_UNSET)]
		[Description("User may delete existing table rows.")]
		[TypeConverter(typeof(PermissionSetting))]
		public string ExplicitDel
		{
			get { return this._delResult; }
			set
			{
				this._delResult = value;
				this._dirty = true;
			}
		}

		[Browsable(false)]
		public string DbFile
		{
			get { return this._authSource.DBFile; }
		}

		[Browsable(false)]
		public int? Table
		{
			get { return this._tbl; }
			// Reloads all four results from stored data, replacing values set through the Explicit
			// properties since the last load. It does not mark dirty.
			set
			{
				this._tbl = value;
				UpdateState();
			}
		}

		[Browsable(false)]
		public string Who
		{
			get { return this._who; }
		}

		[Browsable(false)]
		public int? Priority
		{
			get
			{
				return _priority;
			}
			// Unlike the Explicit setters, this does not mark dirty.
			set
			{
				_priority = value;
			}
		}

		[Browsable(false)]
		public string Scheme
		{
			get
			{
				return _scheme;
			}
			set
			{
				_scheme = value;
			}
		}

		[Browsable(false)]
		public List<string> Members
		{
			// Returns the list itself, so changes made by a caller alter this object's members.
			get
			{
				return _groupMembers;
			}
		}

		[Browsable(false)]
		public bool IsGroup
		{
			get
			{
				return _isGroup;
			}
			set
			{
				_isGroup = value;
			}
		}

		/// <summary>
		/// _anyTablePermission starts null, so until it is assigned the any-table view shows every
		/// result as Unset.
		/// </summary>
		protected ZPermissions(AuthenticationSource authSource, string who, bool isGroup = false, int? priority = null)
		{
			this._authSource = authSource;
			this._who = who;
			this._priority = priority;
			this._permissions = new Dictionary<int, TblPermission>();
			this._groupMembers = new List<string>();
			this._isGroup = isGroup;
		}

		/// <summary>
		/// A table id with no entry sets all four results to Unset. For example, Table = 7 with
		/// _permissions[7].Delete equal to "deny" yields ExplicitDel "Deny".
		/// </summary>
		protected void UpdateState()
		{
			TblPermission perm = null;

			if( this._tbl == ZPermissions.DB_TABLE_ANY )
			{
				perm = this._anyTablePermission;
			}
			else
			{
				this._permissions.TryGetValue(this._tbl.Value, out perm);
			}

			if( perm != null )
			{
				this._addResult = ZPermissions.DbToUiResult(perm.Add);
				this._modResult = ZPermissions.DbToUiResult(perm.Modify);
				this._delResult = ZPermissions.DbToUiResult(perm.Delete);
				this._pullResult = ZPermissions.DbToUiResult(perm.Pull);
			}
			else
			{
				this._addResult = this._modResult = this._delResult = this._pullResult = UI_RESULT_UNSET;
			}
		}

		/// <summary>
		/// Supplies the three UI result strings as the standard values the property grid lists.
		/// </summary>
		public class PermissionSetting : TypeConverter
		{
			public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
			{
				return true;
			}

			public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
			{
				string[] values = new string[] { UI_RESULT_UNSET, UI_RESULT_ALLOW, UI_RESULT_DENY };
				return new StandardValuesCollection(values);
			}
		}
	}

	/// <summary>
	/// Plain data holder; the constructor starts every number at zero and Extra at null.
	/// </summary>
	public class DrasanexDBFileRule
	{
		public int Situation { get; set; }
		public int Action { get; set; }

		public long TxID { get; set; }
		public long Generation { get; set; }
		public long I { get; set; }
		public string Extra { get; set; }
		public DrasanexDBFileRule()
		{
			Situation = Action = 0;
			TxID = Generation = I = 0;
			Extra = null;
		}
	}
}
