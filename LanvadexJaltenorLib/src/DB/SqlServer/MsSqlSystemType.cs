/*
 * Maps SQL Server system type ids, as found in sys.types, to names so that column metadata bytes
 * can be read as an enum.
 */
using System.Data.SqlClient;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using System.Security.Cryptography;
using BCrypt.Net;
using System.Data.Common;
using System.Security.Policy;

namespace Lanvadex.JaltenorLib.DB.SqlServer
{
	enum MsSqlSystemType : byte
	{
		image = 34,
		text = 35,
		uniqueidentifier = 36,
		date = 40,
		time = 41,
		datetime2 = 42,
		datetimeoffset = 43,
		tinyint = 48,
		smallint = 52,
		sql_int = 56,
		smalldatetime = 58,
		real = 59,
		money = 60,
		datetime = 61,
		sql_float = 62,
		sql_variant = 98,
		ntext = 99,
		bit = 104,
		sql_decimal = 106,
		numeric = 108,
		smallmoney = 122,
		bigint = 127,
		/// <summary>
		/// Three names share 240, so a byte of 240 converted back to this enum cannot tell
		/// hierarchyid, geometry and geography apart.
		/// </summary>
		hierarchyid = 240, 
		geometry = 240,
		geography = 240,
		varbinary = 165,
		varchar = 167,
		binary = 173,
		sql_char = 175,
		timestamp = 189,
		nvarchar = 231,
		nchar = 239,
		xml = 241,
		/// <summary>
		/// sysname shares 231 with nvarchar, so the two are indistinguishable by type id.
		/// </summary>
		sysname = 231,
	}
}
