/*
 * Static helpers: wording for sync states in title case and lower case, SQL string quoting, DB
 * file name rules, random codes and JSON string escaping. DatabaseAuthSource.Scheme uses
 * JsonEncode to build its JSON.
 */
using Microsoft.SqlServer.Management.Smo;
using Newtonsoft.Json;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace Lanvadex.JaltenorLib {
	public class Util {
		public const string Prepare = "Add";
		public const string Prepared = "Synchronized";
		public const string Preparing = "Adding";
		public const string Unprepare = "Stop Syncing";
		public const string Unprepared = "Not Synchronized";

		/// <summary>
		/// Repeats the labels above in lower case, except Preparing.
		/// </summary>
		public const string prepare = "add";
		public const string prepared = "synchronized";
		public const string unprepare = "stop syncing";
		public const string unprepared = "not synchronized";

		
		internal static void DumpDataTable(DataTable table) {
			foreach (System.Data.DataRow row in table.Rows) {
				var dr = row;

				foreach (System.Data.DataColumn col in table.Columns) {
					var dc = col;
				}
			}
		}

		/// <summary>
		/// Doubles each single quote for use inside a SQL literal, so O'Brien becomes O''Brien.
		/// Null stays null.
		/// </summary>
		public static string EscapeSqlString(string sql) {
			if (sql == null)
				return null;

			return sql.Replace("'", "''");
		}

		/// <summary>
		/// Returns false with a reason for the first rule broken: null or blank, a first character
		/// outside a-z, or any character outside a-z, 0-9 and underscore. "sales_2" passes,
		/// "2sales" fails on its first character, and "Sales" fails on the upper-case S.
		/// </summary>
		public static bool ValidateDBFileName(string name, out string reason) {
			reason = null;
			const string firstchars = "abcdefghijklmnopqrstuvwxyz";
			const string chars = "abcdefghijklmnopqrstuvwxyz0123456789_";
			if (string.IsNullOrWhiteSpace(name)) {
				reason = "it cannot be empty";
			} else if (firstchars.IndexOf(name[0]) < 0) {
				reason = "it must begin with a lower-case letter";
			} else {
				foreach (char c in name) {
					if (chars.IndexOf(c) < 0) {
						reason = "it may contain only lower-case letters, numbers, and underscores";
						return false;
					}
				}
			}

			return reason == null;
		}

        /// <summary>
        /// Each character takes 4 fresh random bytes, read as an unsigned int, modulo 36, picking a
        /// letter A-Z or a digit. A length of 0 gives an empty string.
        /// </summary>
        public static string QuickRandomString(int len)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var result = new char[len];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) {
                var buffer = new byte[4];
                for (int i = 0; i < len; i++) {
                    rng.GetBytes(buffer);
                    result[i] = chars[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)chars.Length)];
                }
            }
            return new string(result);
        }

        /// <summary>
        /// Escapes quote, tab, backslash and slash, and writes other control characters such as
        /// newline as \u escapes. A null input throws.
        /// </summary>
        public static string JsonEncode(string st)
        {
            var sb = new System.Text.StringBuilder();

            for (int i = 0; i < st.Length; i++) {
                char ch = st[i];

                switch (ch) {
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '/':
                        sb.Append("\\/");
                        break;
                    default:
                        if (ch < ' ')
                            sb.AppendFormat("\\u{0:x4}", (int)ch);
                        else
                            sb.Append(ch);
                        break;
                }
            }

            return sb.ToString();
		}
	}
}
