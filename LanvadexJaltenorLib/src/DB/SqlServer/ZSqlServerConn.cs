/*
 * Wraps one SqlConnection and reopens it when it is closed or broken. It remembers the current
 * database name so a replacement connection opens on the same catalog. SqlExceptions are rethrown
 * wrapped in ZDBException. BeginDbTransaction and the three Execute helpers retry once after
 * reconnecting when the error wraps a Win32Exception and a database is known. Command timeouts
 * come from the SQLTimeoutMinutes app setting. Info-message handlers are kept so each replacement
 * connection gets them again. Batch scripts run through SMO inside a transaction, with a variant
 * that retries deadlock victims.
 */
using System;
using System.ComponentModel;
using System.Data.Common;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;
using System.Threading;
using System.Configuration;

using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

namespace Lanvadex.JaltenorLib.DB.SqlServer
{
	class ZSqlServerConn: ZDbConnection
	{
		#region fields
		/// <summary>
		/// Base string for every rebuilt connection; only the catalog is overridden.
		/// </summary>
		private string _initialConnectionString;
		private SqlConnection _conn;
		/// <summary>
		/// Catalog to reopen on, set on the first successful connect and by ChangeDatabase.
		/// </summary>
		private string _databaseName;
		/// <summary>
		/// Combined info-message handlers, re-attached to each replacement SqlConnection.
		/// </summary>
		private SqlInfoMessageEventHandler _infoListeners;
		#endregion

		/// <summary>
		/// Compared as text against the server's reported version in ServerVersionOK.
		/// </summary>
		const string minSqlVersion = "10.50.0000";
		string minSqlDesc = "SQL Server 2008 R2";

		#region constructor_destructor
		public ZSqlServerConn()
		{
			try
			{
				_conn = new SqlConnection();
			}
			catch (SqlException ex)
			{
				throw new ZDBException(ex);
			}
		}

		public ZSqlServerConn(string connectionString)
		{
			_initialConnectionString = connectionString;
			_conn = new SqlConnection(_initialConnectionString);
		}
		#endregion

        #region "helpers"
        /// <summary>
        /// A broken connection is closed first, so the closed branch reopens it. Once a database is
        /// known, a fresh SqlConnection on that catalog replaces the old object. The "not
        /// initialized" exception is not a SqlException, so it leaves unwrapped.
        /// </summary>
        private void EnsureConnected()
        {
            try
            {
				if (_conn == null)
				{
					throw new Exception("not initialized");
				}

                if (_conn.State == ConnectionState.Broken)
                {
                    _conn.Close();
                }

                if (_conn.State == ConnectionState.Closed)
                {
                    // Before any database is known, the existing object is simply reopened.
                    if (_databaseName != null)
                    {
                        var csb = new SqlConnectionStringBuilder(_initialConnectionString);
                        csb.InitialCatalog = _databaseName;
                        _conn = new SqlConnection(csb.ToString());
                        _conn.InfoMessage += _infoListeners;
                    }

                    _conn.Open();

                    
                }

				// The first successful connect fixes the name, so later reconnects return to the
				// same catalog.
				if (string.IsNullOrWhiteSpace(_databaseName))
				{
					_databaseName = _conn.Database;
				}
            }
            catch (SqlException ex)
            {
                throw new ZDBException(ex);
            }

        }

		/// <summary>
		/// The setter updates both the stored base string and the live connection; SqlConnection
		/// rejects a new connection string while open.
		/// </summary>
		public override string ConnectionString { 
			get {return _conn.ConnectionString;}
			set {
				_initialConnectionString = value;
				_conn.ConnectionString = _initialConnectionString;
			}
		}

		/// <summary>
		/// Closes and reopens the connection when the failure came from the transport layer
		/// and a database has already been chosen.
		/// </summary>
		private bool TryDisconnectAndReconnect(SqlException ex)
		{
			// When the condition fails it returns false and the caller wraps and throws. Otherwise
			// EnsureConnected rebuilds the closed connection on _databaseName.
			if (ex.InnerException is Win32Exception && _databaseName != null)
			{
				_conn.Close();
				EnsureConnected();
				return true;
			}
			return false;
		}

        #endregion

		#region commands: creation
		/// <summary>
		/// One retry after a transport failure; the retry's own SqlException is not wrapped here.
		/// </summary>
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			EnsureConnected();
			try
			{
				return _conn.BeginTransaction(isolationLevel);
			}
			catch (SqlException ex)
			{
				if (TryDisconnectAndReconnect(ex))
				{
					return _conn.BeginTransaction(isolationLevel);
				}
				else
				{
					throw new ZDBException(ex);
				}
			}
		}

		public SqlTransaction BeginTransaction(IsolationLevel isolationLevel = IsolationLevel.Unspecified)
		{
			EnsureConnected();
			try
			{
				return (SqlTransaction)BeginDbTransaction(isolationLevel);
			}
			catch (SqlException ex)
			{
				throw new ZDBException(ex);
			}
		}

		#endregion

		#region commands: misc
		public override void Close()
		{
			try
			{
				if (_conn != null)
				{
					_conn.Close();
				}
			}
			catch (Exception ex)
			{
				throw new ZDBException(ex);
			}
		}

		/// <summary>
		/// Raised after each successful switch, whichever path made it.
		/// </summary>
		public delegate void DatabaseChangedEventHandler();
		public event DatabaseChangedEventHandler DatabaseChanged;

		public override void ChangeDatabase(string databaseName)
		{
			EnsureConnected();

			// The name is recorded before switching so that any reconnect below uses the new
			// catalog; a failed switch puts the previous name back.
			string previousName = _databaseName;
			_databaseName = databaseName;
			try
			{
				_conn.ChangeDatabase(databaseName);
				if (DatabaseChanged != null)
				{
					DatabaseChanged();
				}
			}
			catch (SqlException ex)
			{
				// 40508 -- "USE statement is not supported to switch between databases. Use a new connection to connect to a different database."
				// in this case we are going to need to disconnet and reconnect. 
				if (ex.Number == 40508)
				{
					// Error 40508 means USE cannot switch databases on this server, so the
					// connection is replaced with one opened on the target catalog.
					try
					{
						var csb = new SqlConnectionStringBuilder(_initialConnectionString);
						csb.InitialCatalog = _databaseName;

						// The old connection is disposed before the new one opens; if opening
						// fails, the previous name is restored and _conn is left as the unopened
						// new connection.
						_conn.Dispose();
						_conn = new SqlConnection(csb.ToString());
						_conn.InfoMessage += _infoListeners;
						_conn.Open();
						if (DatabaseChanged != null)
						{
							DatabaseChanged();
						}
					}
					catch (SqlException ex2)
					{
						_databaseName = previousName;
						throw new ZDBException(ex2);
					}
				}
				else if (TryDisconnectAndReconnect(ex))
				{
					// The reconnect already opened on databaseName, because _databaseName was set
					// before the switch, so this call switches to the current catalog.
					_conn.ChangeDatabase(databaseName);
					if (DatabaseChanged != null)
					{
						DatabaseChanged();
					}
				}
				else
				{
					_databaseName = previousName;
					throw new ZDBException(ex);
				}
			}
		}

		/// <summary>
		/// Unlike most members, this opens the connection directly without EnsureConnected's
		/// rebuild.
		/// </summary>
		public override void Open()
		{
			try
			{
				_conn.Open();
			}
			catch (SqlException ex)
			{
				throw new ZDBException(ex);
			}
		}

		/// <summary>
		/// Only exceptions thrown before the Task is returned are wrapped; failures during opening
		/// surface through the Task.
		/// </summary>
		public override Task OpenAsync(CancellationToken cancellationToken)
		{
			try
			{
				return _conn.OpenAsync(cancellationToken);
			}
			catch (SqlException ex)
			{
				throw new ZDBException(ex);
			}
		}

		/// <summary>
		/// With the connection not open, no check is made and the result is true.
		/// </summary>
		public override bool ServerVersionOK(out string whyNot)
		{
			bool worked = true;
			whyNot = null;
			if (_conn.State == ConnectionState.Open)
			{
				worked = _conn.ServerVersion.CompareTo(minSqlVersion) >= 0;
				if (!worked)
				{
					whyNot = string.Format("This SQL Server is not a supported version.\r\n\r\nLanvadex for SQL Server requires at least {0}.", minSqlDesc);
				}
			}
			return worked;
		}

		public override string Database
		{
			get
			{
				if (_conn == null)
				{
					return null;
				}
				return _conn.Database;
			}
		}

		/// <summary>
		/// Unlike Database, DataSource and ServerVersion, which return null before initialization,
		/// this throws.
		/// </summary>
		public override System.Data.ConnectionState State
		{
			get { 
				if (_conn == null)
				{
					throw new DrasanexManagerException("not initialized");
				}
				return _conn.State; 
			}
		}

		public override string DataSource
		{
			get
			{
				if (_conn == null)
				{
					return null;
				}
				return _conn.DataSource;
			}
		}

		public override string ServerVersion { 
			get 
			{ 
				if (_conn == null)
				{
					return null;
				}
				return _conn.ServerVersion; 
			} 
		}

		#endregion

		#region commands: database operations

		/// <summary>
		/// Connects first and stamps the configured timeout on the new command.
		/// </summary>
		protected override DbCommand CreateDbCommand()
		{
			EnsureConnected();
			try
			{
				DbCommand cmd = _conn.CreateCommand();
				cmd.CommandTimeout = GetTimeoutValue();
				return cmd;
			}
			catch (SqlException ex)
			{
				throw new ZDBException(ex);
			}
		}

		public SqlCommand CreateCommand()
		{
			return (SqlCommand)CreateDbCommand();
		}

		/// <summary>
		/// Returns a separate, already open connection on the current catalog; the caller owns it.
		/// Info listeners are not attached to it.
		/// </summary>
		public SqlConnection Clone()
		{
			var newBuilder = new SqlConnectionStringBuilder(_initialConnectionString);
			if (!string.IsNullOrWhiteSpace(_databaseName))
			{
				newBuilder.InitialCatalog = _databaseName;
			}
			var newConn = new SqlConnection(newBuilder.ToString());
			newConn.Open();

			return newConn;
		}

        /// <summary>
        /// Runs the action on a command over a cloned connection, then disposes both, so work here
        /// never touches _conn or its transactions.
        /// </summary>
        public void RunCmd(Action<SqlCommand> contents)
        {
            using (var newConnection = Clone())
            using (var newCmd = newConnection.CreateCommand())
            {
                contents(newCmd);
            }
        }

		/// <summary>
		/// Converts minutes to seconds, defaulting to 1800 seconds (30 minutes). For example "5"
		/// gives 300, and "0" gives 0, which means no command time limit. A non-numeric value falls
		/// back to the default.
		/// </summary>
		private int GetTimeoutValue()
		{
			int seconds = 1800;
			try
			{
                if (System.Configuration.ConfigurationManager.AppSettings["SQLTimeoutMinutes"] != null)
                {
                    seconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["SQLTimeoutMinutes"]) * 60;
                }
			}
			catch (FormatException)
			{
				// just ignore it, and use the default value
			}
			return seconds;
		}

        /// <summary>
        /// The script runs in one SMO transaction on _conn; an execution failure rolls it back and
        /// is wrapped in ZDBExecuteBatchSQLException.
        /// </summary>
        public override void ExecuteBatchSql(string sql)
        {
            EnsureConnected();
            try
            {
                var server = new Server(new ServerConnection(_conn));
                server.ConnectionContext.BeginTransaction();

                server.ConnectionContext.StatementTimeout = GetTimeoutValue();

                try
                {
					server.ConnectionContext.ExecuteNonQuery(sql);
				}
                catch (ExecutionFailureException ex)
                {
                    server.ConnectionContext.RollBackTransaction();
                    throw new ZDBExecuteBatchSQLException(ex);
                }

                server.ConnectionContext.CommitTransaction();
            }
            catch (SqlException ex)
            {
                throw new ZDBException(ex);
            }
        }

		/// <summary>
		/// Each attempt uses a fresh transaction. Only a failure consisting of the single error
		/// 1205, the deadlock-victim error, is retried, up to 10 attempts in all. Waits grow as
		/// retries squared times 10 ms: 10, 40, 90 and up to 810 ms before the tenth attempt. A
		/// tenth deadlock is thrown.
		/// </summary>
		public override void ExecuteBatchSqlWithRetryOnDeadlock(string sql)
		{
			int retries = 0;
			bool done;
			do
			{
				done = false;
				EnsureConnected();
				try
				{
					var server = new Server(new ServerConnection(_conn));
					server.ConnectionContext.BeginTransaction();
					try
					{
						retries++;
						server.ConnectionContext.StatementTimeout = GetTimeoutValue();

                        server.ConnectionContext.ExecuteNonQuery(sql);
						
						done = true;
					}
					catch (ExecutionFailureException ex)
					{
						server.ConnectionContext.RollBackTransaction();
						if (ex.InnerException is SqlException &&
							((SqlException)ex.InnerException).Errors.Count == 1 &&
							((SqlException)ex.InnerException).Errors[0].Number == 1205 &&
							retries < 10
						){
							Thread.Sleep(retries * retries * 10);
						}
						else
						{
							throw new ZDBExecuteBatchSQLException(ex);
						}
					}
					if (done)
					{
						server.ConnectionContext.CommitTransaction();
					}
				}
				catch (SqlException ex)
				{
					throw new ZDBException(ex);
				}
			}while (!done);
		}

		/// <summary>
		/// Runs on the command's own connection without EnsureConnected. After a reconnect, the
		/// command is moved to the new _conn and run once more.
		/// </summary>
		public int ExecuteNonQuery(SqlCommand cmd)
		{
			try
			{
				// Every statement gets the configured timeout; the retry after a reconnect reuses
				// the same command on the new connection.
				cmd.CommandTimeout = GetTimeoutValue();
				return cmd.ExecuteNonQuery();
			}
			catch (SqlException ex)
			{
				if (TryDisconnectAndReconnect(ex))
				{
					try
					{
						cmd.Connection = _conn;
						return cmd.ExecuteNonQuery();
					}
					catch (SqlException ex2)
					{
						throw new ZDBException(ex2);
					}
				}
				else
				{
					throw new ZDBException(ex);
				}
			}
		}

		/// <summary>
		/// Same reconnect-and-retry pattern as ExecuteNonQuery.
		/// </summary>
		public object ExecuteScalar(SqlCommand cmd)
		{
			try
			{
				cmd.CommandTimeout = GetTimeoutValue();
				return cmd.ExecuteScalar();
			}
			catch (SqlException ex)
			{
				if (TryDisconnectAndReconnect(ex))
				{
					try
					{
						cmd.Connection = _conn;
						return cmd.ExecuteScalar();
					}
					catch (SqlException ex2)
					{
						throw new ZDBException(ex2);
					}
				}
				else
				{
					throw new ZDBException(ex);
				}
			}
		}

		/// <summary>
		/// The caller owns and must dispose the returned reader.
		/// </summary>
		public SqlDataReader ExecuteReader(SqlCommand cmd, CommandBehavior behavior = CommandBehavior.Default)
		{
			try
			{
				cmd.CommandTimeout = GetTimeoutValue();
				return cmd.ExecuteReader(behavior);
			}
			catch (SqlException ex)
			{
				if (TryDisconnectAndReconnect(ex))
				{
					try
					{
						cmd.Connection = _conn;
						return cmd.ExecuteReader(behavior);
					}
					catch (SqlException ex2)
					{
						throw new ZDBException(ex2);
					}
				}
				else
				{
					throw new ZDBException(ex);
				}
			}
		}

        /// <summary>
        /// Stored as well as attached, so connections rebuilt in EnsureConnected or ChangeDatabase
        /// keep the handler.
        /// </summary>
        internal void AddInfoListener(SqlInfoMessageEventHandler handler)
        {
            _infoListeners += handler;
            _conn.InfoMessage += handler;
        }

        /// <summary>
        /// Detaches from both the stored list and the live connection.
        /// </summary>
        internal void RemoveInfoListener(SqlInfoMessageEventHandler handler)
        {
            _infoListeners -= handler;
            _conn.InfoMessage -= handler;
        }
        #endregion
    }
}
