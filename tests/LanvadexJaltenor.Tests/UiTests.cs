/*
 * UI tests that show the real WinForms windows, drive their private controls through reflection
 * and check what they display. The constructor resets the saved settings and clears both static
 * database references, so each test starts from defaults, and the settings collection keeps these
 * tests from running in parallel with one another. WaitFor pumps the message loop for results that
 * land after the triggering call returns.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Lanvadex.JaltenorUI;
using Lanvadex.JaltenorUI.ClientTest.LanvadexDialogs;
using Lanvadex.JaltenorUI.Properties;
using ScintillaNET;
using Xunit;

namespace Lanvadex.Tests
{
	/// <summary>
	/// The windows run under Xvfb; each test starts from cleared settings.
	/// </summary>
	[Collection("settings")]
	public class UiTests
	{
		public UiTests()
		{
			Settings.Default.Reset();
			MyDatabase.PrimaryDB = null;
			MyDatabase.Instance = null;
		}

		/// <summary>
		/// Reads a private instance field by name; a renamed field makes GetField return null and
		/// the call throw.
		/// </summary>
		static T Field<T>(object o, string name)
		{
			return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		static void WaitFor(Func<bool> done)
		{
			// Pumps Windows messages every 10 ms so queued control updates can run, for at most 20
			// seconds, and the final assert turns a timeout into a failure instead of a hang.
			var until = DateTime.Now.AddSeconds(20);
			while (!done() && DateTime.Now < until)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(10);
			}
			Assert.True(done());
		}

		[Fact]
		public void MainWindowStartsWithTheRememberedPrimary()
		{
			// Set before the form is created so it opens with these values; the DB file list stays
			// empty because nothing connects.
			Settings.Default.LastPrimaryDBServer = "sqlhost";
			ConnectionHistory.LastPrimaryDB = "config";
			using (var form = new MainFormNew())
			{
				form.Show();
				Assert.Equal("sqlhost", Field<TextBox>(form, "ServerTextBox").Text);
				Assert.Equal("config", Field<TextBox>(form, "DatabaseTextBox").Text);
				Assert.Empty(Field<ListBox>(form, "DbFileListBox").Items);
				form.Close();
			}
		}

		[Fact]
		public void ConnectionHistoryKeepsValuesPerPrimaryAndFallsBack()
		{
			// With only the older single-value settings set, the primary accessors fall back to
			// them.
			Settings.Default.LastDBServer = "oldhost";
			Settings.Default.LastDB = "olddb";
			Assert.Equal("oldhost", ConnectionHistory.LastPrimaryServer);
			Assert.Equal("olddb", ConnectionHistory.LastPrimaryDB);

			// The remembered primary is oldhost|olddb, so the DB file is kept under that key.
			ConnectionHistory.LastDBFile = "sales";
			// Writing LastDBFile stores it in the per-primary dictionary under server|db and
			// leaves the global value empty.
			Assert.Equal("sales", Settings.Default.LastDatabaseDBFile["oldhost|olddb"]);
			Assert.Equal("", Settings.Default.LastDBFile);

			ConnectionHistory.LastPrimaryServer = "newhost";
			ConnectionHistory.LastPrimaryDB = "newdb";
			// A server with no remembered database gives null.
			Assert.Equal("newdb", ConnectionHistory.LastPrimaryDBForServer("newhost"));
			Assert.Null(ConnectionHistory.LastPrimaryDBForServer("otherhost"));
			// Another primary has no DB file of its own yet: the global value is returned.
			Assert.Equal("", ConnectionHistory.LastDBFile);
			ConnectionHistory.LastDBServer = "filehost";
			// LastDBServer also goes into the dictionary under the new key and leaves the old
			// global value untouched.
			Assert.Equal("filehost", Settings.Default.LastDatabaseServer["newhost|newdb"]);
			Assert.Equal("oldhost", Settings.Default.LastDBServer);
		}

		[Fact]
		public void SavedBoundsAreRestoredOnlyWhenUsable()
		{
			var screen = Screen.PrimaryScreen.WorkingArea;
			// Restored only when the saved size meets the minimum in both directions (200 wide is
			// below 300), the size is not empty and the location lies on a screen; a point 5000
			// pixels past the working area fails.
			Assert.True(UIHelperRoutines.ShouldRestoreSettings(screen.Location, new Size(400, 300), new Size(300, 200)));
			Assert.False(UIHelperRoutines.ShouldRestoreSettings(screen.Location, new Size(200, 300), new Size(300, 200)));
			Assert.False(UIHelperRoutines.ShouldRestoreSettings(Point.Empty, Size.Empty, Size.Empty));
			Assert.False(UIHelperRoutines.ShouldRestoreSettings(new Point(screen.Right + 5000, screen.Bottom + 5000), new Size(400, 300), new Size(300, 200)));
		}

		[Fact]
		public void TestClientRunsQueriesIntoTheGridAndText()
		{
			using (var form = new ClientTestForm(null, null))
			{
				form.Show();
				var query = Field<Scintilla>(form, "QueryText");
				var result = Field<Scintilla>(form, "ResultText");
				var grid = Field<DataGridView>(form, "dataGridView1");
				var status = Field<ToolStripStatusLabel>(form, "toolStripStatusLabel1");
				var execute = typeof(ClientTestForm).GetMethod("executeSQL", BindingFlags.NonPublic | BindingFlags.Instance);

				// The z_rv column is left out of the grid and the text rows, and the INSERT writes
				// its affected-row count to the text pane.
				query.Text = "CREATE TABLE t(a, b, z_rv); INSERT INTO t VALUES(1, 'x', 7), (2, 'y', 8); SELECT * FROM t;";
				execute.Invoke(form, null);
				WaitFor(() => status.Text == "Query Complete" && result.Text.Contains("(2 row(s) affected)"));
				Assert.Equal(new[] { "a", "b" }, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
				Assert.Equal("y", grid.Rows[1].Cells[1].Value);
				// Line endings are normalized to CRLF before matching so either ending passes.
				Assert.Contains("1|x\r\n2|y", result.Text.Replace("\n", "\r\n").Replace("\r\r", "\r"));

				// The failing first statement ends the batch with an error status; the later count
				// of 2 shows the INSERT after it did not run.
				query.Text = "SELECT * FROM missing; INSERT INTO t VALUES(3, 'z', 9);";
				execute.Invoke(form, null);
				WaitFor(() => status.Text == "Query completed with an error");
				Assert.Contains("no such table: missing", result.Text);
				query.Text = "SELECT count(*) FROM t;";
				execute.Invoke(form, null);
				WaitFor(() => status.Text == "Query Complete");
				Assert.Equal("2", grid.Rows[0].Cells[0].Value);

				// Marked unmodified so closing does not treat the query text as unsaved.
				query.Modified = false;
				form.Close();
			}
		}

		[Fact]
		public void SyncDialogRefusesAnEmptyServerUrl()
		{
			// A new temporary file is passed as the local database path and deleted once the
			// dialog is closed.
			string db = Path.GetTempFileName();
			using (var dialog = new LanvadexSync(db, "sales"))
			{
				dialog.Show();
				// With no URL, the click shows an error, leaves SyncedDbFile null and keeps the
				// dialog open; an ftp URL is then refused as neither http nor https.
				Field<Button>(dialog, "SyncButton").PerformClick();
				Assert.Equal("Enter the server URL and the DB file.", Field<Label>(dialog, "ErrorLabel").Text);
				Assert.Null(dialog.SyncedDbFile);
				Assert.True(dialog.Visible);

				Field<TextBox>(dialog, "ServerUrlTextBox").Text = "ftp://sync.example";
				Field<Button>(dialog, "SyncButton").PerformClick();
				Assert.Contains("http or https", Field<Label>(dialog, "ErrorLabel").Text);
				dialog.Close();
			}
			File.Delete(db);
		}
	}
}
