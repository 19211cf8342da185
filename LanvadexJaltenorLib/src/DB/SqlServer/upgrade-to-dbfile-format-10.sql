-- Format 10: the DB file keeps its properties.
IF OBJECT_ID(N'[lanvadex].[{{DBFILE}}$z$properties]', 'U') IS NULL
	CREATE TABLE [lanvadex].[{{DBFILE}}$z$properties] (
		[key] nvarchar(128) NOT NULL PRIMARY KEY,
		[value] nvarchar(max) NOT NULL
	);
GO
