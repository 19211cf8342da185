/*
 * Shows a modal dialog that takes a sync server URL, a DB file name, a user and a password, and
 * passes them with the SQLite path given at construction to LanvadexClient.Sync. The sync runs on
 * the UI thread, so the window stays blocked until Sync returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lanvadex.JaltenorUI.ClientTest.LanvadexDialogs
{
	/// <summary>
	/// Syncs the test client's SQLite file with a DB file on a sync server. A failed sync shows its
	/// message and the dialog stays; a successful one closes with OK.
	/// </summary>
	public class LanvadexSync : Form
	{
		private readonly string _dbPath;
		private TextBox ServerUrlTextBox;
		private TextBox DbFileTextBox;
		private TextBox UserTextBox;
		private TextBox PasswordTextBox;
		private Label ErrorLabel;
		private Button SyncButton;
		private Button CancelSyncButton;

		public LanvadexSync(string dbPath, string dbfile)
		{
			InitializeComponent();
			_dbPath = dbPath;
			// A null dbfile gives an empty box, and the Sync button refuses to run until a name is
			// typed.
			DbFileTextBox.Text = dbfile ?? "";
		}

		/// <summary>
		/// The DB file of the last successful sync; null until then.
		/// </summary>
		public string SyncedDbFile { get; private set; }

		private void SyncButton_Click(object sender, EventArgs e)
		{
			string url = ServerUrlTextBox.Text.Trim();
			string dbfile = DbFileTextBox.Text.Trim();
			if (url.Length == 0 || dbfile.Length == 0)
			{
				ErrorLabel.Text = "Enter the server URL and the DB file.";
				return;
			}

			ErrorLabel.Text = "Syncing...";
			Cursor = Cursors.WaitCursor;
			string message;
			bool synced = LanvadexClient.Sync(_dbPath, url, dbfile, UserTextBox.Text, PasswordTextBox.Text, out message);
			Cursor = Cursors.Default;
			if (!synced)
			{
				ErrorLabel.Text = message;
				return;
			}
			// This is set only after a successful sync, so a caller that gets OK reads the trimmed
			// name that was actually synced.
			SyncedDbFile = dbfile;
			DialogResult = DialogResult.OK;
			Close();
		}

		private void InitializeComponent()
		{
			ServerUrlTextBox = new TextBox { Location = new Point(110, 12), Width = 260, Name = "ServerUrlTextBox" };
			DbFileTextBox = new TextBox { Location = new Point(110, 40), Width = 260, Name = "DbFileTextBox" };
			UserTextBox = new TextBox { Location = new Point(110, 68), Width = 260, Name = "UserTextBox" };
			PasswordTextBox = new TextBox { Location = new Point(110, 96), Width = 260, UseSystemPasswordChar = true, Name = "PasswordTextBox" };
			ErrorLabel = new Label { Location = new Point(12, 126), Size = new Size(358, 36), ForeColor = Color.Red, Name = "ErrorLabel" };
			SyncButton = new Button { Text = "&Sync", Location = new Point(214, 168), Name = "SyncButton" };
			CancelSyncButton = new Button { Text = "Cancel", Location = new Point(295, 168), DialogResult = DialogResult.Cancel, Name = "CancelSyncButton" };
			SyncButton.Click += SyncButton_Click;
			Controls.AddRange(new Control[] {
				new Label { Text = "Server URL:", Location = new Point(12, 15), AutoSize = true },
				new Label { Text = "DB file:", Location = new Point(12, 43), AutoSize = true },
				new Label { Text = "User name:", Location = new Point(12, 71), AutoSize = true },
				new Label { Text = "Password:", Location = new Point(12, 99), AutoSize = true },
				ServerUrlTextBox, DbFileTextBox, UserTextBox, PasswordTextBox, ErrorLabel, SyncButton, CancelSyncButton });
			AcceptButton = SyncButton;
			CancelButton = CancelSyncButton;
			ClientSize = new Size(382, 200);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			ShowInTaskbar = false;
			Name = "LanvadexSync";
			Text = "Sync";
		}
	}
}
