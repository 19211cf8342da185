/*
 * Describes one table column: its name, type code, length, nullability, default value and column
 * id, all fixed at construction. Each derived class decides how its database's type string becomes
 * a type code and length, through FromTypeString, which both constructors call. Each derived class
 * also decides whether default values are supported. NameIsValid rejects names that SQLite or
 * Lanvadex keep for themselves.
 */
using System.Data.Common;

namespace Lanvadex.JaltenorLib.DB
{
    public abstract class ZColumnSpec
    {
        /// <summary>
        /// Leaves the column id at 0.
        /// </summary>
        public ZColumnSpec(System.Data.Common.DbConnection conn, string name, string typeString, bool nullable, string defaultValue)
        {
            _name = name;
            // A virtual call from the base constructor: the derived override runs before the
            // derived constructor body, so it can rely only on its arguments and on what is
            // already initialised.
            FromTypeString(conn, typeString, out _type, out _len);
            _nullable = nullable;
            _defaultValue = defaultValue;
        }

        public ZColumnSpec(System.Data.Common.DbConnection conn, string name, string typeString, bool nullable, string defaultValue, int colid)
        {
            _name = name;
            FromTypeString(conn, typeString, out _type, out _len);
            _nullable = nullable;
            _defaultValue = defaultValue;
            _colid = colid;
        }

        protected readonly string _name;
        protected readonly int _type;
        protected readonly int _len;
        protected readonly bool _nullable;
        protected readonly string _defaultValue;
        protected readonly int _colid;

        protected abstract void FromTypeString(System.Data.Common.DbConnection conn, string typeString, out int type, out int len);

        public string Name { get { return _name; } }
        public int DataType { get { return _type; } }
        public int Len { get { return _len; } }
        public bool Nullable { get { return _nullable; } }
        public string DefaultValue { get { return _defaultValue; } }
        public int ColID { get { return _colid; } }

        private static string[] _sqliteSpecialNames = { "rowid", "oid" };
        private static string[] _sqliteReservedNames = { "_rowid_" };
        private static string[] _lanvadexReservedNames = { "z_rv", "z_rid", "z_txid" };

        /// <summary>
        /// These properties hand out the arrays themselves, so writing an element changes the list
        /// for every caller.
        /// </summary>
        public static string[] SqliteSpecialNames { get { return _sqliteSpecialNames; } }
        public static string[] SqliteReservedNames { get { return _sqliteReservedNames; } }
        public static string[] LanvadexReservedNames { get { return _lanvadexReservedNames; } }

        public virtual bool NameIsValid(out string whyNot)
        {
            return NameIsValid(_name, out whyNot);
        }

        /// <summary>
        /// Compares without regard to case, so "_ROWID_" and "Z_TXID" are rejected. rowid and oid
        /// are only in SqliteSpecialNames, which is not checked here, so they pass. On success
        /// whyNot is null.
        /// </summary>
        public static bool NameIsValid(string name, out string whyNot)
        {
            foreach (string reservedName in SqliteReservedNames)
            {
                if (string.Compare(name, reservedName, true) == 0)
                {
                    whyNot = "The column name \"" + name + "\" is reserved for use by SQLite";
                    return false;
                }
            }
            foreach (string reservedName in LanvadexReservedNames)
            {
                if (string.Compare(name, reservedName, true) == 0)
                {
                    whyNot = "The column name \"" + name + "\" is reserved for use by Lanvadex";
                    return false;
                }
            }

            whyNot = null;
            return true;
        }

        public abstract bool IsDefaultValueSupported();
    }
}
