-- The objects that every DB file of a database shares: the lanvadex schema, the rule tables,
-- and the routines. Safe to run again: tables are created when missing, routines anew.
IF SCHEMA_ID(N'lanvadex') IS NULL EXEC (N'CREATE SCHEMA [lanvadex]');
GO
IF OBJECT_ID(N'[lanvadex].[rules_record]', 'U') IS NULL
	CREATE TABLE [lanvadex].[rules_record] (
		[tbl_id] int NOT NULL,
		[sit] int NOT NULL,
		[act] int NULL,
		PRIMARY KEY ([tbl_id], [sit])
	);
IF OBJECT_ID(N'[lanvadex].[rules_fk]', 'U') IS NULL
	CREATE TABLE [lanvadex].[rules_fk] (
		[fk_id] int NOT NULL,
		[sit] int NOT NULL,
		[act] int NULL,
		PRIMARY KEY ([fk_id], [sit])
	);
IF OBJECT_ID(N'[lanvadex].[rules_column]', 'U') IS NULL
	CREATE TABLE [lanvadex].[rules_column] (
		[tbl_id] int NOT NULL,
		[col_id] int NULL,
		[act] int NOT NULL
	);
GO
IF OBJECT_ID(N'[lanvadex].[GetLenPrecisionScale]', 'FN') IS NOT NULL DROP FUNCTION [lanvadex].[GetLenPrecisionScale];
GO
-- The "(n)", "(max)", "(p, s)" or "(s)" that follows a column's type name; none for alias types.
CREATE FUNCTION [lanvadex].[GetLenPrecisionScale](@sys tinyint, @usr int, @len smallint, @p tinyint, @s tinyint)
RETURNS nvarchar(20)
AS BEGIN
	IF @usr <> @sys RETURN N'';
	RETURN CASE
		WHEN @sys IN (165, 167, 173, 175) THEN CASE WHEN @len = -1 THEN N'(max)' ELSE N'(' + CAST(@len AS nvarchar(10)) + N')' END
		WHEN @sys IN (231, 239) THEN CASE WHEN @len = -1 THEN N'(max)' ELSE N'(' + CAST(@len / 2 AS nvarchar(10)) + N')' END
		WHEN @sys IN (106, 108) THEN N'(' + CAST(@p AS nvarchar(10)) + N', ' + CAST(@s AS nvarchar(10)) + N')'
		WHEN @sys = 62 THEN N'(' + CAST(@p AS nvarchar(10)) + N')'
		WHEN @sys IN (41, 42, 43) THEN N'(' + CAST(@s AS nvarchar(10)) + N')'
		ELSE N'' END;
END;
GO
IF OBJECT_ID(N'[lanvadex].[GetPkColumnsCommaSeparated]', 'FN') IS NOT NULL DROP FUNCTION [lanvadex].[GetPkColumnsCommaSeparated];
GO
-- The quoted key columns of the table with that object id, each after @prefix when it is given.
CREATE FUNCTION [lanvadex].[GetPkColumnsCommaSeparated](@tbl sysname, @prefix nvarchar(20))
RETURNS nvarchar(max)
AS BEGIN
	DECLARE @ret nvarchar(max) = N'';
	SELECT @ret = @ret + CASE WHEN @ret = N'' THEN N'' ELSE N', ' END + ISNULL(@prefix, N'') + QUOTENAME(c.[name])
	FROM sys.indexes AS i
	INNER JOIN sys.index_columns AS ic ON i.[object_id] = ic.[object_id] AND i.index_id = ic.index_id
	INNER JOIN sys.columns AS c ON ic.[object_id] = c.[object_id] AND c.column_id = ic.column_id
	WHERE i.is_primary_key = 1 AND i.[object_id] = CAST(@tbl AS int)
	ORDER BY c.column_id;
	RETURN @ret;
END;
GO
IF OBJECT_ID(N'[lanvadex].[GetIdLockViewCreateStmt]', 'FN') IS NOT NULL DROP FUNCTION [lanvadex].[GetIdLockViewCreateStmt];
GO
-- The statement that (re)creates the schema-bound view over a prepared table's key, which keeps
-- the key columns from being changed under the sync.
CREATE FUNCTION [lanvadex].[GetIdLockViewCreateStmt](@schema sysname, @table sysname, @tbl sysname, @dbfile sysname)
RETURNS nvarchar(max)
AS BEGIN
	DECLARE @view nvarchar(600) = N'[lanvadex].' + QUOTENAME(@dbfile + N'$z$idlock$' + @tbl);
	DECLARE @create nvarchar(max) = N'CREATE VIEW ' + @view + N' WITH SCHEMABINDING AS SELECT '
		+ [lanvadex].[GetPkColumnsCommaSeparated](@tbl, NULL) + N' FROM ' + QUOTENAME(@schema) + N'.' + QUOTENAME(@table);
	RETURN N'IF OBJECT_ID(N''' + REPLACE(@view, N'''', N'''''') + N''', ''V'') IS NOT NULL DROP VIEW ' + @view
		+ N'; EXEC (N''' + REPLACE(@create, N'''', N'''''') + N''');';
END;
GO
IF OBJECT_ID(N'[lanvadex].[UpdateSchema]', 'P') IS NOT NULL DROP PROCEDURE [lanvadex].[UpdateSchema];
GO
-- (Re)creates the trigger of a prepared table. Under a new $t$tx txid for each statement, it
-- keeps the synced copy $z$old$ in step with the table's rows, adds a row version to $z$rv$ for
-- each inserted or updated row, and records each deleted row's last version in $z$dd$.
CREATE PROCEDURE [lanvadex].[UpdateSchema] @schema sysname, @table sysname, @dbfile sysname, @tbl sysname, @old_tbl_id int
AS BEGIN
	SET NOCOUNT ON;
	DECLARE @trg nvarchar(600) = QUOTENAME(@schema) + N'.' + QUOTENAME(@dbfile + N'$z$trg$' + @tbl);
	DECLARE @old nvarchar(600) = N'[lanvadex].' + QUOTENAME(@dbfile + N'$z$old$' + @tbl);
	DECLARE @rv nvarchar(600) = N'[lanvadex].' + QUOTENAME(@dbfile + N'$z$rv$' + @tbl);
	DECLARE @dd nvarchar(600) = N'[lanvadex].' + QUOTENAME(@dbfile + N'$z$dd$' + @tbl);
	DECLARE @tx nvarchar(600) = N'[lanvadex].' + QUOTENAME(@dbfile + N'$t$tx');
	DECLARE @cols nvarchar(max) = N'', @icols nvarchar(max) = N'', @set nvarchar(max) = N'', @pk nvarchar(max) = N'';

	SELECT @cols = @cols + CASE WHEN @cols = N'' THEN N'' ELSE N', ' END + QUOTENAME(c.[name]),
		@icols = @icols + CASE WHEN @icols = N'' THEN N'' ELSE N', ' END + N'i.' + QUOTENAME(c.[name]),
		@set = @set + CASE WHEN @set = N'' THEN N'' ELSE N', ' END + QUOTENAME(c.[name]) + N' = i.' + QUOTENAME(c.[name])
	FROM sys.columns c WHERE c.[object_id] = @old_tbl_id AND c.[name] NOT IN (N'z_rv', N'z_rid')
	ORDER BY c.column_id;

	SELECT @pk = @pk + CASE WHEN @pk = N'' THEN N'' ELSE N' AND ' END + N'a$.' + QUOTENAME(c.[name]) + N' = b$.' + QUOTENAME(c.[name])
	FROM sys.indexes AS i
	INNER JOIN sys.index_columns AS ic ON i.[object_id] = ic.[object_id] AND i.index_id = ic.index_id
	INNER JOIN sys.columns AS c ON ic.[object_id] = c.[object_id] AND c.column_id = ic.column_id
	WHERE i.is_primary_key = 1 AND i.[object_id] = CAST(@tbl AS int);

	DECLARE @old_i nvarchar(max) = REPLACE(REPLACE(@pk, N'a$.', N'o.'), N'b$.', N'i.');
	DECLARE @old_d nvarchar(max) = REPLACE(REPLACE(@pk, N'a$.', N'o.'), N'b$.', N'd.');
	DECLARE @i_d nvarchar(max) = REPLACE(REPLACE(@pk, N'a$.', N'i.'), N'b$.', N'd.');

	IF OBJECT_ID(@trg, 'TR') IS NOT NULL EXEC (N'DROP TRIGGER ' + @trg);

	DECLARE @s nvarchar(max) = N'CREATE TRIGGER ' + @trg + N' ON ' + QUOTENAME(@schema) + N'.' + QUOTENAME(@table) + N' AFTER INSERT, UPDATE, DELETE AS
BEGIN
	SET NOCOUNT ON;
	IF NOT EXISTS (SELECT * FROM inserted) AND NOT EXISTS (SELECT * FROM deleted) RETURN;
	DECLARE @txid bigint;
	INSERT INTO ' + @tx + N' DEFAULT VALUES;
	SET @txid = SCOPE_IDENTITY();
	INSERT INTO ' + @dd + N' ([rv], [txid]) SELECT o.[z_rv], @txid FROM ' + @old + N' o JOIN deleted d ON ' + @old_d + N'
		WHERE NOT EXISTS (SELECT * FROM inserted i WHERE ' + @i_d + N');
	DELETE o FROM ' + @old + N' o JOIN deleted d ON ' + @old_d + N'
		WHERE NOT EXISTS (SELECT * FROM inserted i WHERE ' + @i_d + N');
	INSERT INTO ' + @old + N' (' + @cols + N') SELECT ' + @icols + N' FROM inserted i
		WHERE NOT EXISTS (SELECT * FROM ' + @old + N' o WHERE ' + @old_i + N');
	UPDATE o SET ' + @set + N' FROM ' + @old + N' o JOIN inserted i ON ' + @old_i + N';
	INSERT INTO ' + @rv + N' ([rid], [txid]) SELECT o.[z_rid], @txid FROM ' + @old + N' o JOIN inserted i ON ' + @old_i + N';
	UPDATE o SET [z_rv] = rv.[z_rv] FROM ' + @old + N' o JOIN ' + @rv + N' rv ON rv.[rid] = o.[z_rid] AND rv.[txid] = @txid;
END';
	EXEC (@s);
END;
GO
IF OBJECT_ID(N'[lanvadex].[PurgeDBFile]', 'P') IS NOT NULL DROP PROCEDURE [lanvadex].[PurgeDBFile];
GO
-- Removes a DB file's deletions, and the row versions no longer current, of transactions before
-- @t; with @purge_history, also its generations before @t. Each table's purge is logged in
-- $z$purgelog, and the purge's date, time, user and generation are kept in $z$properties.
CREATE PROCEDURE [lanvadex].[PurgeDBFile] @dbfile nvarchar(128), @t date, @purge_history bit
AS BEGIN
	SET NOCOUNT ON;
	DECLARE @z nvarchar(600) = N'[lanvadex].' + QUOTENAME(@dbfile + N'$z$purgelog');
	DECLARE @props nvarchar(600) = N'[lanvadex].' + QUOTENAME(@dbfile + N'$z$properties');
	DECLARE @gen bigint, @s nvarchar(max), @id int, @schema sysname, @name sysname, @err int, @msg nvarchar(2048), @k nvarchar(128), @v nvarchar(max);

	SET @s = N'INSERT INTO [lanvadex].' + QUOTENAME(@dbfile + N'$t$gen') + N' DEFAULT VALUES; SET @gen = SCOPE_IDENTITY();';
	EXEC sp_executesql @s, N'@gen bigint OUTPUT', @gen = @gen OUTPUT;

	DECLARE @tables TABLE ([object_id] int);
	SET @s = N'SELECT [object_id] FROM [lanvadex].' + QUOTENAME(@dbfile + N'$t$t');
	INSERT INTO @tables EXEC (@s);

	DECLARE tbl_cursor CURSOR LOCAL FAST_FORWARD FOR SELECT [object_id] FROM @tables;
	OPEN tbl_cursor;
	FETCH NEXT FROM tbl_cursor INTO @id;
	WHILE @@FETCH_STATUS = 0
	BEGIN
		SELECT @schema = OBJECT_SCHEMA_NAME(@id), @name = OBJECT_NAME(@id);
		DECLARE @tbl nvarchar(20) = CAST(@id AS nvarchar(20));
		DECLARE @tx nvarchar(600) = N'[lanvadex].' + QUOTENAME(@dbfile + N'$t$tx');
		DECLARE @rv nvarchar(600) = N'[lanvadex].' + QUOTENAME(@dbfile + N'$z$rv$' + @tbl);
		DECLARE @dd nvarchar(600) = N'[lanvadex].' + QUOTENAME(@dbfile + N'$z$dd$' + @tbl);
		DECLARE @old nvarchar(600) = N'[lanvadex].' + QUOTENAME(@dbfile + N'$z$old$' + @tbl);
		SET @s = N'DELETE dd FROM ' + @dd + N' dd JOIN ' + @tx + N' tx ON tx.[txid] = dd.[txid] WHERE tx.[ts] < @t;
DELETE rv FROM ' + @rv + N' rv JOIN ' + @tx + N' tx ON tx.[txid] = rv.[txid] WHERE tx.[ts] < @t
	AND NOT EXISTS (SELECT * FROM ' + @old + N' o WHERE o.[z_rv] = rv.[z_rv])
	AND NOT EXISTS (SELECT * FROM ' + @dd + N' dd WHERE dd.[rv] = rv.[z_rv]);';
		SELECT @err = 0, @msg = N'purged';
		BEGIN TRY
			EXEC sp_executesql @s, N'@t date', @t = @t;
		END TRY
		BEGIN CATCH
			SELECT @err = ERROR_NUMBER(), @msg = ERROR_MESSAGE();
		END CATCH;
		SET @s = N'INSERT INTO ' + @z + N' ([ts], [ms_spid], [ms_login], [object_id], [table_schema], [table_name], [purge_date_param], [purge_generation], [purge_history_param], [errval], [logmsg])
VALUES (SYSUTCDATETIME(), @@SPID, SUSER_SNAME(), @id, @schema, @name, @t, @gen, @purge_history, @err, @msg);';
		EXEC sp_executesql @s, N'@id int, @schema sysname, @name sysname, @t date, @gen bigint, @purge_history bit, @err int, @msg nvarchar(2048)',
			@id = @id, @schema = @schema, @name = @name, @t = @t, @gen = @gen, @purge_history = @purge_history, @err = @err, @msg = @msg;
		FETCH NEXT FROM tbl_cursor INTO @id;
	END;
	CLOSE tbl_cursor;
	DEALLOCATE tbl_cursor;

	IF @purge_history = 1
	BEGIN
		SET @s = N'DELETE FROM [lanvadex].' + QUOTENAME(@dbfile + N'$t$gen') + N' WHERE [ts] < @t AND [generation] <> @gen;';
		EXEC sp_executesql @s, N'@t date, @gen bigint', @t = @t, @gen = @gen;
	END;

	DECLARE @kv TABLE ([key] nvarchar(128), [value] nvarchar(max));
	INSERT INTO @kv VALUES
		(CASE WHEN @purge_history = 1 THEN N'last_purge_history_date_param' ELSE N'last_purge_content_date_param' END, CONVERT(nvarchar(30), @t, 126)),
		(CASE WHEN @purge_history = 1 THEN N'last_history_purge_run_utcdate' ELSE N'last_content_purge_run_utcdate' END, CONVERT(nvarchar(30), SYSUTCDATETIME(), 126)),
		(CASE WHEN @purge_history = 1 THEN N'last_history_purge_user' ELSE N'last_content_purge_user' END, SUSER_SNAME()),
		(N'purge_generation', CAST(@gen AS nvarchar(30)));
	IF @purge_history = 1 INSERT INTO @kv VALUES (N'purge_generation_at_history_purge', CAST(@gen AS nvarchar(30)));
	SET @s = N'UPDATE ' + @props + N' SET [value] = @v WHERE [key] = @k; IF @@ROWCOUNT = 0 INSERT INTO ' + @props + N' ([key], [value]) VALUES (@k, @v);';
	DECLARE kv_cursor CURSOR LOCAL FAST_FORWARD FOR SELECT [key], [value] FROM @kv;
	OPEN kv_cursor;
	FETCH NEXT FROM kv_cursor INTO @k, @v;
	WHILE @@FETCH_STATUS = 0
	BEGIN
		EXEC sp_executesql @s, N'@k nvarchar(128), @v nvarchar(max)', @k = @k, @v = @v;
		FETCH NEXT FROM kv_cursor INTO @k, @v;
	END;
	CLOSE kv_cursor;
	DEALLOCATE kv_cursor;
END;
GO
