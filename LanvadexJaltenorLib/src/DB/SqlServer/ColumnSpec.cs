using Microsoft.Data.SqlClient;
using System;
using System.Data.Common;
using Common = Lanvadex.JaltenorLib;

namespace Lanvadex.JaltenorLib.DB.SqlServer
{
	/// <summary>
	/// Parses a SQL Server column type string such as "decimal(10, 2)" or "nvarchar(max)" into a
	/// type id, a length, a precision and a scale.
	/// </summary>
	internal class ColumnSpec : ZColumnSpec
	{
		/// <summary>
		/// SQL Server user-defined type.
		/// </summary>
		public int UserType;

		/// <summary>
		/// Used for decimal.  This is the "precision" part of a decimal(p, s).
		/// </summary>
		public int Precision;

		/// <summary>
		/// Used for decimal.  This is the "scale" part of a decimal(p, s).
		/// </summary>
		public int Scale;

		/// <summary>
		/// SQL Server systen data typ
		/// </summary>
		public MsSqlSystemType SystemType
		{
			get
			{
				// The system type id is kept in _type and fits in a byte.
				return (MsSqlSystemType)(byte)_type;
			}
		}

		public ColumnSpec(ZSqlServerConn conn, string name, string typeString, bool nullable, string defaultValue)
		: base(conn, name, typeString, nullable, defaultValue)
		{
		}

		public ColumnSpec(ZSqlServerConn conn, string name, string typeString, bool nullable, string defaultValue, int colid)
		: base(conn, name, typeString, nullable, defaultValue, colid)
		{
		}

		public override bool IsDefaultValueSupported()
		{
			return SqlServerDatabase.IsDefaultValueSupported(SystemType, this.DefaultValue, (byte)this.Scale);
		}

		protected override void FromTypeString(DbConnection dbconn, string typeString, out int type, out int len)
		{
			ZSqlServerConn conn = (ZSqlServerConn)dbconn;
			len = 0;
			Precision = 0;
			Scale = 0;

			// Lower-cased and trimmed before parsing, so "NVarChar(50) " parses the same as
			// "nvarchar(50)".
			typeString = typeString.ToLowerInvariant().Trim();
			string baseName;
			int pos_close_paren = -1;
			int pos_comma = -1;
			int paren_pos = typeString.IndexOf('(');
			if (paren_pos >= 0)
			{
				baseName = typeString.Substring(0, paren_pos);
				pos_close_paren = typeString.IndexOf(')');
				pos_comma = typeString.IndexOf(',');
			}
			else
			{
				baseName = typeString;
			}

			// TYPE_ID resolves the base name on the server, alias types included, and gives NULL
			// for an unknown name.
			SqlCommand cmd1 = conn.CreateCommand();
			cmd1.CommandText = "SELECT TYPE_ID(@x)";
			cmd1.Parameters.AddWithValue("@x", baseName);

			object o = conn.ExecuteScalar(cmd1);

			if (o == DBNull.Value)
			{
				throw new Common.DrasanexManagerException("Invalid type: " + typeString);
			}
			else
			{
				UserType = Convert.ToInt32(o);
			}
			SqlCommand cmd2 = conn.CreateCommand();
			cmd2.CommandText = "SELECT system_type_id FROM sys.types where user_type_id=@x";
			cmd2.Parameters.AddWithValue("@x", UserType);

			object scalar = conn.ExecuteScalar(cmd2);
			if (scalar == DBNull.Value)
			{
				throw new Common.DrasanexManagerException("Invalid type: " + typeString);
			}
			else
			{
				// system_type_id is a tinyint, so the value comes back boxed as a byte.
				type = (byte)scalar;
			}

			bool hasLength, hasPrecision, hasScale, canBeMax, literalIsQuoted, canBeDouble;

			SqlServerDatabase.GetMsSqlTypeDetails(this.SystemType, UserType, out hasLength, out canBeMax, out hasPrecision, out hasScale, out canBeDouble, out literalIsQuoted);

			// set some defaults for the type just in case it's not specified after the ( )
			if (hasScale || hasPrecision || hasLength)
			{
				// Defaults apply when the parens are left out, and the values parsed below replace
				// them.
				SqlServerDatabase.GetPrecisionScaleLenDefaults(this.SystemType, out Precision, out Scale, out len);
			}

			if (paren_pos < 0)
			{
				// nothing more to do.  no parens.  the type name matched.  this should be the
				// only case where no parens are allowed.
				return;
			}

			// at this point, paren_pos >= 0

			// quick sanity checks...

			if (paren_pos >= 0 && !hasLength && !hasPrecision && !hasScale && !canBeMax)
			{
				throw new Common.DrasanexManagerException("Invalid type specifier: " + typeString);
			}

			if (paren_pos >= 0 && pos_close_paren < 0)
			{
				throw new Common.DrasanexManagerException("Invalid type specifier: " + typeString);
			}

			string p1 = null;
			string p2 = null;

			if (pos_comma < 0)
			{
				p1 = typeString.Substring(paren_pos + 1, pos_close_paren - paren_pos - 1).Trim();
			}
			else
			{
				p1 = typeString.Substring(paren_pos + 1, pos_comma - paren_pos - 1).Trim();
				p2 = typeString.Substring(pos_comma + 1, pos_close_paren - pos_comma - 1).Trim();
			}

			if (p1 == "max")
			{
				if (!canBeMax)
				{
					throw new Common.DrasanexManagerException("Invalid type specifier: " + typeString);
				}
				// A length of -1 stands for max.
				len = -1;
			}

			else if (p1 != null)
			{
				int n1;
				// note: TryParse handles all leading and trailing whitespace.
				// note that we've already trimmed. A lone scale, as in time(0), may be 0.
				if (!int.TryParse(p1, out n1) || (n1 < (hasScale && !hasPrecision ? 0 : 1)))
				{
					throw new Common.DrasanexManagerException("Invalid length/precision: " + p1);
				}
				if (hasLength)
				{
					len = n1;
					// for an nvarchar, the number is the number of characters
					// for anything else, including nchar, the number is the number of bytes
					// and of course, nchar allows 4000 whereas nvarchar allows 8000
					if (canBeDouble)
					{
						// Types that store two bytes per character double the count, so
						// nvarchar(50) gives len 100.
						len = len * 2;
					}
				}
				if (hasPrecision)
				{
					Precision = n1;
					// Precision is capped at 18. For example, decimal(19,2) throws.
					if (Precision > 18)
					{
						throw new Common.DrasanexManagerException("Precisions greater than 18 are unsupported by Lanvadex.");
					}
				}
				// For a type with a scale but no precision, the single number is the scale.
				if (hasScale && !hasPrecision)
				{
					Scale = n1;
				}
			}

			if (p2 != null)
			{
				// A second number is only accepted when the type has both a precision and a scale,
				// as decimal(10,2) gives Precision 10 and Scale 2. A scale of 0 is allowed.
				if (!hasPrecision || !hasScale)
				{
					throw new Common.DrasanexManagerException("Invalid type specifier: " + typeString);
				}
				int n2;
				// note: TryParse handles all leading and trailing whitespace.
				// note that we've already trimmed.
				if (!int.TryParse(p2, out n2) || (n2 < 0))
				{
					throw new Common.DrasanexManagerException("Invalid scale: " + p2);
				}
				this.Scale = n2;
			}
		}

	}
}
