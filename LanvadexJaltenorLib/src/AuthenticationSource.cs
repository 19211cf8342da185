/*
 * Builds and describes the two ways a DB file can authenticate users: against a user table in a
 * database, or against a Windows domain. SchemeFromJSON parses a flat JSON scheme string, and
 * AuthSourceFromScheme picks the subclass from its scheme_type. Each subclass's Scheme property
 * writes that JSON back. The same string is the key used to match credentials, permissions and
 * filter mappings when a user or group is deleted. The _tx field is shared state: the Delete
 * methods set it to their own transaction, and DatabaseAuthSource's table lookups pass it to the
 * database.
 */
using Microsoft.SqlServer.Management.Smo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Lanvadex.JaltenorLib.DB;

namespace Lanvadex.JaltenorLib
{
    public abstract class AuthenticationSource {
        public const string DATABASE_AUTH_KEY = "Database";
        public const string AD_AUTH_KEY = "Active Directory";

        /// <summary>
        /// The DB file this source serves. DatabaseAuthSource compares it with the user DB file to
        /// choose between the "table" and "table2" scheme forms.
        /// </summary>
        protected string _dbfile;
        /// <summary>
        /// Transaction passed to table lookups. The Tx setter and each Delete method replace it,
        /// and it still holds the last transaction after a Delete method returns.
        /// </summary>
        protected System.Data.Common.DbTransaction _tx;

        public abstract string Key { get; }
        public abstract string Scheme { get; }
        public abstract string Description();
        public abstract void DeleteUser(string username, ZPrimaryDatabase pdb, ZDatabase db = null);
        public abstract void DeleteGroup(string groupname, ZPrimaryDatabase pdb, ZDatabase db = null);

        protected AuthenticationSource(string dbfile) {
            _dbfile = dbfile;
        }

        public string DBFile { get { return _dbfile; } set { _dbfile = value; } }
        public System.Data.Common.DbTransaction Tx {
            set {
                _tx = value;
            }
        }

        /// <summary>
        /// Reads one flat object of string properties, taking a property name and then its value in
        /// turn. {"scheme_type":"table","table":"users"} gives two entries, and {} gives an empty
        /// dictionary. A repeated key makes Dictionary.Add throw, and a numeric value fails the
        /// string cast.
        /// </summary>
        private static Dictionary<string,string> SchemeFromJSON(string scheme) {
            Dictionary<string,string> d = new Dictionary<string, string>();
            JsonTextReader reader = new JsonTextReader(new StringReader(scheme));
            reader.Read();
            if (reader.TokenType != JsonToken.StartObject) {
                throw new Exception("Expected start token");
            }
            reader.Read();

            while(reader.TokenType != JsonToken.EndObject) {
                string key = (string)reader.Value;
                reader.Read();

                string val = (string)reader.Value;
                
                d.Add(key,val);

                reader.Read();
            }

            return d;
        }

        /// <summary>
        /// Dispatches on scheme_type with a case-sensitive match. "table" keeps users in this DB
        /// file's own database, "table2" keeps them in the database of the scheme's dbfile, and
        /// "windows" uses a domain. Any other value, or a scheme with no scheme_type at all,
        /// throws.
        /// </summary>
        public static AuthenticationSource AuthSourceFromScheme(ZPrimaryDatabase db, string dbfile, string scheme) {
            Dictionary<string, string> d = SchemeFromJSON(scheme);
            if (!d.ContainsKey("scheme_type")) {
                throw new Exception("Missing scheme_type");
            }
            string schemeType = d["scheme_type"];
            AuthenticationSource s;

            if (schemeType.Equals("table")) {
                string table;
                table = "lanvadex.users";
                // TryGetValue sets table to null when the key is absent, so the default above is
                // lost and the constructor's own default "lanvadex.users" applies instead.
                d.TryGetValue("table", out table);

                s = new DatabaseAuthSource(dbfile, db.GetDatabaseForDBFile(dbfile), dbfile, table);
            } else if (schemeType.Equals("table2")) {
                string table;
                table = "lanvadex.users";
                d.TryGetValue("table", out table);

                string userDbfile;
                // With no dbfile key, userDbfile is null, and the DatabaseAuthSource constructor
                // then uses dbfile as the user DB file.
                d.TryGetValue("dbfile", out userDbfile);

                s = new DatabaseAuthSource(dbfile, db.GetDatabaseForDBFile(userDbfile), userDbfile, table);
            } else if (schemeType.Equals("windows")) {
                string domain;
                // A missing domain key leaves domain null.
                d.TryGetValue("domain", out domain);
                s = new ActiveDirectoryAuthSource(dbfile, domain);
            }
            else {
                throw new Exception("Invalid scheme_type");
            }

            return s;
        }
    }

    /// <summary>
    /// Users live in a table of the user database, which may belong to a different DB file than the
    /// one being served. Table names default to lanvadex.users and lanvadex.groups.
    /// </summary>
    public class DatabaseAuthSource : AuthenticationSource {
        ZDatabase _userDatabase;
        string _userDbfile;
        string _userTable = "lanvadex.users";
        string _groupTable = "lanvadex.groups";
        
        /// <summary>
        /// Leaves the user database unset, so UserTable, CheckAuthTables and the Delete methods
        /// need an instance built with the other constructor.
        /// </summary>
        public DatabaseAuthSource(string dbfile)
            : base(dbfile) {
        }

        /// <summary>
        /// Null arguments keep the defaults. A null userDbfile means the user table lives in dbfile
        /// itself.
        /// </summary>
        public DatabaseAuthSource(string dbfile, ZDatabase userDatabase, string userDbfile, string userTable = null)
            : base(dbfile) {
            if (userDatabase != null) {
                _userDatabase = userDatabase;
            }
            if (userDbfile != null) {
                _userDbfile = userDbfile;
            }
            if (_userDbfile == null) {
                _userDbfile = dbfile;
            }
            if (userTable != null) {
                _userTable = userTable;
            }
        }

        public override string Key { get { return DATABASE_AUTH_KEY; } }


        /// <summary>
        /// The "lanvadex." schema prefix is stripped, so "lanvadex.users" is stored as "users" and
        /// an unprefixed name is stored as is. A separate user DB file gives scheme_type "table2"
        /// with a "dbfile" key; otherwise "table". DeleteUser and DeleteGroup match rows by this
        /// exact string.
        /// </summary>
        public override string Scheme {
            get {
                string[] n = _userTable.Split('.');
                string tableName = _userTable;
                if (n.Length > 1 && n[0] == "lanvadex") {
                    tableName = n[1];
                }
                if (_userDbfile != _dbfile) {
                    return string.Format("{{\"dbfile\":\"{0}\",\"scheme_type\":\"table2\",\"table\":\"{1}\"}}", Util.JsonEncode(_userDbfile), Util.JsonEncode(tableName));
                } else {
                    return string.Format("{{\"scheme_type\":\"table\",\"table\":\"{0}\"}}", Util.JsonEncode(tableName));
                }
            }
        }

        /// <summary>
        /// Flags, so one result can carry both a user state and a group state: a missing default
        /// user table plus a missing custom group table gives 1 | 8 = 9.
        /// </summary>
        [Flags]
        public enum TableStates {
            OK = 0,
            UserTableMissingCreate = 1 << 0,
            UserTableMissingError = 1 << 1,
            GroupTableMissingCreate = 1 << 2,
            GroupTableMissingDisable = 1 << 3,
        }

        /// <summary>
        /// A bare "users" that is not found falls back to "lanvadex.users"; other names are
        /// returned unchanged. Needs _userDatabase to be set.
        /// </summary>
        public string UserTable {
            get {
                if (_userTable == "users" && !_userDatabase.TableExists(_userTable, _tx)) {
                    return string.Format("lanvadex.{0}", _userTable);
                }
                return _userTable;
            }
        }

        public string GroupTable { get { return _groupTable; } }
        public string UserDBFile { get { return _userDbfile; } }
        public ZDatabase UserDatabase { get { return _userDatabase; } }

        /// <summary>
        /// Checks existence through UserTable, so a bare "users" is also looked up as
        /// "lanvadex.users". Create versus Error is decided from the raw name: only the default
        /// names may be created, any other missing user table is an error, and any other missing
        /// group table turns groups off. Example: _userTable "users" with neither table present
        /// gives UserTableMissingCreate.
        /// </summary>
        public TableStates CheckAuthTables() {
            TableStates result = TableStates.OK;
            if (!_userDatabase.TableExists(UserTable, _tx)) {
                if (_userTable == "lanvadex.users" || _userTable == "users") {
                    result |= TableStates.UserTableMissingCreate;
                }
                else {
                    result |= TableStates.UserTableMissingError;
                }
            }


            if (!_userDatabase.TableExists(_groupTable, _tx)) {
                if (_groupTable == "lanvadex.groups" || _groupTable == "groups") {
                    result |= TableStates.GroupTableMissingCreate;
                }
                else {
                    result |= TableStates.GroupTableMissingDisable;
                }
            }

            return result;
        }

        public override string Description() {
            return System.String.Format("Database. (DBFile: {0}, Users: {1}, Groups: {2})",
                _userDbfile, _userTable, _groupTable);
        }

        /// <summary>
        /// Runs inside a new transaction on the user database. It removes the user row, then the
        /// user's credential under this source's Scheme, then the user's permissions and filter
        /// mappings in every DB file listed by pdb. Any exception rolls back and rethrows.
        /// </summary>
        public override void DeleteUser(string username, ZPrimaryDatabase pdb, ZDatabase db = null) {
            // Permission and filter rows use the DB form of the name, so "alice" becomes
            // "user:alice" and "Anyone" becomes "anyone". The user row and the credential are
            // deleted by the name as given.
            string dbUsername = ZACL.UiToDbUsername(username);
            _tx = _userDatabase.BeginTransaction(IsolationLevel.ReadCommitted);
            try {
                _userDatabase.DeleteUser(this, username, _tx);
                pdb.DeleteCredential(username, Scheme);

                // A copy whose DBFile is set to each file in turn recomputes Scheme for that file.
                // The file holding the user table gets the "table" form, and every other file gets
                // the "table2" form naming the user DB file.
                var tmpAuthSource = new DatabaseAuthSource(_dbfile, _userDatabase, _userDbfile, _userTable);
                foreach (DataRow row in pdb.GetAllDbFiles().Rows) {
                    string dbfile = row["name"].ToString();
                    ZDatabase zdb = pdb.GetDatabaseForDBFile(dbfile);
                    tmpAuthSource.DBFile = dbfile;
                    zdb.DeletePermissions(dbfile, dbUsername, tmpAuthSource.Scheme, null);
                    zdb.DeleteFilterMappings(dbfile, dbUsername, tmpAuthSource.Scheme, null);
                }

                _tx.Commit();
            }
            catch {
                _tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Same steps as DeleteUser but for a group, using the "group:" prefix and with no
        /// credential to remove.
        /// </summary>
        public override void DeleteGroup(string groupname, ZPrimaryDatabase pdb, ZDatabase db = null) {
            string dbGroupname = ZACL.UiToDbGroupname(groupname);
            _tx = _userDatabase.BeginTransaction(IsolationLevel.ReadCommitted);
            try {
                _userDatabase.DeleteGroup(groupname, _tx);

                var tmpAuthSource = new DatabaseAuthSource(_dbfile, _userDatabase, _userDbfile, _userTable);
                foreach (DataRow row in pdb.GetAllDbFiles().Rows) {
                    string dbfile = row["name"].ToString();
                    ZDatabase zdb = pdb.GetDatabaseForDBFile(dbfile);
                    tmpAuthSource.DBFile = dbfile;
                    zdb.DeletePermissions(dbfile, dbGroupname, tmpAuthSource.Scheme, null);
                    zdb.DeleteFilterMappings(dbfile, dbGroupname, tmpAuthSource.Scheme, null);
                }

                _tx.Commit();
            }
            catch {
                _tx.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Authenticates against a Windows domain through System.DirectoryServices.AccountManagement.
    /// Users and groups live in the domain, so deletes only clear permissions and filter mappings
    /// in this source's DB file.
    /// </summary>
    public class ActiveDirectoryAuthSource : AuthenticationSource {
        string _domain;
        
        public ActiveDirectoryAuthSource(string dbfile, string domain)
            : base(dbfile) {
            _domain = domain;
        }

        public override string Key { get { return AD_AUTH_KEY; } }

        /// <summary>
        /// Example: domain CORP gives {"domain":"CORP","scheme_type":"windows"}, which
        /// AuthSourceFromScheme parses back to the same domain.
        /// </summary>
        public override string Scheme {
            get {
                return string.Format("{{\"domain\":\"{0}\",\"scheme_type\":\"windows\"}}", _domain);
            }
        }

        public string Domain { get { return _domain; } }

        public override string Description() {
            return System.String.Format("Active Directory. (Domain: {0})", _domain);
        }

        /// <summary>
        /// Reports whether a domain controller was reached, judged by ConnectedServer on a context
        /// for this source's domain.
        /// </summary>
        public bool CheckDomain(string domain) {
            using System.DirectoryServices.AccountManagement.PrincipalContext ctx = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, _domain);
            
            return (ctx.ConnectedServer != null);
        }

        /// <summary>
        /// Query by example: a UserPrincipal with only Name set acts as the search filter, and any
        /// match counts as existing.
        /// </summary>
        public bool UserExists(string username) {
            using var ctx = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, _domain);
            using var userPrincipal = new System.DirectoryServices.AccountManagement.UserPrincipal(ctx);
            userPrincipal.Name = username;

            using var searcher = new System.DirectoryServices.AccountManagement.PrincipalSearcher();
            searcher.QueryFilter = userPrincipal;
            using var results = searcher.FindAll();
            if (results.Count() > 0)
                return true;

            return false;
        }

        public bool GroupExists(string groupname) {
            using var ctx = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, _domain);
            using var groupPrincipal = new System.DirectoryServices.AccountManagement.GroupPrincipal(ctx);
            groupPrincipal.Name = groupname;
            using var searcher = new System.DirectoryServices.AccountManagement.PrincipalSearcher();
            searcher.QueryFilter = groupPrincipal;
            using var results = searcher.FindAll();
            if (results.Count() > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Needs db, the database of this source's DB file, because the transaction is begun on it.
        /// Only rows keyed by this source's Scheme in _dbfile are deleted, and both deletes commit
        /// together or roll back with the exception rethrown.
        /// </summary>
        public override void DeleteUser(string username, ZPrimaryDatabase pdb, ZDatabase db) {
            string dbUsername = ZACL.UiToDbUsername(username);
            _tx = db.BeginTransaction(IsolationLevel.ReadCommitted);
            try {
                db.DeletePermissions(_dbfile, dbUsername, Scheme, _tx);
                db.DeleteFilterMappings(_dbfile, dbUsername, Scheme, _tx);
                _tx.Commit();
            }
            catch {
                _tx.Rollback();
                throw;
            }
        }

        public override void DeleteGroup(string groupname, ZPrimaryDatabase pdb, ZDatabase db) {
            string dbGroupname = ZACL.UiToDbGroupname(groupname);
            _tx = db.BeginTransaction(IsolationLevel.ReadCommitted);
            try {
                db.DeletePermissions(_dbfile, dbGroupname, Scheme, _tx);
                db.DeleteFilterMappings(_dbfile, dbGroupname, Scheme, _tx);
                _tx.Commit();
            }
            catch {
                _tx.Rollback();
                throw;
            }
        }
    }
}
