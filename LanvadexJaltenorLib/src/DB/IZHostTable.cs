/*
 * Declares what a host database table exposes: its identity, its column sets as DataTables, and
 * its inbound and outbound foreign keys. It also declares the checks and SQL script builders for
 * preparing and unpreparing the table against a DB file, and per-column control over syncing.
 * Problems found are kept in three string lists: warnings, errors and schema issues.
 */
using System.Collections.Generic;
using System.Data;

namespace Lanvadex.JaltenorLib.DB
{
	public interface IZHostTable
	{
		int ObjectId { get; }
		string Name { get; }
		string Schema { get; }

		bool Prepared { get; }
		string PreparedDbFile { get; }

		List<string> IncompatibilityWarnings { get; }
		List<string> IncompatibilityErrors { get; }
		List<string> SchemaIssues { get; }

		DataTable AllColumns { get; }
		DataTable PkeyColumns { get; }
		DataTable NonPkeyColumns { get; }
		DataTable NonPkeyPreparedColumns { get; }
		DataTable ExcludableColumns { get; }
        DataTable UnpreparedColumns { get; }
		List<string> SkippedColumns { get; }
		List<string> AlwaysSkippedColumns { get; }

		DataTable GetInboundForeignKeys();

		List<string> GetInboundForeignTables();
		DataTable GetOutboundForeignKeys();

		bool CanBePrepared(string dbFileName, out List<string> whyNot);
		bool CanBeUnprepared(string dbFileName, out List<string> whyNot);

		string GetPrepareSqlScript(string dbFileName, bool jaltenorData = true);
		string GetUnprepareSqlScript(string dbFileName);

		bool ColumnParticipatesInForeignKey(int colid);
		
		bool HasIdentityPrimaryKey();

		bool StopSyncingColumn(string column_name, out string errors);
		bool StartSyncingColumn(string p, out string errors);
		bool ColumnCanBeSynced(byte system_type, byte precision, byte scale, short max_length, out string message);

		string GetIssuesString();
	}
}
