/*
 * Converts principal names between the form shown in the UI and the form stored in permission
 * rows. The two built-in principals map "Anyone" to "anyone" and "Any Authenticated User" to
 * "any_authenticated_user". Every other name is stored with a "user:" or "group:" prefix, which
 * DbToUiName removes again. GetSchemeStringForDbUsername supplies the scheme string a stored
 * principal is paired with.
 */
namespace Lanvadex.JaltenorLib.DB
{
    public abstract class ZACL
    {
        protected const string TABLE_AUTH_USER_PREFIX = "user:";
        protected const string TABLE_AUTH_GROUP_PREFIX = "group:";

        public const string DEFAULT_USER_TABLENAME = "lanvadex.users";
        public const string DEFAULT_GROUP_TABLENAME = "lanvadex.groups";

        public const string SCHEME_STRING__TABLE_AUTH__USERS = "{\"scheme_type\":\"table\",\"table\":\"users\"}";

        public const string DB_WHO_ANYONE = "anyone";
        public const string DB_WHO_ANY_AUTHENTICATED_USER = "any_authenticated_user";
        public const string UI_WHO_ANYONE = "Anyone";
        public const string UI_WHO_ANY_AUTHENTICATED_USER = "Any Authenticated User";

        public static string UiToDbUsername(string uiUser)
        {
            if (uiUser == UI_WHO_ANYONE)
            {
                return DB_WHO_ANYONE;
            }
            else if (uiUser == UI_WHO_ANY_AUTHENTICATED_USER)
            {
                return DB_WHO_ANY_AUTHENTICATED_USER;
            }
            else
            {
                return TABLE_AUTH_USER_PREFIX + uiUser;
            }
        }

        public static string UiToDbGroupname(string uiGroup)
        {
            if (uiGroup == UI_WHO_ANYONE)
            {
                return DB_WHO_ANYONE;
            }
            else if (uiGroup == UI_WHO_ANY_AUTHENTICATED_USER)
            {
                return DB_WHO_ANY_AUTHENTICATED_USER;
            }
            else
            {
                return TABLE_AUTH_GROUP_PREFIX + uiGroup;
            }
        }

        /// <summary>
        /// The group prefix is cut only from the start, while the user prefix is removed wherever
        /// it occurs. So "user:bob" gives "bob", and a name with no prefix comes back unchanged. A
        /// null input throws.
        /// </summary>
        public static string DbToUiName(string dbUser)
        {
            if (dbUser == DB_WHO_ANYONE)
            {
                return UI_WHO_ANYONE;
            }
            else if (dbUser == DB_WHO_ANY_AUTHENTICATED_USER)
            {
                return UI_WHO_ANY_AUTHENTICATED_USER;
            }
            else if (dbUser.StartsWith(TABLE_AUTH_GROUP_PREFIX))
            {
                return dbUser.Substring(TABLE_AUTH_GROUP_PREFIX.Length);
            }
            else
            {
                return dbUser.Replace(TABLE_AUTH_USER_PREFIX, "");
            }
        }

        /// <summary>
        /// True only when the prefix starts the string: "user:ann" is a user, "anyone" is not.
        /// </summary>
        public static bool IsUser(string user) {
            return user.IndexOf(TABLE_AUTH_USER_PREFIX) == 0;
        }

        public static bool IsGroup(string group) {
            return group.IndexOf(TABLE_AUTH_GROUP_PREFIX) == 0;
        }

        /// <summary>
        /// The anyone principal gets an empty scheme. Any other principal takes userScheme when it
        /// has non-blank text, and otherwise the default table scheme for the users table. Example:
        /// ("user:ann", null) gives {"scheme_type":"table","table":"users"}.
        /// </summary>
        public static string GetSchemeStringForDbUsername(string dbUser, string userScheme = null)
        {
            if (dbUser == DB_WHO_ANYONE)
            {
                return "";
            }
            else if (!string.IsNullOrWhiteSpace(userScheme))
            {
                return userScheme;
            }
            else
            {
                return SCHEME_STRING__TABLE_AUTH__USERS;
            }
        }
    }
}
