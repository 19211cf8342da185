-- Format 9: the DB file rules keep the generation they apply to.
IF COL_LENGTH(N'[lanvadex].[{{DBFILE}}$t$rules]', N'generation') IS NULL
	ALTER TABLE [lanvadex].[{{DBFILE}}$t$rules] ADD [generation] bigint NULL;
GO
