-- Format 15: each transaction keeps its time, which the purge goes by.
IF COL_LENGTH(N'[lanvadex].[{{DBFILE}}$t$tx]', N'ts') IS NULL
	ALTER TABLE [lanvadex].[{{DBFILE}}$t$tx] ADD [ts] datetime2 NOT NULL CONSTRAINT [DF_{{DBFILE}}$t$tx_ts] DEFAULT SYSUTCDATETIME();
GO
