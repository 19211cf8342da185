/*
 * Declares a progress-message callback and the database implementation kinds, currently SqlServer.
 */
using BCrypt.Net;
using System.Data.Common;
using Newtonsoft.Json;
using System.Security.Cryptography;

public delegate void MigrationProgress(string message);

namespace Lanvadex.JaltenorLib.DB
{
    public enum DbImplType
    {
        SqlServer
	}
}
