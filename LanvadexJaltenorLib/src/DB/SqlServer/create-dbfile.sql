-- Creates the DB file {{DBFILE}}: the shared objects, then the file's own tables.
{{CHECK_SQL_VERSION}}
{{SETUP_SECONDARY_DB}}
CREATE TABLE [lanvadex].[{{DBFILE}}$t$tx] (
	[txid] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[ts] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
	[generation] bigint NULL
);
CREATE TABLE [lanvadex].[{{DBFILE}}$t$gen] (
	[generation] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[ts] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
);
CREATE INDEX gendate ON [lanvadex].[{{DBFILE}}$t$gen] ([ts]) INCLUDE (generation);
CREATE TABLE [lanvadex].[{{DBFILE}}$t$t] (
	[object_id] int NOT NULL PRIMARY KEY
);
CREATE TABLE [lanvadex].[{{DBFILE}}$t$c] (
	[object_id] int NOT NULL,
	[column_id] int NOT NULL,
	PRIMARY KEY ([object_id], [column_id])
);
CREATE TABLE [lanvadex].[{{DBFILE}}$t$a] (
	[id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[who] nvarchar(100) NOT NULL,
	[scheme] nvarchar(300) NOT NULL DEFAULT N'',
	[tbl_id] int NULL,
	[op] nvarchar(50) NOT NULL,
	[result] nvarchar(6) NULL,
	[priority] int NULL,
	CONSTRAINT [{{DBFILE}}$a_valid_who] CHECK (([who]='anyone') OR ([who]='any_authenticated_user') OR (substring([who],1,5)='user:') OR (substring([who],1,6)='group:')),
	CONSTRAINT [{{DBFILE}}$a_valid_result] CHECK (([result]='allow') OR ([result]='deny') OR ([result] IS NULL)),
	CONSTRAINT [{{DBFILE}}$t$a_group_priority_included] CHECK ((case when substring([who],(1),(6))='group:' then case when [priority] IS NULL then (0) else (1) end else case when [priority] IS NULL then (1) else (0) end end=(1)))
);
CREATE TABLE [lanvadex].[{{DBFILE}}$t$f] (
	[id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[filter] nvarchar(max) NOT NULL
);
CREATE TABLE [lanvadex].[{{DBFILE}}$t$uf] (
	[who] nvarchar(100) NOT NULL,
	[scheme] nvarchar(300) NOT NULL DEFAULT N'',
	[filter] bigint NOT NULL REFERENCES [lanvadex].[{{DBFILE}}$t$f] ([id]),
	[priority] int NULL,
	CONSTRAINT [{{DBFILE}}$uf_valid_who] CHECK (([who]='anyone') OR ([who]='any_authenticated_user') OR (substring([who],1,5)='user:') OR (substring([who],1,6)='group:')),
	CONSTRAINT [{{DBFILE}}$t$uf_group_priority_included] CHECK ((case when substring([who],(1),(6))='group:' then case when [priority] IS NULL then (0) else (1) end else case when [priority] IS NULL then (1) else (0) end end=(1)))
);
CREATE TABLE [lanvadex].[{{DBFILE}}$t$rules] (
	[sit] int NOT NULL PRIMARY KEY,
	[act] int NOT NULL DEFAULT 0,
	[txid] bigint NULL REFERENCES [lanvadex].[{{DBFILE}}$t$tx] ([txid]),
	[generation] bigint NULL,
	[i] bigint NULL,
	[extra] nvarchar(max) NULL
);
CREATE TABLE [lanvadex].[{{DBFILE}}$z$properties] (
	[key] nvarchar(128) NOT NULL PRIMARY KEY,
	[value] nvarchar(max) NOT NULL
);
CREATE TABLE [lanvadex].[{{DBFILE}}$z$purgelog] (
	[ts] [datetime2] NOT NULL,
	[ms_spid] [smallint] NOT NULL,
	[ms_login] [sysname] NOT NULL,
	[object_id] [int] NOT NULL,
	[log_id] [bigint] IDENTITY(1,1) NOT NULL,
	[table_schema] [sysname] NULL,
	[table_name] [sysname] NULL,
	[purge_date_param] [date] NOT NULL,
	[purge_generation] [bigint] NOT NULL,
	[purge_history_param] [bit] NOT NULL,
	[errval] [int] NULL,
	[logmsg] [nvarchar](2048) COLLATE DATABASE_DEFAULT NULL,
	CONSTRAINT [pk_lanvadex_{{DBFILE}}$z$purgelog] PRIMARY KEY ( [ts], [ms_spid], [ms_login], [object_id], [log_id] )
);
GO
