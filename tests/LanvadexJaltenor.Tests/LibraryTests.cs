/*
 * Unit tests for the library's pure helpers and for the SQL Server pieces that can run without a
 * server: type suffix formatting, permission and ACL name mapping, name validation and escaping,
 * XML dictionary serialization, auth-source scheme JSON, migration filter remapping, sync column
 * limits and script token replacement. Objects are built against a connection string whose host
 * never resolves, so each test must stay on paths that open no connection. Private members of the
 * migration and the host table are reached through reflection or an uninitialized instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Lanvadex.JaltenorLib;
using Lanvadex.JaltenorLib.DB;
using Lanvadex.JaltenorLib.DB.SqlServer;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace Lanvadex.Tests
{
	public class LibraryTests
	{
		// A server name that is never reached: nothing here connects.
		const string ConnectionString = "Server=nowhere.invalid;Database=lanvadexconfig;Integrated Security=True";

		/// <summary>
		/// Resolves against the test run's base directory, so the DB/SqlServer scripts must sit
		/// under the output folder for the factories and the script test to find them.
		/// </summary>
		static string ScriptDir
		{
			get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DB", "SqlServer"); }
		}

		/// <summary>
		/// Each row gives system type id, user type id, max_length, precision, scale and the
		/// expected suffix. For example, max_length 100 gives (50), so that type's length is
		/// halved; -1 gives (max); 18 and 4 give (18, 4); some types print only the scale (27, 7
		/// gives (7)) or only the precision (53); when the user type differs from the system type,
		/// as 231 against 256, nothing is written.
		/// </summary>
		[Theory]
		[InlineData(231, 231, 100, 0, 0, "(50)")]
		[InlineData(167, 167, -1, 0, 0, "(max)")]
		[InlineData(175, 175, 10, 0, 0, "(10)")]
		[InlineData(106, 106, 9, 18, 4, "(18, 4)")]
		[InlineData(42, 42, 8, 27, 7, "(7)")]
		[InlineData(62, 62, 8, 53, 0, "(53)")]
		[InlineData(56, 56, 4, 10, 0, "")]
		[InlineData(231, 256, 256, 0, 0, "")]
		public void AppendLengthPrecisionScaleFollowsTheType(int systemType, int userType, int maxLength, int precision, int scale, string expected)
		{
			// The method reads its inputs from a DataRow, so a one-row table is built with the
			// catalog column names.
			var t = new DataTable();
			t.Columns.Add("system_type_id", typeof(byte));
			t.Columns.Add("user_type_id", typeof(int));
			t.Columns.Add("max_length", typeof(short));
			t.Columns.Add("precision", typeof(byte));
			t.Columns.Add("scale", typeof(byte));
			// Values are cast to the declared column types so the row holds exactly byte, int and
			// short values.
			var row = t.Rows.Add((byte)systemType, userType, (short)maxLength, (byte)precision, (byte)scale);

			var sb = new StringBuilder();
			// The method appends to the builder instead of returning a string, so an empty builder
			// isolates its output.
			HostTable.AppendLengthPrecisionScale(sb, row);
			Assert.Equal(expected, sb.ToString());
		}

		[Fact]
		public void PermissionResultsMapBetweenDatabaseAndUi()
		{
			// A database null maps to (Unset), and an unknown value throws a plain Exception,
			// which Assert.Throws requires exactly rather than a subtype.
			Assert.Equal("(Unset)", ZPermissions.DbToUiResult(DBNull.Value));
			Assert.Equal("Allow", ZPermissions.DbToUiResult("allow"));
			Assert.Equal("Deny", ZPermissions.DbToUiResult("deny"));
			Assert.Throws<Exception>(() => ZPermissions.DbToUiResult("maybe"));
		}

		[Fact]
		public void AclNamesMapBetweenUiAndDatabase()
		{
			// Users and groups get a user: or group: prefix in the database, the built-in Anyone
			// and Any Authenticated User names become lower-case keywords with no prefix, and
			// DbToUiName strips the prefix back off.
			Assert.Equal("user:ann@corp", ZACL.UiToDbUsername("ann@corp"));
			Assert.Equal("group:sales", ZACL.UiToDbGroupname("sales"));
			Assert.Equal("anyone", ZACL.UiToDbGroupname("Anyone"));
			Assert.Equal("any_authenticated_user", ZACL.UiToDbUsername("Any Authenticated User"));
			Assert.Equal("sales", ZACL.DbToUiName("group:sales"));
			Assert.Equal("ann", ZACL.DbToUiName("user:ann"));
			Assert.Equal("Any Authenticated User", ZACL.DbToUiName("any_authenticated_user"));
			Assert.True(ZACL.IsGroup("group:sales"));
			// Only the leading prefix decides the kind, so group:user:x counts as a group and not
			// as a user.
			Assert.False(ZACL.IsUser("group:user:x"));
			// A keyword name yields an empty scheme string whatever the second argument, while a
			// user: name yields the users-table constant.
			Assert.Equal("", ZACL.GetSchemeStringForDbUsername("anyone", "{}"));
			Assert.Equal(ZACL.SCHEME_STRING__TABLE_AUTH__USERS, ZACL.GetSchemeStringForDbUsername("user:ann", " "));
		}

		[Fact]
		public void DbFileNamesAndSqlStringsAreChecked()
		{
			// Valid names start with a lower-case letter and hold only lower-case letters, digits
			// and underscores; reason is reused, so only the message from sales-2 is checked.
			Assert.True(Util.ValidateDBFileName("sales_2", out string reason));
			Assert.False(Util.ValidateDBFileName("2sales", out reason));
			Assert.False(Util.ValidateDBFileName("Sales", out reason));
			Assert.False(Util.ValidateDBFileName("sales-2", out reason));
			Assert.Equal("it may contain only lower-case letters, numbers, and underscores", reason);
			Assert.False(Util.ValidateDBFileName(" ", out reason));
			Assert.Equal("O''Brien", Util.EscapeSqlString("O'Brien"));
			Assert.Equal("a\\\"b\\/c\\\\", Util.JsonEncode("a\"b/c\\"));
			Assert.Equal("a\\u000ab\\u000d", Util.JsonEncode("a\nb\r"));
		}

		[Fact]
		public void StringDictionariesReadBackBesideOtherElements()
		{
			// Three dictionaries in one array, the middle one empty, check that reading an element
			// stops at its own end tag and does not consume the next element.
			var first = new SerializableStringDictionary { { "oldhost|olddb", "sales" } };
			var last = new SerializableStringDictionary { { "newhost|newdb", "hr" } };
			var serializer = new System.Xml.Serialization.XmlSerializer(typeof(SerializableStringDictionary[]));
			var xml = new StringWriter();
			serializer.Serialize(xml, new[] { first, new SerializableStringDictionary(), last });

			var read = (SerializableStringDictionary[])serializer.Deserialize(new StringReader(xml.ToString()));
			Assert.Equal(3, read.Length);
			Assert.Equal("sales", read[0]["oldhost|olddb"]);
			Assert.Equal(0, read[1].Count);
			Assert.Equal("hr", read[2]["newhost|newdb"]);

			// The leading newline and indentation add whitespace nodes around the pair, which the
			// reader must skip while still reading the Pair attributes.
			var indented = "\n<SerializableStringDictionary>\n  <Pair Name=\"h\" Value=\"x\" />\n</SerializableStringDictionary>";
			var single = new System.Xml.Serialization.XmlSerializer(typeof(SerializableStringDictionary));
			Assert.Equal("x", ((SerializableStringDictionary)single.Deserialize(System.Xml.XmlReader.Create(new StringReader(indented))))["h"]);
		}

		[Fact]
		public void AuthSourceSchemesRoundTrip()
		{
			// Create only builds objects here; AuthSourceFromScheme parses the JSON and picks the
			// source type from scheme_type.
			var primary = ZPrimaryDatabase.Create(DbImplType.SqlServer, ConnectionString, ScriptDir);
			var ad = AuthenticationSource.AuthSourceFromScheme(primary, "sales", "{\"domain\":\"corp.example\",\"scheme_type\":\"windows\"}");
			Assert.IsType<ActiveDirectoryAuthSource>(ad);
			Assert.Equal("corp.example", ((ActiveDirectoryAuthSource)ad).Domain);
			// The scheme is written back with its keys in alphabetical order, so it equals the
			// input text.
			Assert.Equal("{\"domain\":\"corp.example\",\"scheme_type\":\"windows\"}", ad.Scheme);

			// A table in the same DB file is written as scheme_type table with the lanvadex.
			// prefix dropped; naming another DB file switches to table2 and adds dbfile; an
			// unknown scheme_type throws.
			Assert.Equal("{\"scheme_type\":\"table\",\"table\":\"users\"}", new DatabaseAuthSource("sales", null, null, "lanvadex.users").Scheme);
			Assert.Equal("{\"dbfile\":\"hr\",\"scheme_type\":\"table2\",\"table\":\"staff\"}", new DatabaseAuthSource("sales", null, "hr", "staff").Scheme);
			Assert.Throws<Exception>(() => AuthenticationSource.AuthSourceFromScheme(primary, "sales", "{\"scheme_type\":\"ldap\"}"));
		}

		[Fact]
		public void MigrationRefusesABadTargetNameBeforeTouchingADatabase()
		{
			var primary = ZPrimaryDatabase.Create(DbImplType.SqlServer, ConnectionString, ScriptDir);
			var db = ZDatabase.Create(DbImplType.SqlServer, primary, ConnectionString, ScriptDir);
			// Sales-Copy fails name validation, which Migrate must check before any connection is
			// tried; the single error names the lower-case rule.
			var migration = ZMigration.Create(DbImplType.SqlServer, primary, db, primary, db, "sales", "Sales-Copy");

			Assert.False(migration.Migrate());
			Assert.Contains("lower-case letter", Assert.Single(migration.Errors));
		}

		[Fact]
		public void MigrationMapsTheTablesAndColumnsOfAStoredFilter()
		{
			var primary = ZPrimaryDatabase.Create(DbImplType.SqlServer, ConnectionString, ScriptDir);
			var db = ZDatabase.Create(DbImplType.SqlServer, primary, ConnectionString, ScriptDir);
			var migration = ZMigration.Create(DbImplType.SqlServer, primary, db, primary, db, "sales");
			var flags = BindingFlags.NonPublic | BindingFlags.Instance;
			// These maps are private, so they are seeded directly: source table 101 maps to target
			// 201, and its column 2 maps to column 5.
			var tableMap = (Dictionary<int, int>)typeof(SqlServerMigration).GetField("_tableMap", flags).GetValue(migration);
			var columnMaps = (Dictionary<int, Dictionary<int, int>>)typeof(SqlServerMigration).GetField("_columnMaps", flags).GetValue(migration);
			tableMap[101] = 201;
			columnMaps[101] = new Dictionary<int, int> { { 2, 5 } };
			var mapFilter = typeof(SqlServerMigration).GetMethod("MapFilter", flags);

			// Table 102 was not prepared in the target, and column 3 is not in the target's table.
			string stored = "{\"compat_level\":1,\"tbls\":{\"101\":{\"exclude\":false,\"where\":\"a > 1\",\"cols\":{\"2\":{\"exclude\":true},\"3\":{\"exclude\":true}}},\"102\":{\"exclude\":true}}}";
			// Traced: table 101 becomes 201 and keeps its where text, column 2 becomes 5, column 3
			// has no mapping and is dropped, and table 102 has no mapping and is dropped whole; an
			// empty filter comes back empty.
			Assert.Equal("{\"compat_level\":1,\"tbls\":{\"201\":{\"exclude\":false,\"where\":\"a > 1\",\"cols\":{\"5\":{\"exclude\":true}}}}}", mapFilter.Invoke(migration, new object[] { stored }));
			Assert.Equal("", mapFilter.Invoke(migration, new object[] { "" }));
		}

		[Fact]
		public void ColumnsThatTheTriggerCannotCarryAreNotSynced()
		{
			// An uninitialized instance skips the constructor, so the check is exercised with no
			// fields set.
			var table = (HostTable)FormatterServices.GetUninitializedObject(typeof(HostTable));
			foreach (var type in new[] { MsSqlSystemType.timestamp, MsSqlSystemType.text, MsSqlSystemType.ntext, MsSqlSystemType.image })
			{
				// Arguments are system type, precision, scale and max length; these four types are
				// refused with a message, and the type name labels any failure.
				Assert.False(table.ColumnCanBeSynced((byte)type, 0, 0, 16, out string message), type.ToString());
				Assert.NotNull(message);
			}
			// Decimal precision 19 is refused and 18 accepted; varbinary with max length -1 is
			// accepted.
			Assert.False(table.ColumnCanBeSynced((byte)MsSqlSystemType.sql_decimal, 19, 2, 9, out string tooPrecise));
			Assert.True(table.ColumnCanBeSynced((byte)MsSqlSystemType.sql_decimal, 18, 2, 9, out string none));
			Assert.True(table.ColumnCanBeSynced((byte)MsSqlSystemType.varbinary, 0, 0, -1, out none));
		}

		[Fact]
		public void EverySqlScriptParsesWithItsTokensReplaced()
		{
			// Each script is built for DB file sales and then parsed with quoted identifiers on; a
			// leftover {{ placeholder or any parse error fails the test, with each error's line
			// listed in the message.
			var primary = ZPrimaryDatabase.Create(DbImplType.SqlServer, ConnectionString, ScriptDir);
			var db = ZDatabase.Create(DbImplType.SqlServer, primary, ConnectionString, ScriptDir);
			var scripts = new[] {
				db.GetCreateDbFileSqlScript("sales"), db.GetDeleteDbFileSqlScript("sales"), primary.GetSaveDBFileScript(),
				db.GetDbFileSqlScript("sales", "check-server-version.sql"), db.GetDbFileSqlScript("sales", "setup-secondary-db.sql"),
				db.GetDbFileSqlScript("sales", "upgrade-dbfile-from-pre-2.0.sql"), db.GetDbFileSqlScript("sales", "upgrade-to-dbfile-format-9.sql"),
				db.GetDbFileSqlScript("sales", "upgrade-to-dbfile-format-10.sql"), db.GetDbFileSqlScript("sales", "upgrade-to-dbfile-format-13.sql"),
				db.GetDbFileSqlScript("sales", "upgrade-to-dbfile-format-15.sql") };
			foreach (var script in scripts)
			{
				Assert.DoesNotContain("{{", script);
				new TSql150Parser(true).Parse(new StringReader(script), out var errors);
				Assert.True(errors.Count == 0, string.Join("\n", errors.Select(e => e.Line + ": " + e.Message)));
			}
		}
	}
}
