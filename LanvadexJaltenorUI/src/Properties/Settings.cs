/*
 * Holds the program's user-scoped settings through ApplicationSettingsBase. Each value loads from
 * the user's configuration on first read, and all values are written back only when Save is
 * called, as the main window does after a connect or a file choice. Each property reads and writes
 * the base indexer under its own name, so a key that names no setting property fails at run time.
 * The plain values start from their DefaultSettingValue text; the dictionaries have no default.
 */
using System.Configuration;
using System.Drawing;
using Lanvadex.JaltenorLib;

namespace Lanvadex.JaltenorUI.Properties
{
	/// <summary>
	/// The program's user settings: the last connections, and the test client's window and folders.
	/// </summary>
	internal sealed class Settings : ApplicationSettingsBase
	{
		/// <summary>
		/// Synchronized wraps the one shared instance so that access to it from several threads is
		/// locked.
		/// </summary>
		static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

		public static Settings Default
		{
			get { return defaultInstance; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string LastPrimaryDBServer
		{
			get { return (string)this["LastPrimaryDBServer"]; }
			set { this["LastPrimaryDBServer"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string LastDBServer
		{
			get { return (string)this["LastDBServer"]; }
			set { this["LastDBServer"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string LastPrimaryDB
		{
			get { return (string)this["LastPrimaryDB"]; }
			set { this["LastPrimaryDB"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string LastDB
		{
			get { return (string)this["LastDB"]; }
			set { this["LastDB"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string LastDBFile
		{
			get { return (string)this["LastDBFile"]; }
			set { this["LastDBFile"] = value; }
		}

		/// <summary>
		/// With no default value, this dictionary and the five below read as null until one is
		/// assigned.
		/// </summary>
		[UserScopedSetting]
		public SerializableStringDictionary LastPrimaryServerDB
		{
			get { return (SerializableStringDictionary)this["LastPrimaryServerDB"]; }
			set { this["LastPrimaryServerDB"] = value; }
		}

		[UserScopedSetting]
		public SerializableStringDictionary LastDatabaseServer
		{
			get { return (SerializableStringDictionary)this["LastDatabaseServer"]; }
			set { this["LastDatabaseServer"] = value; }
		}

		[UserScopedSetting]
		public SerializableStringDictionary LastDatabase
		{
			get { return (SerializableStringDictionary)this["LastDatabase"]; }
			set { this["LastDatabase"] = value; }
		}

		[UserScopedSetting]
		public SerializableStringDictionary LastDatabaseDBFile
		{
			get { return (SerializableStringDictionary)this["LastDatabaseDBFile"]; }
			set { this["LastDatabaseDBFile"] = value; }
		}

		[UserScopedSetting]
		public SerializableStringDictionary LastAuthSource
		{
			get { return (SerializableStringDictionary)this["LastAuthSource"]; }
			set { this["LastAuthSource"] = value; }
		}

		[UserScopedSetting]
		public SerializableStringDictionary LastUserTable
		{
			get { return (SerializableStringDictionary)this["LastUserTable"]; }
			set { this["LastUserTable"] = value; }
		}

		/// <summary>
		/// True until the first start has taken over the settings of an earlier version.
		/// </summary>
		[UserScopedSetting]
		[DefaultSettingValue("True")]
		public bool CallUpgrade
		{
			// The default text "True" is converted to the bool true on first read, before any
			// value is stored.
			get { return (bool)this["CallUpgrade"]; }
			set { this["CallUpgrade"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("0, 0")]
		public Point QueryPos
		{
			get { return (Point)this["QueryPos"]; }
			set { this["QueryPos"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("0, 0")]
		public Size QuerySize
		{
			get { return (Size)this["QuerySize"]; }
			set { this["QuerySize"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("0")]
		public int ClientTestSplitterDistance
		{
			get { return (int)this["ClientTestSplitterDistance"]; }
			set { this["ClientTestSplitterDistance"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("0")]
		public int ClientTestSelectedOutputTabIndex
		{
			get { return (int)this["ClientTestSelectedOutputTabIndex"]; }
			set { this["ClientTestSelectedOutputTabIndex"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string ClientTestInitialDbDir
		{
			get { return (string)this["ClientTestInitialDbDir"]; }
			set { this["ClientTestInitialDbDir"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string ClientTestInitialQueryDir
		{
			get { return (string)this["ClientTestInitialQueryDir"]; }
			set { this["ClientTestInitialQueryDir"] = value; }
		}
	}
}
