/*
 * Extends DbConnection with batch SQL execution, a deadlock-retrying variant and a server version
 * check reporting why it failed.
 */
using System.Data.Common;
using System.Data.SqlClient;
using Lanvadex;
using Lanvadex.JaltenorLib;

namespace Lanvadex.JaltenorLib.DB
{
	abstract class ZDbConnection : DbConnection
	{
		public abstract void ExecuteBatchSql (string sql);

		public abstract void ExecuteBatchSqlWithRetryOnDeadlock (string sql);

		public abstract bool ServerVersionOK (out string whyNot);
	}
}
