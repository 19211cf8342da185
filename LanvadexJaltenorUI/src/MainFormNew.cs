/*
 * This is the program's main window. Connecting builds a SQL Server connection string from the
 * boxes, opens a primary database and lists its DB files. Choosing a file sets MyDatabase.Instance
 * to that file's database and saves the choice in the settings. The test client, directory and
 * group-member actions then work on MyDatabase and the selected file, and RequireDbFile stops them
 * until both exist. Each handler runs inside Run, which shows any exception in a message box and
 * keeps the window open.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Lanvadex.JaltenorLib;
using Lanvadex.JaltenorLib.DB;
using Lanvadex.JaltenorUI.UserManagement;

namespace Lanvadex.JaltenorUI
{
	/// <summary>
	/// The main window: connects to a primary database, lists its DB files, and opens the test
	/// client and the permission dialogs for the chosen file.
	/// </summary>
	public class MainFormNew : Form
	{
		private TextBox ServerTextBox;
		private TextBox DatabaseTextBox;
		private TextBox LoginTextBox;
		private TextBox PasswordTextBox;
		private Button ConnectButton;
		private ListBox DbFileListBox;
		private Button TestClientButton;
		private Button AddUserButton;
		private Button AddGroupButton;
		private TextBox GroupTextBox;
		private Button GroupMembersButton;

		public MainFormNew()
		{
			InitializeComponent();
			ServerTextBox.Text = ConnectionHistory.LastPrimaryServer;
			// The database last used on this server comes first; the overall last database is used
			// only when the server has none recorded.
			DatabaseTextBox.Text = ConnectionHistory.LastPrimaryDBForServer(ServerTextBox.Text) ?? ConnectionHistory.LastPrimaryDB;
		}

		/// <summary>
		/// Opens a page of the help folder beside the program; the topic may name a section after
		/// '#'.
		/// </summary>
		public static void ShowHelp(string topic = "index.html")
		{
			// Splitting at most once keeps any later '#' in the section: "a.html#b#c" gives the
			// page "a.html" and the section "b#c".
			string[] parts = topic.Split(new[] { '#' }, 2);
			// Only the page goes into the file path; the section is appended afterwards as the URI
			// fragment.
			string url = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "help", parts[0])).AbsoluteUri;
			if (parts.Length > 1)
			{
				url += "#" + parts[1];
			}
			try
			{
				Process.Start(url);
			}
			catch (Exception ex)
			{
				MessageBox.Show("The help can't be opened: " + ex.Message + "\r\n\r\n" + url, "Help");
			}
		}

		private string SelectedDbFile
		{
			get { return DbFileListBox.SelectedItem as string; }
		}

		/// <summary>
		/// A failure of any action is shown, and the window stays.
		/// </summary>
		private void Run(Action action)
		{
			Cursor = Cursors.WaitCursor;
			try
			{
				action();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				Cursor = Cursors.Default;
			}
		}

		private void ConnectButton_Click(object sender, EventArgs e)
		{
			Run(() =>
			{
				// Clearing first means that a failed connect leaves no list and no databases from
				// the earlier connection.
				DbFileListBox.Items.Clear();
				MyDatabase.Instance = null;
				MyDatabase.PrimaryDB = null;

				// An empty login uses Windows authentication. Otherwise the trimmed login and the
				// untrimmed password are used: login "sa" with password "p" gives
				// "Server=s;Database=d;User ID=sa;Password=p;TrustServerCertificate=True".
				string login = LoginTextBox.Text.Trim().Length == 0
					? "Integrated Security=True"
					: string.Format("User ID={0};Password={1}", LoginTextBox.Text.Trim(), PasswordTextBox.Text);
				var primary = ZPrimaryDatabase.Create(DbImplType.SqlServer,
					string.Format("Server={0};Database={1};{2};TrustServerCertificate=True", ServerTextBox.Text.Trim(), DatabaseTextBox.Text.Trim(), login));
				primary.Open();
				// PrimaryDB is stored only after Open returns, so a connection that failed to open
				// is not kept.
				MyDatabase.PrimaryDB = primary;

				ConnectionHistory.LastPrimaryServer = ServerTextBox.Text.Trim();
				ConnectionHistory.LastPrimaryDB = DatabaseTextBox.Text.Trim();
				Properties.Settings.Default.Save();

				string last = ConnectionHistory.LastDBFile;
				foreach (DataRow row in primary.GetAllDbFiles().Rows)
				{
					DbFileListBox.Items.Add(row["name"].ToString());
				}
				// Setting SelectedItem raises SelectedIndexChanged, which opens that file's
				// database just as a manual choice would.
				if (!string.IsNullOrEmpty(last) && DbFileListBox.Items.Contains(last))
				{
					DbFileListBox.SelectedItem = last;
				}
			});
		}

		private void DbFileListBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			string dbfile = SelectedDbFile;
			if (dbfile == null) return;
			Run(() =>
			{
				MyDatabase.Instance = MyDatabase.PrimaryDB.GetDatabaseForDBFile(dbfile);
				ConnectionHistory.LastDBFile = dbfile;
				ConnectionHistory.LastDBServer = MyDatabase.Instance.DataSource;
				ConnectionHistory.LastDB = MyDatabase.Instance.Database;
				Properties.Settings.Default.Save();
			});
		}

		private void TestClientButton_Click(object sender, EventArgs e)
		{
			// The test client is shown modeless with this window as its owner, so each click opens
			// another test client.
			Run(() => new ClientTestForm(SelectedDbFile, null).Show(this));
		}

		/// <summary>
		/// With a name in the name box, edits that directory user or group; without, adds one.
		/// </summary>
		private void AddDirectoryObject(bool isGroup)
		{
			Run(() =>
			{
				string dbfile = RequireDbFile();
				string name = GroupTextBox.Text.Trim();
				var authSource = AuthenticationSourceHelpers.AuthSourceForDBFile(dbfile);
				var ad = authSource as ActiveDirectoryAuthSource;
				if (ad == null)
				{
					MessageBox.Show(this, "The DB file's users are not in Active Directory: " + authSource.Description(), Text);
					return;
				}
				using (var form = new ADModForm(ad, name.Length == 0 ? null : name, isGroup))
				{
					if (isGroup) form.Priority = GroupPriority(dbfile, name);
					form.ShowDialog(this);
				}
			});
		}

		/// <summary>
		/// A group already in the DB file keeps its priority; a new one comes after the others.
		/// </summary>
		private int GroupPriority(string dbfile, string group)
		{
			// Every group's ACL row holds a priority: $t$a's check constraint requires one.
			var rows = MyDatabase.Instance.GetGroupPriorities(dbfile).Rows.Cast<DataRow>().ToList();
			// The lookup compares the database form of the name and ignores case.
			string who = ZACL.UiToDbGroupname(group);
			DataRow existing = rows.FirstOrDefault(r => string.Equals((string)r["who"], who, StringComparison.OrdinalIgnoreCase));
			if (existing != null) return (int)existing["priority"];
			// With priorities 0, 2 and 5, a new group gets 6, and with no rows it gets 0; gaps are
			// never filled.
			return rows.Count == 0 ? 0 : rows.Max(r => (int)r["priority"]) + 1;
		}

		private void GroupMembersButton_Click(object sender, EventArgs e)
		{
			Run(() =>
			{
				string group = GroupTextBox.Text.Trim();
				var authSource = AuthenticationSourceHelpers.AuthSourceForDBFile(RequireDbFile()) as DatabaseAuthSource;
				if (authSource == null || group.Length == 0)
				{
					MessageBox.Show(this, "Group members can be edited for a group name of a DB file whose users are in a database.", Text);
					return;
				}
				var states = authSource.CheckAuthTables();
				// A missing table that may not be created stops the action here; when both are
				// set, the user table is the one reported.
				if (states.HasFlag(DatabaseAuthSource.TableStates.UserTableMissingError) || states.HasFlag(DatabaseAuthSource.TableStates.GroupTableMissingDisable))
				{
					string missing = states.HasFlag(DatabaseAuthSource.TableStates.UserTableMissingError) ? authSource.UserTable : authSource.GroupTable;
					MessageBox.Show(this, string.Format("The table {0} does not exist in the DB file \"{1}\".", missing, authSource.UserDBFile), Text);
					return;
				}
				// Tables marked as creatable are made before the permissions are read, so the
				// membership form works on tables that exist.
				if (states.HasFlag(DatabaseAuthSource.TableStates.UserTableMissingCreate)) authSource.UserDatabase.CreateUserTable();
				if (states.HasFlag(DatabaseAuthSource.TableStates.GroupTableMissingCreate)) authSource.UserDatabase.CreateGroupTable();
				var permissions = MyDatabase.Instance.GetGroupPermissions(authSource, group);
				using (var form = new GroupMembershipForm(authSource, permissions))
				{
					if (form.ShowDialog(this) == DialogResult.OK)
					{
						// The member list is replaced with the dialog's list as a whole and then
						// committed; Cancel commits nothing.
						permissions.Members.Clear();
						permissions.Members.AddRange(form.Members);
						permissions.CommitToDB(group, null);
					}
				}
			});
		}

		private string RequireDbFile()
		{
			// After a connect, Instance stays null until a file's database opens, so a selected
			// name alone is not enough.
			if (SelectedDbFile == null || MyDatabase.Instance == null)
			{
				throw new DrasanexManagerException("Connect and choose a DB file first.");
			}
			return SelectedDbFile;
		}

		private void InitializeComponent()
		{
			ServerTextBox = new TextBox { Location = new Point(110, 12), Width = 250, Name = "ServerTextBox" };
			DatabaseTextBox = new TextBox { Location = new Point(110, 40), Width = 250, Name = "DatabaseTextBox" };
			LoginTextBox = new TextBox { Location = new Point(110, 68), Width = 250, Name = "LoginTextBox" };
			PasswordTextBox = new TextBox { Location = new Point(110, 96), Width = 250, UseSystemPasswordChar = true, Name = "PasswordTextBox" };
			ConnectButton = new Button { Text = "&Connect", Location = new Point(370, 94), Width = 90, Name = "ConnectButton" };
			DbFileListBox = new ListBox { Location = new Point(12, 150), Size = new Size(348, 160), Name = "DbFileListBox" };
			TestClientButton = new Button { Text = "&Test Client", Location = new Point(370, 150), Width = 130, Name = "TestClientButton" };
			AddUserButton = new Button { Text = "Add/Edit AD &User", Location = new Point(370, 226), Width = 130, Name = "AddUserButton" };
			AddGroupButton = new Button { Text = "Add/Edit AD &Group", Location = new Point(370, 254), Width = 130, Name = "AddGroupButton" };
			GroupTextBox = new TextBox { Location = new Point(370, 200), Width = 130, Name = "GroupTextBox" };
			GroupMembersButton = new Button { Text = "Group &Members", Location = new Point(370, 282), Width = 130, Name = "GroupMembersButton" };

			ConnectButton.Click += ConnectButton_Click;
			DbFileListBox.SelectedIndexChanged += DbFileListBox_SelectedIndexChanged;
			TestClientButton.Click += TestClientButton_Click;
			AddUserButton.Click += (s, e) => AddDirectoryObject(false);
			AddGroupButton.Click += (s, e) => AddDirectoryObject(true);
			GroupMembersButton.Click += GroupMembersButton_Click;

			Controls.AddRange(new Control[] {
				new Label { Text = "Server:", Location = new Point(12, 15), AutoSize = true },
				new Label { Text = "Database:", Location = new Point(12, 43), AutoSize = true },
				new Label { Text = "SQL login:", Location = new Point(12, 71), AutoSize = true },
				new Label { Text = "Password:", Location = new Point(12, 99), AutoSize = true },
				new Label { Text = "DB files:", Location = new Point(12, 132), AutoSize = true },
				new Label { Text = "Name (empty: add new):", Location = new Point(370, 184), AutoSize = true },
				ServerTextBox, DatabaseTextBox, LoginTextBox, PasswordTextBox, ConnectButton,
				DbFileListBox, TestClientButton, AddUserButton, AddGroupButton, GroupTextBox, GroupMembersButton });
			AcceptButton = ConnectButton;
			ClientSize = new Size(512, 325);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			Name = "MainFormNew";
			Text = "DRASANEX Manager";
		}
	}
}
