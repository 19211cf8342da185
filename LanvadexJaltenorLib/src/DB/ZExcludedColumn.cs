using System;

namespace Lanvadex.JaltenorLib.DB
{
	/// <summary>
	/// Column details are loaded lazily by GetInfo the first time Name, Nullable, SQLDefaultValue
	/// or IsMissing is read. Validity is cached until the lanvadex default changes.
	/// </summary>
	public abstract class ZExcludedColumn
	{
		internal abstract ZDatabase DB { get; }

		protected readonly int _object_id;
		protected readonly int _column_id;

		// Column information from the database.
		bool _dirty = false;

		protected string _lanvadexDefault;

		// Information about excluded column.
		protected string _invalidReason;
		protected string _name = null;
		protected bool? _nullable = null;
		protected string _sqlDefault = null;
		protected bool? _valid = null;
		protected bool? _missing = null;
		protected bool _bUnprepared;

		protected ZExcludedColumn(int object_id, int column_id, string lanvadexDefaultValue)
		{
			this._object_id = object_id;
			this._column_id = column_id;
			this._lanvadexDefault = lanvadexDefaultValue;
		}

		protected abstract void GetInfo();

		public int ID
		{
			get
			{
				return _column_id;
			}
		}

		public bool Dirty
		{
			get
			{
				return _dirty;
			}
		}


		public bool Unprepared
		{
			get
			{
				return _bUnprepared;
			}

			set
			{
				_bUnprepared = value;
			}
		}

		public string Name
		{
			get
			{
				// GetInfo is expected to set _name; if it leaves it null, every read calls GetInfo
				// again.
				if(_name == null)
				{
					GetInfo();
				}

				return _name;
			}
		}

		public string DecoratedName
		{
			get
			{
				if (_bUnprepared)
				{
					return Name + " (never synced)";
				}

				return Name;
			}
		}

		public string LanvadexDefaultValue
		{
			get
			{
				return _lanvadexDefault;
			}

			set
			{
				// Only a real change marks the column dirty and clears the cached validity, so
				// setting the same value does nothing.
				if(_lanvadexDefault != value)
				{
					_lanvadexDefault = value;

					// Force recalculation of default value information.
					_valid = null;
					_dirty = true;
				}
			}
		}

		public bool Nullable
		{
			get
			{
				if(!_nullable.HasValue)
				{
					GetInfo();
				}

				return _nullable.Value;
			}
		}

		public string SQLDefaultValue
		{
			get
			{
				// Uses _nullable as the sign that GetInfo has run, because _sqlDefault may rightly
				// stay null.
				if(!_nullable.HasValue)
				{
					GetInfo();
				}

				return _sqlDefault;
			}
		}

		/// <summary>
		/// Determine if this exclude column can be shared with the server.
		/// </summary>
		public bool Valid
		{
			get
			{
				if(!_valid.HasValue)
				{
					Validate();
				}

				return _valid.Value;
			}
		}

		/// <summary>
		/// Determine if this exclude column can be shared with the server, and why not.
		/// </summary>
		public bool IsValid(out string invalidReason)
		{
			if(!_valid.HasValue)
			{
				Validate();
			}

			invalidReason = _invalidReason;

			return _valid.Value;
		}

		/// <summary>
		/// Determine if the column is missing in the database.
		/// </summary>
		public bool IsMissing()
		{
			if (!_missing.HasValue) {
				GetInfo();
			}
			return _missing.Value;
		}

		/// <summary>
		/// Check if this exclude column can be shared with the server.
		/// </summary>
		void Validate()
		{
			// A missing column is invalid before any other check, since its nullability and
			// default cannot be known.
			if (IsMissing()) {
				_valid = false;
				_invalidReason = "The column does not exist in the current schema.";
				return;
			}
			// A non-null column needs either a SQL default or a lanvadex default; whitespace-only
			// values count as no default.
			if (!Nullable) {
				if (String.IsNullOrWhiteSpace (SQLDefaultValue) && 
					String.IsNullOrWhiteSpace (LanvadexDefaultValue)) 
				{
					_valid = false;
					_invalidReason = "The column does not allow NULL and has no default value.";
					return;
				}
			}

			_valid = true;
			_invalidReason = null;
		}

		public abstract void ValidateDefaultAgainstSQL(
				IZHostTable ht);
	}
}
