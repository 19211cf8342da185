-- Stops the script on a server older than SQL Server 2008 R2 (10.50).
IF (CAST(PARSENAME(CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), 4) AS int) * 100
	+ CAST(PARSENAME(CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), 3) AS int)) < 1050
	RAISERROR (N'This SQL Server is not a supported version. Lanvadex for SQL Server requires at least SQL Server 2008 R2.', 16, 1);
GO
