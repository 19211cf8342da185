/*
 * Reads one column's name, nullability and SQL Server default constraint from the catalog views,
 * and tests a separately supplied default expression by trying it on a temporary table. GetInfo
 * fills the inherited fields, and marks the column missing instead of failing when no catalog row
 * matches. ValidateDefaultAgainstSQL copies the column's metadata row from the host table, builds
 * a temp table with that column, inserts the default, and sets _valid and _invalidReason from the
 * outcome. Both methods run their commands on the database's shared SqlServerConnection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

using Microsoft.Data.SqlClient;

namespace Lanvadex.JaltenorLib.DB.SqlServer
{
    class ExcludedColumn : ZExcludedColumn
    {
        /// <summary>
        /// Supplies the connection for every command here and is also exposed through DB.
        /// </summary>
        readonly SqlServerDatabase _db;

        public ExcludedColumn(SqlServerDatabase db, int object_id, int column_id, string lanvadexDefaultValue = null)
            : base(object_id, column_id, lanvadexDefaultValue)
        {
            _db = db;
        }

        internal override ZDatabase DB { get { return _db; } }
        
        protected override void GetInfo()
        {
            try
            {
                SqlCommand cmd = _db.SqlServerConnection.CreateCommand();
                // The LEFT JOIN keeps a column that has no default constraint; its definition then
                // reads as DBNull, so _sqlDefault stays unset.
                cmd.CommandText = 
                    @"SELECT c.name, c.is_nullable, dc.[definition] as default_value 
                    FROM sys.columns c 
	                LEFT JOIN sys.default_constraints dc ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
                    WHERE c.object_id = @object_id AND c.column_id=@column_id";
                cmd.Parameters.AddWithValue("@object_id", _object_id);
                cmd.Parameters.AddWithValue("@column_id", _column_id);
                
                using (Microsoft.Data.SqlClient.SqlDataReader rdr = cmd.ExecuteReader(CommandBehavior.SingleRow))
                {
                    // No row means the object_id and column_id pair does not exist; the throw is
                    // caught below, so the caller sees _missing set instead of an exception, while
                    // any other error still propagates.
                    if (!rdr.Read())
                        throw new ExcludedColumnNotFoundException(String.Format("Column not found ({0:d},{1:d})", _object_id, _column_id));
                    _name = rdr.GetString(0);
                    _nullable = rdr.GetBoolean(1);
                    if (!rdr.IsDBNull(2))
                        _sqlDefault = rdr.GetString(2);
                }
                _missing = false;
            }
            catch (ExcludedColumnNotFoundException ex)
            {
                // Placeholder values let callers keep treating the missing column like an
                // ordinary, nullable one.
                _missing = true;
                _name = "missing column";
                _nullable = true;
                _invalidReason = ex.Message;
            }
        }

        public override void ValidateDefaultAgainstSQL(IZHostTable iht)
        {
            // With no default to check, _valid and _invalidReason keep their earlier values.
            if (_lanvadexDefault == null)
                return;

            HostTable hT = (HostTable)iht;

            // snapshot the column information, and bring in only the info we need
            System.Data.DataTable t = hT.AllColumns.Clone();
            // Clone copies only the schema, so adding the single matching row makes the column
            // definition below cover just this column; indexing [0] throws if AllColumns has no
            // row for this column_id.
            t.Rows.Add(hT.AllColumns.Select("column_id=" + _column_id.ToString())[0].ItemArray);
            System.Data.DataRow dr = t.Rows[0];
            
            string defaultValue = null;

            string userType = dr["user_type_name"] as string;
            // NEWSEQUENTIALID is accepted only in default constraints, so it is rewritten to NEWID
            // before being used in VALUES. For "newsequentialid()", index is 0, NEWID is appended,
            // start becomes 15 and the remaining "()" gives "NEWID()".
            if (userType != null && String.Compare(userType, "uniqueidentifier", true) == 0)
            {
                StringBuilder sb = new StringBuilder();
                string toReplace = "NEWSEQUENTIALID";
                int start = 0;
                int index = _lanvadexDefault.IndexOf(toReplace, start, StringComparison.InvariantCultureIgnoreCase);
                while (index >= 0)
                {
                    if(index > start)
                        sb.Append(_lanvadexDefault.Substring(start, index - start));
                    sb.Append("NEWID");
                    start = index + toReplace.Length;
                    index = _lanvadexDefault.IndexOf(toReplace, start, StringComparison.InvariantCultureIgnoreCase);
                }
                if(start < _lanvadexDefault.Length)
                    sb.Append(_lanvadexDefault.Substring(start));
                defaultValue = sb.ToString();
                sb.Length = 0;
            }
            else
            {
                defaultValue = _lanvadexDefault;
            }

            // Doubling "]" keeps the name valid inside square brackets.
            string quotedName = _name.Replace("]", "]]");
            string columnDef = hT.GetMsSqlColumnDefinitions(t, false, false, null, null);
            // The leading # makes a session-local temp table, and the random suffix keeps repeated
            // tests from clashing on the same name.
            string testTableName = String.Format("[#z$default_test${0:s}${1:s}]", quotedName, Util.QuickRandomString(4));
            StringBuilder createSql = new StringBuilder();
            createSql.Append("CREATE TABLE "); createSql.Append(testTableName);
            // The identity key lets the insert name only the tested column.
            createSql.Append(" (id int IDENTITY(1,1) PRIMARY KEY, "); createSql.Append(columnDef); createSql.Append(")");
            StringBuilder insertSql = new StringBuilder();
            insertSql.Append("INSERT INTO "); insertSql.Append(testTableName); insertSql.Append(" ([");
            insertSql.Append(quotedName); insertSql.Append("]) VALUES ("); insertSql.Append(defaultValue); insertSql.Append(")");
            DbCommand createtbl = _db.SqlServerConnection.CreateCommand();
            createtbl.CommandText = createSql.ToString();
            createtbl.ExecuteNonQuery();
            try
            {
                DbCommand cmd = _db.SqlServerConnection.CreateCommand();
                cmd.CommandText = insertSql.ToString();
                // Success means the server accepted the expression for the column's type,
                // nullability and constraints.
                cmd.ExecuteNonQuery();
                _invalidReason = null;
                _valid = true;
            }
            catch
            {
                _invalidReason = "The default value is invalid.";
                _valid = false;
            }
            finally {
                // A failed drop is ignored so it cannot replace the validation result just
                // recorded.
                try
                {
                    DbCommand droptbl = _db.SqlServerConnection.CreateCommand();
                    droptbl.CommandText = "DROP TABLE " + testTableName;
                    droptbl.ExecuteNonQuery();
                }
                catch { }
            }
        }

        /// <summary>
        /// Used only inside GetInfo to mark a catalog lookup that found no row.
        /// </summary>
        class ExcludedColumnNotFoundException : DrasanexManagerException
        {
            public ExcludedColumnNotFoundException(string msg)
                :base(msg)
            { }
        }
    }
}
