/*
 * Holds shared string keys, integer codes, a day count and UI texts for purge settings, plus an
 * exception type that carries a message and an optional inner exception.
 */
using System;

namespace Lanvadex.JaltenorLib
{
    public class DrasanexDefines
    {
        /// <summary>
        /// Each last-purge key has a content form and a history form.
        /// </summary>
        public const string PROPERTY_LAST_PURGE_CONTENT_DATE_PARAM = "last_purge_content_date_param";
        public const string PROPERTY_LAST_PURGE_HISTORY_DATE_PARAM = "last_purge_history_date_param";

        public const string PROPERTY_LAST_CONTENT_PURGE_RUN_UTCDATE = "last_content_purge_run_utcdate";
        public const string PROPERTY_LAST_HISTORY_PURGE_RUN_UTCDATE = "last_history_purge_run_utcdate";

        public const string PROPERTY_LAST_CONTENT_PURGE_USER = "last_content_purge_user";
        public const string PROPERTY_LAST_HISTORY_PURGE_USER = "last_history_purge_user";

        public const string PROPERTY_PURGE_GENERATION_AT_HISTORY = "purge_generation_at_history_purge";
        public const string PROPERTY_PURGE_GENERATION = "purge_generation";

        public const string PROPERTY_MIN_GENERATION_DATE_AS_TICKS = "min_generation_date_as_ticks";


        public const int LANVADEX_DBFILE_SITUATION_UNDEFINED = -1;
        public const int LANVADEX_RECORD_SITUATION_BASELINE_PURGED = 6;
        public const int LANVADEX_DBFILE_SITUATION_HISTORY_CUTOFF_PURGE = 98;

        public const int DBFILE_PURGE_MIN_EXPIRED_DAYS = 5;

        /// <summary>
        /// Paired texts for the two choices on incoming changes that refer to purged data: reject
        /// the sync, or ignore the changes and send the client a new DBFile.
        /// </summary>
        public const string LANVADEX_DBFILE_HISTORYCUTOFF_PURGE_ACTION_REJECT_TEXT = "The sync will fail with a \"Purged Data Referenced\" error (default)";
        public const string LANVADEX_DBFILE_HISTORYCUTOFF_PURGE_ACTION_IGNORE_TEXT = "The incoming changes will be ignored and the client will download a new DBFile";

        public const string LANVADEX_DBFILE_CONTENT_PURGE_ACTION_REJECT_TEXT = "The sync will fail with a \"Purged Data Referenced\" error (default)";
        public const string LANVADEX_DBFILE_CONTENT_PURGE_ACTION_IGNORE_TEXT = "TThe incoming changes will be ignored and the client will download a new DBFile";
    }

    /// <summary>
    /// Adds only the three usual constructors, each passing its arguments straight to Exception.
    /// </summary>
    public class DrasanexManagerException : Exception
    {
        public DrasanexManagerException()
        {
        }

        public DrasanexManagerException(string msg) : base(msg)
        {
        }

        public DrasanexManagerException(string msg, Exception InnerException) : base(msg, InnerException)
        {
        }
    }
}
