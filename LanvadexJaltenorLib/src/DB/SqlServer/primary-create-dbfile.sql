-- The primary database's registry of DB files; safe to run again.
IF SCHEMA_ID(N'lanvadex') IS NULL EXEC (N'CREATE SCHEMA [lanvadex]');
GO
IF OBJECT_ID(N'[lanvadex].[dbfiles]', 'U') IS NULL
	CREATE TABLE [lanvadex].[dbfiles] (
		[name] nvarchar(128) NOT NULL PRIMARY KEY,
		[odbc] nvarchar(512) NULL,
		[zssm_host] nvarchar(max) NULL,
		[zssm_database] nvarchar(512) NULL,
		[scheme] nvarchar(512) NULL,
		[version] int NULL DEFAULT 0
	);
GO
IF OBJECT_ID(N'[lanvadex].[credentials]', 'U') IS NULL
	CREATE TABLE [lanvadex].[credentials] (
		[rowid] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
		[username] nvarchar(100) NOT NULL,
		[scheme] nvarchar(512) NOT NULL,
		[credential] nvarchar(max) NULL
	);
GO
IF OBJECT_ID(N'[lanvadex].[kv]', 'U') IS NULL
	CREATE TABLE [lanvadex].[kv] (
		[key] nvarchar(128) NOT NULL PRIMARY KEY,
		[value] nvarchar(max) NULL
	);
GO
IF OBJECT_ID(N'[lanvadex].[log]', 'U') IS NULL
	CREATE TABLE [lanvadex].[log] (
		[id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
		[ts] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
		[dbfile] sysname NULL,
		[msg] nvarchar(max) NULL,
		[txid] bigint NOT NULL CONSTRAINT CK__log__txid__gte_zero CHECK ([txid] >= 0) CONSTRAINT DF__log__txid DEFAULT (0),
		[txid_r] bigint NOT NULL CONSTRAINT CK__log__txid_r__gte_zero CHECK ([txid_r] >= 0) CONSTRAINT DF__log__txid_r DEFAULT (0)
	);
GO
