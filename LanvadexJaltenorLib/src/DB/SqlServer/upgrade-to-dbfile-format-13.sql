-- Format 13: the DB file counts generations, and each transaction keeps its generation.
IF OBJECT_ID(N'[lanvadex].[{{DBFILE}}$t$gen]', 'U') IS NULL
BEGIN
	CREATE TABLE [lanvadex].[{{DBFILE}}$t$gen] (
		[generation] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
		[ts] datetime2 NOT NULL DEFAULT SYSUTCDATETIME()
	);
	CREATE INDEX gendate ON [lanvadex].[{{DBFILE}}$t$gen] ([ts]);
END;
IF COL_LENGTH(N'[lanvadex].[{{DBFILE}}$t$tx]', N'generation') IS NULL
	ALTER TABLE [lanvadex].[{{DBFILE}}$t$tx] ADD [generation] bigint NULL;
GO
