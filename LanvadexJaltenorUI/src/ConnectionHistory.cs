/*
 * Remembers the last-used servers, databases and DB file in application settings, and scopes each
 * entry to the connection it belongs to. The primary server is a plain setting and the primary
 * database is keyed by that server. The secondary server, database and DB file are keyed by the
 * "host|database" string that PrimaryDBKey builds for the primary connection. Getters prefer the
 * live MyDatabase.PrimaryDB over remembered values and fall back to older unscoped settings.
 * Setters write an unscoped setting only when no key can be built, and they create each dictionary
 * on first use. Nothing here saves the settings.
 */
namespace Lanvadex.JaltenorUI
{
    internal class ConnectionHistory
    {
		// ---
		// database servers
		// ---

		public static string LastPrimaryServer
		{
			get
			{
                // Whitespace-only values count as unset, so "  " falls through to LastDBServer and
                // then to the empty string.
                if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.LastPrimaryDBServer))
                {
                    return Properties.Settings.Default.LastPrimaryDBServer;
                }
                else if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.LastDBServer))
                {
                    // LastDBServer was renamed to LastPrimaryDBServer
                    return Properties.Settings.Default.LastDBServer;
                }
                else
                {
                    return "";
				}
			}
			set
			{
                // Only the new setting is written, so the getter keeps returning LastDBServer
                // until this one holds a non-blank value.
                Properties.Settings.Default.LastPrimaryDBServer = value;
			}
		}

        public static string LastPrimaryDBForServer(string dbserver)
        {
            // Unlike the properties in this class, this returns null rather than an empty string
            // when nothing is remembered for the server.
            if (Properties.Settings.Default.LastPrimaryServerDB != null && !string.IsNullOrWhiteSpace(dbserver) && Properties.Settings.Default.LastPrimaryServerDB.ContainsKey(dbserver))
            {
                return Properties.Settings.Default.LastPrimaryServerDB[dbserver];
            }
            else
            {
                return null;
            }
        }

        // ---
		// databases (from any server)
		// ---

		public static string LastPrimaryDB
		{
			get
			{
				var dbserver = LastPrimaryServer;
                // The live connection's host overrides the remembered server, so while connected
                // the lookup follows the current server.
                if (MyDatabase.PrimaryDB != null)
                {
                    dbserver = MyDatabase.PrimaryDB.Host;
                }

                // For example, with Host "srvA" and an entry srvA to "Sales", "Sales" is returned
                // before any unscoped fallback is consulted.
                if (Properties.Settings.Default.LastPrimaryServerDB != null && !string.IsNullOrWhiteSpace(dbserver) && Properties.Settings.Default.LastPrimaryServerDB.ContainsKey(dbserver))
				{
					return Properties.Settings.Default.LastPrimaryServerDB[dbserver];
				}
				else if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.LastPrimaryDB))
				{
					return Properties.Settings.Default.LastPrimaryDB;
				}
				else if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.LastDB))
				{
					// LastDB was renamed to LastPrimaryDB
					return Properties.Settings.Default.LastDB;
				}
				else
				{
					return "";
				}
			}
			set
			{
				var dbserver = LastPrimaryServer;
                if (MyDatabase.PrimaryDB != null)
                {
                    dbserver = MyDatabase.PrimaryDB.Host;
                }

                // With no server known, the value goes into the unscoped LastPrimaryDB, which the
                // getter reads only when the per-server dictionary has no entry.
                if (string.IsNullOrWhiteSpace(dbserver))
				{
                    Properties.Settings.Default.LastPrimaryDB = value;
				}
				else
				{
                    if (Properties.Settings.Default.LastPrimaryServerDB == null)
					{
                        Properties.Settings.Default.LastPrimaryServerDB = new JaltenorLib.SerializableStringDictionary();
					}
                    // This overwrites any database remembered earlier for the same server.
                    Properties.Settings.Default.LastPrimaryServerDB[dbserver] = value;
				}
			}
		}

        public static string LastDBServer
        {
            get
            {
                var r = Properties.Settings.Default.LastDBServer;
                var primaryDbKey = PrimaryDBKey();
                // The scoped entry replaces the unscoped default only when one exists for the
                // current primary key; otherwise the unscoped LastDBServer is returned, possibly
                // null.
                if (Properties.Settings.Default.LastDatabaseServer != null && Properties.Settings.Default.LastDatabaseServer.ContainsKey(primaryDbKey))
                {
                    r = Properties.Settings.Default.LastDatabaseServer[primaryDbKey];
                }
                return r;
            }
            set
            {
                var d = PrimaryDBKey();
                // Without a primary key the value cannot be scoped, so it goes into the shared
                // unscoped setting, which every primary connection falls back to.
                if (string.IsNullOrWhiteSpace(d))
                {
                    Properties.Settings.Default.LastDBServer = value;
                }
                else
                {
                    if (Properties.Settings.Default.LastDatabaseServer == null)
                    {
                        Properties.Settings.Default.LastDatabaseServer = new JaltenorLib.SerializableStringDictionary();
                    }
                    Properties.Settings.Default.LastDatabaseServer[d] = value;
                }
            }
        }

        public static string LastDB
        {
            get
            {
                var r = Properties.Settings.Default.LastDB;
                var primaryDbKey = PrimaryDBKey();
                // The key is checked for blanks before the lookup, so while no primary connection
                // is known the unscoped LastDB is returned.
                if (!string.IsNullOrWhiteSpace(primaryDbKey) && Properties.Settings.Default.LastDatabase != null && Properties.Settings.Default.LastDatabase.ContainsKey(primaryDbKey))
                {
                    r = Properties.Settings.Default.LastDatabase[primaryDbKey];
                }
                return r;
            }
            set
            {
                var d = PrimaryDBKey();
                if (string.IsNullOrWhiteSpace(d))
                {
                    Properties.Settings.Default.LastDB = value;
                }
                else
                {
                    if (Properties.Settings.Default.LastDatabase == null)
                    {
                        Properties.Settings.Default.LastDatabase = new JaltenorLib.SerializableStringDictionary();
                    }
                    Properties.Settings.Default.LastDatabase[d] = value;
                }
            }
        }

        public static string LastDBFile
        {
            get
            {
                var r = Properties.Settings.Default.LastDBFile;
                var primaryDbKey = PrimaryDBKey();
                // The same lookup as LastDB, but with the DB file path remembered for the current
                // primary connection.
                if (!string.IsNullOrWhiteSpace(primaryDbKey) && Properties.Settings.Default.LastDatabaseDBFile != null && Properties.Settings.Default.LastDatabaseDBFile.ContainsKey(primaryDbKey))
                {
                    r = Properties.Settings.Default.LastDatabaseDBFile[primaryDbKey];
                }
                return r;
            }
            set
            {
                var d = PrimaryDBKey();
                if (string.IsNullOrWhiteSpace(d))
                {
                    Properties.Settings.Default.LastDBFile = value;
                }
                else
                {
                    if (Properties.Settings.Default.LastDatabaseDBFile == null)
                    {
                        Properties.Settings.Default.LastDatabaseDBFile = new JaltenorLib.SerializableStringDictionary();
                    }
                    // Each primary key keeps one DB file, and a new value replaces the old one.
                    Properties.Settings.Default.LastDatabaseDBFile[d] = value;
                }
            }
        }

        /// <summary>
        /// Builds the scope key from the live primary connection, or from the remembered server and
        /// database when there is no connection. For example, host "srvA" and database "Sales" give
        /// "srvA|Sales".
        /// </summary>
        private static string PrimaryDBKey()
        {
            string ps = null;
            string pd = null;
            if (MyDatabase.PrimaryDB != null)
            {
                ps = MyDatabase.PrimaryDB.Host;
                pd = MyDatabase.PrimaryDB.Database;
            }
            else
            {
                // These getters do not call PrimaryDBKey, so the fallback does not recurse.
                ps = LastPrimaryServer;
                pd = LastPrimaryDB;
            }
            // If either part is blank the key is "", which the setters treat as a request to write
            // the unscoped setting.
            if (!string.IsNullOrWhiteSpace(ps) && !string.IsNullOrWhiteSpace(pd))
            {
                return string.Format("{0}|{1}", ps, pd);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Extends the primary key with the secondary server and database, for example
        /// "srvA|Sales|srvB|Orders", and returns "" when any of the four parts is blank.
        /// </summary>
        private static string DBKey()
        {
            string d = PrimaryDBKey();

            // if the primary db key is empty, we can't remember these other things anyway

            if (!string.IsNullOrWhiteSpace(d))
            {
                string s = null;
                string db = null;

                if (MyDatabase.Instance != null)
                {
                    s = MyDatabase.Instance.DataSource;
                    db = MyDatabase.Instance.Database;
                }
                else
                {
                    // LastDBServer and LastDB read their scoped values under PrimaryDBKey, so
                    // without a live instance they come from the same primary key d.
                    s = LastDBServer;
                    db = LastDB;
                }
                if (!string.IsNullOrWhiteSpace(s) && !string.IsNullOrWhiteSpace(db))
                {
                    return string.Format("{0}|{1}|{2}", d, s, db);
                }
            }

            return "";
        }

    }
}
