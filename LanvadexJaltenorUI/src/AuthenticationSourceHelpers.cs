/*
 * Chooses how users are authenticated for a DB file, in order of priority: a default scheme stored
 * on the file's DbFileItem comes first, then the source label saved for that file in
 * LastAuthSource, and otherwise a database source built on the file's own database. The saved
 * labels "Database" and "Active Directory" map to DatabaseAuthSource and
 * ActiveDirectoryAuthSource, and any other saved label throws. For database sources the user table
 * comes from LastUserTable, which uses the same DB file path as its key. Every path reads
 * MyDatabase.PrimaryDB.
 */
using System;
using ZDatabase = Lanvadex.JaltenorLib.DB.ZDatabase;
using DatabaseAuthSource = Lanvadex.JaltenorLib.DatabaseAuthSource;

namespace Lanvadex.JaltenorUI
{
    internal class AuthenticationSourceHelpers
    {
        public static Lanvadex.JaltenorLib.AuthenticationSource AuthSourceForDBFile(string dbfile)
        {
            DbFileItem i = new DbFileItem(MyDatabase.PrimaryDB, dbfile);
            // A null or empty scheme falls through to the saved settings, while a non-empty one is
            // resolved entirely by AuthSourceFromScheme.
            if (!string.IsNullOrEmpty(i.DefaultScheme))
            {
                return Lanvadex.JaltenorLib.AuthenticationSource.AuthSourceFromScheme(MyDatabase.PrimaryDB, dbfile, i.DefaultScheme);
            }
            else if (Properties.Settings.Default.LastAuthSource != null &&
                Properties.Settings.Default.LastAuthSource.ContainsKey(dbfile))
            {
                string sauth = Properties.Settings.Default.LastAuthSource[dbfile];
                // The comparison is exact and case-sensitive, so a saved "database" would reach
                // the throw below.
                if (sauth == "Database")
                {
                    ZDatabase db = null;
                    string dbname = null;
                    string table = null;
                    if (Properties.Settings.Default.LastAuthSource != null &&
                        Properties.Settings.Default.LastAuthSource.ContainsKey(dbfile))
                    {
                        // The saved entry holds only the source's label; the users live in the
                        // DB file itself.
                        dbname = dbfile;
                    }

                    // When no table is saved for this file, table stays null and is passed to
                    // DatabaseAuthSource as null.
                    if (Properties.Settings.Default.LastUserTable != null &&
                        Properties.Settings.Default.LastUserTable.ContainsKey(dbfile))
                    {
                        table = Properties.Settings.Default.LastUserTable[dbfile];
                    }

                    // Lookup happens after both reads so dbname and table are settled first.
                    db = MyDatabase.PrimaryDB.GetDatabaseForDBFile(dbname);

                    return new JaltenorLib.DatabaseAuthSource(dbfile, db, dbname, table);
                }
                else if (sauth == "Active Directory")
                {
                    return new JaltenorLib.ActiveDirectoryAuthSource(dbfile, "");
                }
                else
                {
                    // Reached for any saved label other than the two above, including an empty
                    // string.
                    throw new System.Exception("Invalid Authentication Source");
                }
            }
            else
            {
                // With no scheme and no saved choice, a database source is still built on the DB
                // file's own database, and each setting that has no entry for this file stays null.
                ZDatabase db = null;
                string dbname = null;
                string table = null;
                if (Properties.Settings.Default.LastAuthSource != null &&
                    Properties.Settings.Default.LastAuthSource.ContainsKey(dbfile))
                {
                    dbname = Properties.Settings.Default.LastAuthSource[dbfile];
                }

                if (Properties.Settings.Default.LastUserTable != null &&
                    Properties.Settings.Default.LastUserTable.ContainsKey(dbfile))
                {
                    table = Properties.Settings.Default.LastUserTable[dbfile];
                }

                // The ?? makes the lookup use the DB file path whenever no name was found, so the
                // source still gets a database.
                db = MyDatabase.PrimaryDB.GetDatabaseForDBFile(dbname ?? dbfile);

                return new JaltenorLib.DatabaseAuthSource(dbfile, db, dbname, table);
            }
        }
    }
}
