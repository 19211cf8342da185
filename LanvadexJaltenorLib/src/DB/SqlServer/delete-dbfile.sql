-- Removes the DB file {{DBFILE}}: its prepared tables' triggers, views and tables, then its own
-- tables. The shared objects stay for the other DB files.
IF OBJECT_ID(N'[lanvadex].[{{DBFILE}}$t$t]', 'U') IS NOT NULL
BEGIN
	DECLARE @id int, @tbl nvarchar(20), @s nvarchar(max);
	DECLARE tbl_cursor CURSOR LOCAL FAST_FORWARD FOR SELECT [object_id] FROM [lanvadex].[{{DBFILE}}$t$t];
	OPEN tbl_cursor;
	FETCH NEXT FROM tbl_cursor INTO @id;
	WHILE @@FETCH_STATUS = 0
	BEGIN
		SET @tbl = CAST(@id AS nvarchar(20));
		SET @s = N'';
		IF OBJECT_ID(QUOTENAME(OBJECT_SCHEMA_NAME(@id)) + N'.' + QUOTENAME(N'{{DBFILE}}$z$trg$' + @tbl), 'TR') IS NOT NULL
			SET @s = @s + N'DROP TRIGGER ' + QUOTENAME(OBJECT_SCHEMA_NAME(@id)) + N'.' + QUOTENAME(N'{{DBFILE}}$z$trg$' + @tbl) + N'; ';
		IF OBJECT_ID(N'[lanvadex].' + QUOTENAME(N'{{DBFILE}}$z$idlock$' + @tbl), 'V') IS NOT NULL
			SET @s = @s + N'DROP VIEW [lanvadex].' + QUOTENAME(N'{{DBFILE}}$z$idlock$' + @tbl) + N'; ';
		IF OBJECT_ID(N'[lanvadex].' + QUOTENAME(N'{{DBFILE}}$z$deleted_rvs$' + @tbl), 'V') IS NOT NULL
			SET @s = @s + N'DROP VIEW [lanvadex].' + QUOTENAME(N'{{DBFILE}}$z$deleted_rvs$' + @tbl) + N'; ';
		IF OBJECT_ID(N'[lanvadex].' + QUOTENAME(N'{{DBFILE}}$z$dd$' + @tbl), 'U') IS NOT NULL
			SET @s = @s + N'DROP TABLE [lanvadex].' + QUOTENAME(N'{{DBFILE}}$z$dd$' + @tbl) + N'; ';
		IF OBJECT_ID(N'[lanvadex].' + QUOTENAME(N'{{DBFILE}}$z$rv$' + @tbl), 'U') IS NOT NULL
			SET @s = @s + N'DROP TABLE [lanvadex].' + QUOTENAME(N'{{DBFILE}}$z$rv$' + @tbl) + N'; ';
		IF OBJECT_ID(N'[lanvadex].' + QUOTENAME(N'{{DBFILE}}$z$old$' + @tbl), 'U') IS NOT NULL
			SET @s = @s + N'DROP TABLE [lanvadex].' + QUOTENAME(N'{{DBFILE}}$z$old$' + @tbl) + N'; ';
		IF OBJECT_ID(N'[lanvadex].' + QUOTENAME(N'{{DBFILE}}$z$x$' + @tbl), 'U') IS NOT NULL
			SET @s = @s + N'DROP TABLE [lanvadex].' + QUOTENAME(N'{{DBFILE}}$z$x$' + @tbl) + N'; ';
		EXEC sp_executesql @s {{RESULT_SETS_NONE}};
		FETCH NEXT FROM tbl_cursor INTO @id;
	END;
	CLOSE tbl_cursor;
	DEALLOCATE tbl_cursor;
END;
GO
IF OBJECT_ID(N'[lanvadex].[{{DBFILE}}$t$uf]', 'U') IS NOT NULL DROP TABLE [lanvadex].[{{DBFILE}}$t$uf];
IF OBJECT_ID(N'[lanvadex].[{{DBFILE}}$t$f]', 'U') IS NOT NULL DROP TABLE [lanvadex].[{{DBFILE}}$t$f];
IF OBJECT_ID(N'[lanvadex].[{{DBFILE}}$t$a]', 'U') IS NOT NULL DROP TABLE [lanvadex].[{{DBFILE}}$t$a];
IF OBJECT_ID(N'[lanvadex].[{{DBFILE}}$t$rules]', 'U') IS NOT NULL DROP TABLE [lanvadex].[{{DBFILE}}$t$rules];
IF OBJECT_ID(N'[lanvadex].[{{DBFILE}}$t$t]', 'U') IS NOT NULL DROP TABLE [lanvadex].[{{DBFILE}}$t$t];
IF OBJECT_ID(N'[lanvadex].[{{DBFILE}}$t$c]', 'U') IS NOT NULL DROP TABLE [lanvadex].[{{DBFILE}}$t$c];
IF OBJECT_ID(N'[lanvadex].[{{DBFILE}}$t$gen]', 'U') IS NOT NULL DROP TABLE [lanvadex].[{{DBFILE}}$t$gen];
IF OBJECT_ID(N'[lanvadex].[{{DBFILE}}$z$properties]', 'U') IS NOT NULL DROP TABLE [lanvadex].[{{DBFILE}}$z$properties];
IF OBJECT_ID(N'[lanvadex].[{{DBFILE}}$z$purgelog]', 'U') IS NOT NULL DROP TABLE [lanvadex].[{{DBFILE}}$z$purgelog];
IF OBJECT_ID(N'[lanvadex].[{{DBFILE}}$t$tx]', 'U') IS NOT NULL DROP TABLE [lanvadex].[{{DBFILE}}$t$tx];
GO
