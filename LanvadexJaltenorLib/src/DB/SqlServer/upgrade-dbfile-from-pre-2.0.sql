-- A DB file made before 2.0 lacks the shared objects and its $t$c table.
{{SETUP_SECONDARY_DB}}
IF OBJECT_ID(N'[lanvadex].[{{DBFILE}}$t$c]', 'U') IS NULL
	CREATE TABLE [lanvadex].[{{DBFILE}}$t$c] (
		[object_id] int NOT NULL,
		[column_id] int NOT NULL,
		PRIMARY KEY ([object_id], [column_id])
	);
GO
