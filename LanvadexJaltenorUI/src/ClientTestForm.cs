/*
 * A scratch window for SQLite: SQL is edited in one pane, run against one open database
 * connection, and shown as a grid and as text below. The form keeps that connection in _db and its
 * path in _openDbPath. Opening a database, saving it under a new name and closing the window each
 * close the connection first, and they delete the file only while _deleteDbOnClose is set.
 * executeSQL prepares one statement at a time from the query text, steps it on a pool thread and
 * disables the controls through QueryRunning; CancelExecutingQuery only sets a flag that the step
 * loop reads between steps. The query file is tracked through _openSqlPath and QueryText.Modified,
 * which drive the title and the unsaved-change prompts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using SQLitePCL;
using System.IO;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Diagnostics.PerformanceData;
using ScintillaNET;

namespace Lanvadex.JaltenorUI
{
    /// <summary>
    /// The Load handler must run before the other handlers, because it opens the temp database in
    /// _db and fills the first query text that they work on.
    /// </summary>
    public class ClientTestForm : Form
    {
        /// <summary>
        /// {0} is the database path, {1} is the query file path or "*" when there is none, and {2}
        /// is "*" when that file has unsaved edits.
        /// </summary>
        private const string TITLE_TEMPLATE = "DRASANEX Test Client - {0} - {1}{2}";

		/// <summary>
		/// This path is passed to the sync dialog along with the open database path, and it is
		/// replaced by the dialog's result after a successful sync.
		/// </summary>
		private string _dbfile;
        /// <summary>
        /// This stays true only while the temp database is open. Once the user opens or saves a
        /// database of their own, it is cleared so that file is never deleted on close.
        /// </summary>
        private bool _deleteDbOnClose = true;
		/// <summary>
		/// This is the only connection. Queries, open, save-as and close all use it, and it stays
		/// null until Load calls OpenDB.
		/// </summary>
		private SQLitePCL.sqlite3 _db;
		/// <summary>
		/// This starts as the temp file from Load and then follows whichever database was last
		/// opened or saved as. It appears in the title and is passed to the sync dialog.
		/// </summary>
		private string _openDbPath;
		/// <summary>
		/// CancelExecutingQuery sets this and executeSQL clears it at the start of a run. The step
		/// loop tests it after each step.
		/// </summary>
		private volatile bool _cancelQueryResults;

		/// <summary>
		/// Batteries.Init sets up the SQLitePCL provider, so it must come before any raw call,
		/// including the OpenDB call in Load.
		/// </summary>
		public ClientTestForm(string dbfile, string username)
		{
			InitializeComponent();
			_dbfile = dbfile;
			Batteries.Init();
		}

		/// <summary>
		/// Path.GetTempFileName has already created an empty file, so File.Exists would be true for
		/// it. forceNew makes such a file count as new.
		/// </summary>
		SQLitePCL.sqlite3 OpenDB(string path, bool forceNew = false)
		{
			var isNew = forceNew || !File.Exists(path);

			sqlite3 db = null;

			raw.sqlite3_open(path, out db);

			// foreign_keys and recursive_triggers are per-connection settings in SQLite, so each
			// reopen after open or save-as sets them again.
			raw.sqlite3_exec(db, "PRAGMA foreign_keys=ON;");
			raw.sqlite3_exec(db, "PRAGMA recursive_triggers=ON;");
			if (isNew) {
				raw.sqlite3_exec(db, "PRAGMA journal_mode=WAL;");
			}

			return db;
		}

		/// <summary>
		/// When this is null, the query text has never been saved: save asks for a path, and the
		/// title shows "*" in place of a file name.
		/// </summary>
		string _openSqlPath;
		
		/// <summary>
		/// Settings are restored first, the two editors are configured next, and only then is the
		/// temp database opened and the starter query written. NewQuery needs the configured
		/// editor.
		/// </summary>
		private void ClientTestForm_Load(object sender, EventArgs e)
		{
            cancelQueryMenuItem.Enabled = CancelQueryBtn.Enabled = false;

            // Upgrade runs once. The flag is cleared and saved so that later starts skip it.
            if (Properties.Settings.Default.CallUpgrade)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.CallUpgrade = false;
                Properties.Settings.Default.Save();
            }

            // QueryPos, QuerySize and the splitter are applied only when this check passes.
            // Otherwise the designer geometry stays.
            if (UIHelperRoutines.ShouldRestoreSettings(Properties.Settings.Default.QueryPos, Properties.Settings.Default.QuerySize, MinimumSize))
            {
                Location = Properties.Settings.Default.QueryPos;
                Size = Properties.Settings.Default.QuerySize;

                // Zero means no splitter position was ever saved, so the designer default is kept.
                if (Properties.Settings.Default.ClientTestSplitterDistance > 0)
                {
                    splitContainer1.SplitterDistance = Properties.Settings.Default.ClientTestSplitterDistance;
                }
            }

            // The output tab the user last had selected is restored. FormClosing saves it.
            tabControl1.SelectedIndex = Properties.Settings.Default.ClientTestSelectedOutputTabIndex;

            // Both the language configuration lookup and the autocomplete settings apply only to
            // the query editor. The result pane is configured separately below.
            QueryText.ConfigurationManager.CustomLocation = Environment.CurrentDirectory;
            QueryText.ConfigurationManager.Language = "zumerosqlite";
            QueryText.AutoComplete.AutomaticLengthEntered = true;
            QueryText.AutoComplete.StopCharacters = " (";
            QueryText.AutoComplete.AutoHide = true;
            QueryText.AutoComplete.IsCaseSensitive = true;

            QueryText.NativeInterface.SendMessageDirect(2516, true);
            ResultText.NativeInterface.SendMessageDirect(2516, true);

            // The query pane uses 11 pt and the result pane 10 pt. These replace the 11.25 pt
            // fonts set in InitializeComponent.
            var fixedFont = new Font("Consolas", 11F, GraphicsUnit.Point);
            var smallerFixedFont = new Font("Consolas", 10F, GraphicsUnit.Point);

            QueryText.Styles.Default.Font = fixedFont;
            ResultText.Styles.Default.Font = smallerFixedFont;

            // Every style gets the same font, so lexer colouring never changes the text size.
            for (int i = 0; i < 127; i++)
            {
                QueryText.Styles[i].Font = fixedFont;
                ResultText.Styles[i].Font = smallerFixedFont;
            }

            // The result pane has no lexer, so its text takes only the colours that SetResultColor
            // sets.
            ResultText.ConfigurationManager.Language = "null";
            ResultText.ConfigurationManager.Configure();

            // The result pane is read-only, so its find dialog has no use for Replace.
            RemoveReplaceFromScintillaFindDialog(ResultText);
            
            // The temp file is removed on close, or when another database replaces it.
            _openDbPath = Path.GetTempFileName();
            _db = OpenDB(_openDbPath, forceNew: true);
            RefreshTitle();
            
            // RefreshTitle has already run with no query path, and NewQuery then writes the
            // starter text with Modified cleared.
            NewQuery();
        }

        /// <summary>
        /// This removes Ctrl+H and the second tab of the find dialog, so the find dialog offers no
        /// Replace.
        /// </summary>
        public static void RemoveReplaceFromScintillaFindDialog(Scintilla control)
        {
            // Removing the binding alone would leave the tab, and removing the tab alone would
            // leave the shortcut, so both steps are needed.
            control.Commands.RemoveBinding(Keys.H, Keys.Control);

                // The control named "tabAll" is looked up by name. If it is absent, the [0] index
                // throws, and the tab at index 1 is taken to be Replace.
                var findReplaceForm = (Form)control.FindReplace.Window;
                findReplaceForm.Text = "Find";
                //Removing "Replace" tab
                ((TabControl)findReplaceForm.Controls.Find("tabAll", true)[0]).TabPages.RemoveAt(1);
        }

        private void RefreshTitle()
        {
            // For example, "DRASANEX Test Client - C:\a.sqlite3 - *" means no query file is open. "...-
            // C:\q.sql*" means q.sql has unsaved edits.
            var newTitle = string.Format(TITLE_TEMPLATE, _openDbPath, _openSqlPath == null ? "*" : _openSqlPath, _openSqlPath != null && QueryText.Modified ? "*" : "");
            // The window text is assigned only when it differs, so repeated ModifiedChanged events
            // that change nothing do not reset it.
            if (Text != newTitle)
            {
                Text = newTitle;
            }
        }

        /// <summary>
        /// This returns true when QueryText has no unsaved edits or the user presses OK. Closing,
        /// opening a query and starting a new query all call it first and stop when it returns
        /// false.
        /// </summary>
        private bool ConfirmIfUnsavedChanges()
        {
            if (QueryText.Modified) {
                var result = MessageBox.Show(this, "There are unsaved SQL Query changes. Continue without saving?", "Unsaved Changes",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (result != DialogResult.OK) {
                    return false;
                }
            }

            return true;
        }

		private void ClientTestForm_FormClosing(object sender, FormClosingEventArgs e)
		{
            // A cancelled prompt keeps the window open, and the connection, temp file and settings
            // are left as they are.
            if (!ConfirmIfUnsavedChanges())
            {
                e.Cancel = true;
                return;
            }

            // The database is closed and the temp file deleted only after the user agrees to
            // discard query changes.
            raw.sqlite3_close_v2(_db);
            if (_deleteDbOnClose) {
				File.Delete(_openDbPath);
			}
            
			// When the window is maximized or minimized, RestoreBounds holds the normal geometry.
			// The splitter is not saved in that case.
			if (WindowState == FormWindowState.Normal)
			{
				Properties.Settings.Default.QuerySize = Size;
				Properties.Settings.Default.QueryPos = Location;
                Properties.Settings.Default.ClientTestSplitterDistance = splitContainer1.SplitterDistance;
            }
			else
			{
				Properties.Settings.Default.QuerySize = RestoreBounds.Size;
				Properties.Settings.Default.QueryPos = RestoreBounds.Location;
			}

            // The tab index and every other setting are written in a single Save, so an earlier
            // return skips all of them.
            Properties.Settings.Default.ClientTestSelectedOutputTabIndex = tabControl1.SelectedIndex;
            Properties.Settings.Default.Save();
        }

		private void closeToolStripMenuItem_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// The current connection is closed only after the dialog returns OK. Cancelling leaves the
		/// database and its temp file as they were.
		/// </summary>
		private void openSQLiteDatabaseToolStripMenuItem_Click(object sender, EventArgs e)
		{
			var open = new OpenFileDialog();
			open.Filter = "SQLite Databases|*.sqlite3|All Files|*.*";
            if (string.IsNullOrEmpty(Properties.Settings.Default.ClientTestInitialDbDir))
            {
                open.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            }
            else
            {
                open.InitialDirectory = Properties.Settings.Default.ClientTestInitialDbDir;
            }

            if (DialogResult.OK == open.ShowDialog())
			{
				// This null check covers the case where no connection was ever opened.
				if (_db is object){
					raw.sqlite3_close_v2(_db);
                    if (_deleteDbOnClose)
                    {
                        File.Delete(_openDbPath);
                    }
                }

                // The directory is remembered for the next open or save-as dialog, so both dialogs
                // start in the same place.
                Properties.Settings.Default.ClientTestInitialDbDir = Path.GetDirectoryName(open.FileName);

                _db = OpenDB(open.FileName, forceNew: false);
                // From here on, the file belongs to the user and is never deleted by close or by a
                // later open.
                _deleteDbOnClose = false;
                _openDbPath = open.FileName;
				RefreshTitle();
			}
		}
		
		/// <summary>
		/// The chosen path replaces the open database: the file is copied there, reopened, and the
		/// temp file is removed if it was still in use.
		/// </summary>
		private void saveDatabaseAsToolStripMenuItem_Click(object sender, EventArgs e)
		{
            var save = new SaveFileDialog();

			save.Filter = "SQLite Database|*.sqlite3";
            if (string.IsNullOrEmpty(Properties.Settings.Default.ClientTestInitialDbDir))
            {
                save.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            }
            else
            {
                save.InitialDirectory = Properties.Settings.Default.ClientTestInitialDbDir;
            }
            save.OverwritePrompt = true;
			if (DialogResult.OK == save.ShowDialog())
            {
                Properties.Settings.Default.ClientTestInitialDbDir = Path.GetDirectoryName(save.FileName);

				// The paths are compared without case. Saving onto the file already open does
				// nothing.
				if (_openDbPath.ToLower() != save.FileName.ToLower()) {
					// The connection is closed before copying so that SQLite checkpoints the WAL
					// into the main file. Then the copied file holds every change.
					raw.sqlite3_close_v2(_db);
					// Overwriting is allowed here because the dialog, with OverwritePrompt set,
					// has already asked the user about any existing file.
					File.Copy(_openDbPath, save.FileName, true);
					if (_deleteDbOnClose) {
						File.Delete(_openDbPath);
					}

					// This is cleared before the reopen, so the copy at the new path is kept on
					// close while the temp file has already gone.
					_deleteDbOnClose = false;
					// forceNew is false because the copy already exists. The journal mode stored
					// in the copied file carries over.
					_db = OpenDB(save.FileName, forceNew: false);
					_openDbPath = save.FileName;
					RefreshTitle();
				}
			}
		}

		/// <summary>
		/// The unsaved-change prompt comes before the file dialog, so cancelling the prompt shows
		/// no dialog at all.
		/// </summary>
		private void openQueryFileToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (!ConfirmIfUnsavedChanges()) {
				return;
			}

			var open = new OpenFileDialog();
            if (string.IsNullOrEmpty(Properties.Settings.Default.ClientTestInitialQueryDir))
            {
                open.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            }
            else
            {
                open.InitialDirectory = Properties.Settings.Default.ClientTestInitialQueryDir;
            }
            open.Filter = "SQLite Queries|*.sql|All Files|*.*";
			if (DialogResult.OK == open.ShowDialog())
            {
                Properties.Settings.Default.ClientTestInitialQueryDir = Path.GetDirectoryName(open.FileName);

                // The whole file is read into the editor, replacing the current text.
                using (var rdr = new StreamReader(open.FileName)){
					QueryText.Text = rdr.ReadToEnd();
				}
				// The new path is set before RefreshTitle, so the title shows this file's name.
				_openSqlPath = open.FileName;

                // Loading a file is neither undoable nor counted as an edit, so the title shows no
                // trailing star.
                QueryText.Modified = false;
				QueryText.UndoRedo.EmptyUndoBuffer();
				RefreshTitle();
			}

			// The caret moves to the last line even when the dialog was cancelled.
			QueryText.Caret.LineNumber = QueryText.Lines.Count;
		}
		
		/// <summary>
		/// The first save asks for a path and stores it in _openSqlPath. Later saves write to that
		/// path with no dialog.
		/// </summary>
		private void saveQueryFileToolStripMenuItem_Click(object sender, EventArgs e)
		{
			bool save = false;
			if (_openSqlPath == null)
			{
				// If this dialog is cancelled, the path stays null and nothing is written.
				var openSave = new SaveFileDialog();
                if (string.IsNullOrEmpty(Properties.Settings.Default.ClientTestInitialQueryDir))
                {
                    openSave.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                }
                else
                {
                    openSave.InitialDirectory = Properties.Settings.Default.ClientTestInitialQueryDir;
                }
                
                openSave.Filter = "SQLite Query|*.sql";
				if (DialogResult.OK == openSave.ShowDialog())
				{
                    Properties.Settings.Default.ClientTestInitialQueryDir = Path.GetDirectoryName(openSave.FileName);

                    save = true;
					_openSqlPath = openSave.FileName;
				}
			}
			else
			{
				save = true;
			}

			if (save)
			{
				// The false argument truncates the file, so the file ends up holding exactly the
				// editor text.
				using (var wrtr = new StreamWriter(_openSqlPath, false))
				{
					wrtr.Write(QueryText.Text);
				}
				// Clearing Modified raises ModifiedChanged, which refreshes the title.
				QueryText.Modified = false;
			}
		}
		
		/// <summary>
		/// Styles 0 to 126 match the range given fonts in Load. Every style changes together, so an
		/// error turns the whole pane red, earlier output included.
		/// </summary>
		private void SetResultColor(System.Drawing.Color c)
		{
			for (var i = 0; i < 127; i++) {
				ResultText.Styles[i].ForeColor = c;
			}
		}
		
		/// <summary>
		/// QueryRunning(true) disables every control except Cancel, and QueryRunning(false)
		/// restores them. executeSQL calls it around each statement.
		/// </summary>
		private void QueryRunning(bool running)
		{
			foreach (ToolStripItem item in menuStrip1.Items)
			{
				// The Database menu stays enabled so Cancel Executing Query can still be reached.
				// Its Execute and Sync items are disabled one by one below.
				if (item != databaseToolStripMenuItem)
				{
					// Menus other than Database are disabled as a whole.
					item.Enabled = !running;
				}
			}

			executeQueryToolStripMenuItem.Enabled = !running;
			syncToolStripMenuItem.Enabled = !running;

			foreach (ToolStripItem item in toolStrip1.Items)
			{
				item.Enabled = !running;
			}

			// This runs last because the toolbar loop above disabled CancelQueryBtn along with
			// every other button.
			cancelQueryMenuItem.Enabled = CancelQueryBtn.Enabled = running;
		}

		/// <summary>
		/// Only OK, ROW and DONE pass. Every other code throws, so callers must read the message
		/// from the connection.
		/// </summary>
		private void checkRC(int rc)
		{
			switch (rc) {
				case raw.SQLITE_OK:
				case raw.SQLITE_ROW:
				case raw.SQLITE_DONE:
					break;
				default:
					throw new sqlite3_exception();
			}
		}
		
		/// <summary>
		/// This type only signals the failure. The text is read from the connection afterwards.
		/// </summary>
		class sqlite3_exception : Exception
		{
			public sqlite3_exception()
			{
			}
		}

        /// <summary>
        /// Any sqlite error stops processing at the first failing statement. The message comes from
        /// sqlite3_errmsg, because sqlite3_exception carries none.
        /// </summary>
        private async void executeSQL()
        {
            // This takes the selected text when there is one. With no selection, the whole editor
            // text runs.
            var selection = QueryText.Selection.Text;
            // When text is selected, only the selection runs.
            string query = 	selection.Length > 0 ? selection : QueryText.Text;

            // The result pane is made writable for the run and set back to read-only when the
            // method ends.
            ResultText.IsReadOnly = false;
			SetResultColor(SystemColors.ControlText);
			ResultText.Text = "";
            // The flag is cleared at the start of each run. Otherwise a cancel from an earlier run
            // would stop this one after its first row.
            _cancelQueryResults = false;

            // Each pass runs one statement and sets query to the remaining text, so the loop ends
            // once that remainder is empty or null.
            while (!string.IsNullOrEmpty(query))
            {
                sqlite3_stmt st = null;
				string tail;

				try
				{
					// prepare_v2 compiles only the first statement and returns the rest in tail.
					// For "SELECT 1; SELECT 2", st holds SELECT 1 and tail is " SELECT 2", which
					// is trimmed to "SELECT 2".
					int rc = raw.sqlite3_prepare_v2(_db, query, out st, out tail);
					checkRC(rc);
					// A null tail ends the outer loop. Trimming turns a whitespace-only tail into
					// an empty string, which also ends it, so trailing blanks never start another
					// statement.
					query = tail == null ? tail : tail.TrimStart().TrimEnd();

					// A null statement means the text held only whitespace or a comment. The
					// finally block still runs, but the blank separator lines below are skipped.
					if (st == null)
					{
						continue;
					}

					// This chooses between the two "rows affected" counts once the statement
					// reports DONE.
					bool got_a_row = false;

					// The grid is cleared for every statement, so it only shows the last one run.
					// The text pane accumulates the output of all of them.
					dataGridView1.Rows.Clear();
					dataGridView1.Columns.Clear();
					int row_count = 0;
                    // These indexes are found while the columns are built on the first row, and
                    // every later row skips the same ones.
                    List<int> skippedColumns = new List<int>();

					// Controls are disabled only after prepare succeeds and a statement exists. A
					// prepare error goes straight to the catch and the finally.
					QueryRunning(true);
					do
					{
						toolStripStatusLabel1.Text = "Executing query...";
						// This lets the status label repaint before the step starts.
						Application.DoEvents();

						// The step runs on a pool thread so the window stays responsive. The await
						// resumes on the UI thread. Cancellation is only checked between steps, so
						// a single long step always finishes first.
						rc = await Task.Run(() => raw.sqlite3_step(st));
						checkRC(rc);
						toolStripStatusLabel1.Text = "";

						if (rc == raw.SQLITE_ROW) {
							got_a_row = true;
							// row_count is the number shown in the final message when the
							// statement returned rows.
							row_count++;

							// Columns are built from the first row only. That row's value types
							// decide the alignment for the whole column.
							if (dataGridView1.Columns.Count == 0) {
								for (var i = 0; i < raw.sqlite3_column_count(st); i++) {
																		
                                    // A column named z_rv is dropped here, before the header text
                                    // is trimmed, so only the exact name is matched.
                                    string columnName = raw.sqlite3_column_name(st, i).utf8_to_string();
                                    // Columns named z_rv are hidden from both the grid and the
                                    // text. skippedColumns holds statement column indexes, not
                                    // grid indexes.
                                    if (columnName == "z_rv")
                                    {
                                        skippedColumns.Add(i);
                                        continue;
                                    }

                                    // The name is cut to 20 characters before line breaks are
                                    // removed, so a header can end up shorter than 20.
                                    columnName = columnName.Substring(0, columnName.Length > 20 ? 20 : columnName.Length).Replace("\n", "").Replace("\r", "");
                                    var col = dataGridView1.Columns.Add(columnName, columnName);

									// This reads the first row's value type only. A column whose
									// first value is INTEGER or FLOAT is right-aligned, and any
									// other type makes the column a string column.
									var ct = raw.sqlite3_column_type(st, i);
									switch (ct) {
										case raw.SQLITE_INTEGER:
										case raw.SQLITE_FLOAT:
											dataGridView1.Columns[col].CellTemplate.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
											break;
										default:
											dataGridView1.Columns[col].ValueType = typeof(string);
											break;
									}
								}
							}

							// An empty row is added first and its cells are filled by index in the
							// loop below.
							var dgvIndex = dataGridView1.Rows.Add();
							
							// let's also fill in the text results since showing the grid results can be slow

							int numCols = raw.sqlite3_column_count(st);
                            // This starts at -1 so that the first column kept is cell 0, and only
                            // later cells are preceded by "|".
                            int totalColAdded = -1;
							var rowText = new StringBuilder();

							for (int i = 0; i < numCols; i++) {

                                if (skippedColumns.Contains(i))
                                {
                                    continue;
                                }

                                // totalColAdded is the grid cell index, which lags the statement
                                // index once a column is skipped. For example, with columns a,
                                // z_rv, b: b lands in cell 1 and the text reads "1|2".
                                totalColAdded++;

                                if (totalColAdded > 0) {
                                    rowText.Append("|");
                                }

								// The length is in bytes, so the limit is checked against the
								// UTF-8 size and not against the character count.
								var len = raw.sqlite3_column_bytes(st, i);
								// When the converted text is null, both the grid and the text show
								// NULL.
								string value = raw.sqlite3_column_text(st, i).utf8_to_string() ?? "NULL";
								// A 30000-byte ASCII value becomes its first 24562 characters plus
								// the 14-character marker, 24576 characters in all.
								if (len > 24576)
								{
									value = value.Substring(0, Math.Min(value.Length, 24576) - "[...TRUNCATED]".Length) + "[...TRUNCATED]";
								}

								dataGridView1.Rows[dgvIndex].Cells[totalColAdded].Value = value;
								rowText.Append(value);
							}

							rowText.Append("\r\n");
							// Each row is appended on its own as soon as it is read, so the text
							// pane grows during a long query.
							ResultText.AppendText(rowText.ToString());
						}
						else if (rc == raw.SQLITE_DONE) {
							// With no rows returned, this reports sqlite3_changes, the count from
							// the latest insert, update or delete. With rows, it reports the
							// number of rows read.
							if (!got_a_row) {
								// With no rows returned, the text tab is selected, since the grid
								// would be empty.
								tabControl1.SelectedIndex = 1;
								ResultText.AppendText($"\r\n({raw.sqlite3_changes(_db):d} row(s) affected)");
							}
							else {
								ResultText.AppendText($"\r\n({row_count:d} row(s) affected)");
							}

							toolStripStatusLabel1.Text = "Query Complete";

							break;
						}
						else {
							tabControl1.SelectedIndex = 1;
							SetResultColor(System.Drawing.Color.Red);
							ResultText.AppendText("Error: " + raw.sqlite3_errmsg(_db).utf8_to_string());
							tabControl1.SelectTab(1);

                            toolStripStatusLabel1.Text = "Query completed with an error.";

                            break;
						}

						// The pane scrolls down after each row so the latest output stays in view.
						ResultText.Scrolling.ScrollBy(0, ResultText.Lines.Count);
					} while (!_cancelQueryResults);

					// SQLITE_ROW here means the loop stopped on the cancel flag with rows still
					// pending. A query that reached DONE is not reported as cancelled.
					if (_cancelQueryResults && rc == raw.SQLITE_ROW)
					{
                        toolStripStatusLabel1.Text = "Query Cancelled";

                        ResultText.AppendText("\r\nQuery cancelled by user.");
						ResultText.Scrolling.ScrollBy(0, ResultText.Lines.Count);
					}
				}
				catch (sqlite3_exception) {
					// The message comes from the connection's most recent error, which is the
					// failed prepare or step.
					SetResultColor(System.Drawing.Color.Red);
					tabControl1.SelectTab(1);
					ResultText.AppendText(raw.sqlite3_errmsg(_db).utf8_to_string());

                    toolStripStatusLabel1.Text = "Query completed with an error";
                    
					// stop processing at first error
					break;
				}
				finally {
                    // finalize isn't needed if there's no statement (in which case we `continue`)
					if (st != null) {
                        // Any exception from reset is discarded so that finalize always runs and
                        // the statement handle is released.
                        try {
                            // reset can report the statement's last error again, so it is wrapped
                            // to keep finalize running.
                            raw.sqlite3_reset(st);
                        } catch (Exception) {
                            // KISS the exception away.
                        }

                        // finalize releases the statement handle, and every statement is released
                        // before the next prepare.
                        raw.sqlite3_finalize(st);
					}

					// This is in finally so the menus and buttons come back after an error, a
					// cancel or an empty statement.
					QueryRunning(false);
				}

				// A blank line pair separates each statement's output. The error path breaks out
				// before reaching it.
				ResultText.AppendText("\r\n\r\n");

				// Cancelling also skips every statement still left in the text.
				if (_cancelQueryResults)
				{
					// The flag stays set after the run ends. The next executeSQL clears it.
					break;
				}
			}

			ResultText.IsReadOnly = true;
		}

        /// <summary>
        /// The cancel controls are disabled at once, so a second click does nothing. The flag takes
        /// effect when the current step returns.
        /// </summary>
        private void CancelExecutingQuery()
        {
            cancelQueryMenuItem.Enabled = CancelQueryBtn.Enabled = false;
            toolStripStatusLabel1.Text = "Cancelling...";

            _cancelQueryResults = true;
        }

        private void ExecuteButton_Click(object sender, EventArgs e)
		{
			executeSQL();
		}

		private void viewSQLiteHelpToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Process.Start("http://www.sqlite.org/lang.html");
		}

		private void viewLanvadexHelpToolStripMenuItem_Click(object sender, EventArgs e)
		{
			MainFormNew.ShowHelp();
		}

        /// <summary>
        /// The sync dialog receives the open database path and the current _dbfile, and it is shown
        /// modally over this window.
        /// </summary>
        private void syncToolStripMenuItem_Click(object sender, EventArgs e)
        {
			var sync = new ClientTest.LanvadexDialogs.LanvadexSync(_openDbPath, _dbfile);

			sync.StartPosition = FormStartPosition.CenterParent;
            var dr = sync.ShowDialog(this);
			if (dr == System.Windows.Forms.DialogResult.OK)
			{
				// The synced file replaces _dbfile only when the dialog returns one. The next sync
				// then uses it.
				if (sync.SyncedDbFile is object)
				{
					// This happens only after an OK result with a file returned. Otherwise _dbfile
					// keeps its old value.
					_dbfile = sync.SyncedDbFile;
				}

				toolStripStatusLabel1.Text = "Sync completed";
			}
        }

        private void SyncButton_Click(object sender, EventArgs e)
        {
            syncToolStripMenuItem_Click(sender, e);
        }

        private void executeQueryToolStripMenuItem_Click(object sender, EventArgs e)
		{
			executeSQL();
		}

		/// <summary>
		/// The editor raises this whenever Modified flips, both on the first edit and when save or
		/// load clears it, so the title's star follows it.
		/// </summary>
		private void QueryText_ModifiedChanged(object sender, EventArgs e)
		{
			RefreshTitle();
		}

		private void newToolStripButton_Click(object sender, EventArgs e)
		{
			if (ConfirmIfUnsavedChanges())
			{
				NewQuery();
			}
		}

		private void openToolStripButton_Click(object sender, EventArgs e)
		{
			openQueryFileToolStripMenuItem_Click(sender, e);
		}

		private void saveToolStripButton_Click(object sender, EventArgs e)
		{
			saveQueryFileToolStripMenuItem_Click(sender, e);
		}

		private void cutToolStripButton_Click(object sender, EventArgs e)
		{
			QueryText.Clipboard.Cut();
		}

		private void copyToolStripButton_Click(object sender, EventArgs e)
		{
			QueryText.Clipboard.Copy();
		}

		private void pasteToolStripButton_Click(object sender, EventArgs e)
		{
			QueryText.Clipboard.Paste();
		}

		private void helpToolStripButton_Click(object sender, EventArgs e)
		{
			MainFormNew.ShowHelp();
		}

		private void NewQuery()
		{
			var newQueryText = "/**  This window is a test environment to experiment with SQLite and Lanvadex.\n" +
				"     A new window starts in an empty SQLite database in which the\n" +
				"     following SQLite PRAGMA statements have already been run:\n" +
				"        PRAGMA journal_mode=WAL;\n" +
				"        PRAGMA foreign_keys=ON;\n" +
				"        PRAGMA recursive_triggers=ON;\n" +
				"     For more information, see the Help menu.\n" +
				"\n" +
				"     Use the Sync button to sync your DBFile.   **/\t\t\t\n" +
				"\n";

            // The path is cleared before the text is set, so the title shows "*" in place of a
            // file name.
            _openSqlPath = null;
			QueryText.Text = newQueryText;
            // Modified is cleared so the starter text alone never triggers the unsaved-changes
            // prompt.
            QueryText.Modified = false;
			// The caret goes to the last line, below the comment block, and Select gives the
			// editor focus so typing starts there.
			QueryText.Caret.LineNumber = QueryText.Lines.Count;
			QueryText.Select();
		}

		private void undoToolStripMenuItem_Click(object sender, EventArgs e)
		{
			QueryText.UndoRedo.Undo();
		}

		private void redoToolStripMenuItem_Click(object sender, EventArgs e)
		{
			QueryText.UndoRedo.Redo();
		}

		private void cutToolStripMenuItem_Click(object sender, EventArgs e)
		{
			QueryText.Clipboard.Cut();
		}

		private void copyToolStripMenuItem_Click(object sender, EventArgs e)
		{
			QueryText.Clipboard.Copy();
		}

		private void pasteToolStripMenuItem_Click(object sender, EventArgs e)
		{
			QueryText.Clipboard.Paste();
		}

		private void newQueryFileToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (ConfirmIfUnsavedChanges())
			{
				NewQuery();
			}
		}

        private void cancelQueryMenuItem_Click(object sender, EventArgs e)
        {
            CancelExecutingQuery();
        }

        private void CancelQueryBtn_Click(object sender, EventArgs e)
        {
            CancelExecutingQuery();
        }

        private void recommendedSQLiteSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            MainFormNew.ShowHelp("client-test-window.html#manipulating-data-in-sqlite");
        }

        /// <summary>
        /// This holds designer components that Dispose releases along with the form.
        /// </summary>
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This builds the menus, toolbar, split panes and result tabs and wires their events. Load
        /// then replaces the fonts and, when settings allow, the splitter distance and selected
        /// tab.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ClientTestForm));
            this.menuStrip1 = new MenuStrip();
            this.fileToolStripMenuItem = new ToolStripMenuItem();
            this.newQueryFileToolStripMenuItem = new ToolStripMenuItem();
            this.openQueryFileToolStripMenuItem = new ToolStripMenuItem();
            this.saveQueryFileToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator4 = new ToolStripSeparator();
            this.openSQLiteDatabaseToolStripMenuItem = new ToolStripMenuItem();
            this.saveDatabaseAsToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator5 = new ToolStripSeparator();
            this.closeToolStripMenuItem = new ToolStripMenuItem();
            this.editToolStripMenuItem = new ToolStripMenuItem();
            this.undoToolStripMenuItem = new ToolStripMenuItem();
            this.redoToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator3 = new ToolStripSeparator();
            this.cutToolStripMenuItem = new ToolStripMenuItem();
            this.copyToolStripMenuItem = new ToolStripMenuItem();
            this.pasteToolStripMenuItem = new ToolStripMenuItem();
            this.databaseToolStripMenuItem = new ToolStripMenuItem();
            this.executeQueryToolStripMenuItem = new ToolStripMenuItem();
            this.syncToolStripMenuItem = new ToolStripMenuItem();
            this.cancelQueryMenuItem = new ToolStripMenuItem();
            this.helpToolStripMenuItem = new ToolStripMenuItem();
            this.recommendedSQLiteSettingsToolStripMenuItem = new ToolStripMenuItem();
            this.viewLanvadexHelpToolStripMenuItem = new ToolStripMenuItem();
            this.viewSQLiteHelpToolStripMenuItem = new ToolStripMenuItem();
            this.QueryText = new Scintilla();
            this.toolStrip1 = new ToolStrip();
            this.newToolStripButton = new ToolStripButton();
            this.openToolStripButton = new ToolStripButton();
            this.saveToolStripButton = new ToolStripButton();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.cutToolStripButton = new ToolStripButton();
            this.copyToolStripButton = new ToolStripButton();
            this.pasteToolStripButton = new ToolStripButton();
            this.toolStripSeparator = new ToolStripSeparator();
            this.ExecuteButton = new ToolStripButton();
            this.CancelQueryBtn = new ToolStripButton();
            this.SyncButton = new ToolStripButton();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.helpToolStripButton = new ToolStripButton();
            this.statusStrip1 = new StatusStrip();
            this.toolStripStatusLabel1 = new ToolStripStatusLabel();
            this.splitContainer1 = new SplitContainer();
            this.tabControl1 = new TabControl();
            this.tabPage1 = new TabPage();
            this.dataGridView1 = new DataGridView();
            this.tabPage2 = new TabPage();
            this.ResultText = new Scintilla();
            this.menuStrip1.SuspendLayout();
            ((ISupportInitialize)(this.QueryText)).BeginInit();
            this.toolStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            ((ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            ((ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.tabPage2.SuspendLayout();
            ((ISupportInitialize)(this.ResultText)).BeginInit();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.editToolStripMenuItem,
            this.databaseToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip1.Location = new Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new Size(764, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.newQueryFileToolStripMenuItem,
            this.openQueryFileToolStripMenuItem,
            this.saveQueryFileToolStripMenuItem,
            this.toolStripSeparator4,
            this.openSQLiteDatabaseToolStripMenuItem,
            this.saveDatabaseAsToolStripMenuItem,
            this.toolStripSeparator5,
            this.closeToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new Size(37, 20);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // newQueryFileToolStripMenuItem
            // 
            this.newQueryFileToolStripMenuItem.Name = "newQueryFileToolStripMenuItem";
            this.newQueryFileToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Control | Keys.N)));
            this.newQueryFileToolStripMenuItem.Size = new Size(275, 22);
            this.newQueryFileToolStripMenuItem.Text = "&New Query File";
            this.newQueryFileToolStripMenuItem.Click += new EventHandler(this.newQueryFileToolStripMenuItem_Click);
            // 
            // openQueryFileToolStripMenuItem
            // 
            this.openQueryFileToolStripMenuItem.Name = "openQueryFileToolStripMenuItem";
            this.openQueryFileToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Control | Keys.O)));
            this.openQueryFileToolStripMenuItem.Size = new Size(275, 22);
            this.openQueryFileToolStripMenuItem.Text = "&Open Query File...";
            this.openQueryFileToolStripMenuItem.Click += new EventHandler(this.openQueryFileToolStripMenuItem_Click);
            // 
            // saveQueryFileToolStripMenuItem
            // 
            this.saveQueryFileToolStripMenuItem.Name = "saveQueryFileToolStripMenuItem";
            this.saveQueryFileToolStripMenuItem.ShortcutKeys = ((Keys)((Keys.Control | Keys.S)));
            this.saveQueryFileToolStripMenuItem.Size = new Size(275, 22);
            this.saveQueryFileToolStripMenuItem.Text = "&Save Query File";
            this.saveQueryFileToolStripMenuItem.Click += new EventHandler(this.saveQueryFileToolStripMenuItem_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new Size(272, 6);
            // 
            // openSQLiteDatabaseToolStripMenuItem
            // 
            this.openSQLiteDatabaseToolStripMenuItem.Name = "openSQLiteDatabaseToolStripMenuItem";
            this.openSQLiteDatabaseToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.O)));
            this.openSQLiteDatabaseToolStripMenuItem.Size = new Size(275, 22);
            this.openSQLiteDatabaseToolStripMenuItem.Text = "Open SQLite &Database...";
            this.openSQLiteDatabaseToolStripMenuItem.Click += new EventHandler(this.openSQLiteDatabaseToolStripMenuItem_Click);
            // 
            // saveDatabaseAsToolStripMenuItem
            // 
            this.saveDatabaseAsToolStripMenuItem.Name = "saveDatabaseAsToolStripMenuItem";
            this.saveDatabaseAsToolStripMenuItem.ShortcutKeys = ((Keys)(((Keys.Control | Keys.Shift) | Keys.S)));
            this.saveDatabaseAsToolStripMenuItem.Size = new Size(275, 22);
            this.saveDatabaseAsToolStripMenuItem.Text = "Save Database &As...";
            this.saveDatabaseAsToolStripMenuItem.Click += new EventHandler(this.saveDatabaseAsToolStripMenuItem_Click);
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new Size(272, 6);
            // 
            // closeToolStripMenuItem
            // 
            this.closeToolStripMenuItem.Name = "closeToolStripMenuItem";
            this.closeToolStripMenuItem.ShortcutKeyDisplayString = "Alt+F4";
            this.closeToolStripMenuItem.Size = new Size(275, 22);
            this.closeToolStripMenuItem.Text = "E&xit";
            this.closeToolStripMenuItem.Click += new EventHandler(this.closeToolStripMenuItem_Click);
            // 
            // editToolStripMenuItem
            // 
            this.editToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.undoToolStripMenuItem,
            this.redoToolStripMenuItem,
            this.toolStripSeparator3,
            this.cutToolStripMenuItem,
            this.copyToolStripMenuItem,
            this.pasteToolStripMenuItem});
            this.editToolStripMenuItem.Name = "editToolStripMenuItem";
            this.editToolStripMenuItem.Size = new Size(39, 20);
            this.editToolStripMenuItem.Text = "&Edit";
            // 
            // undoToolStripMenuItem
            // 
            this.undoToolStripMenuItem.Name = "undoToolStripMenuItem";
            this.undoToolStripMenuItem.ShortcutKeyDisplayString = "Ctrl+Z";
            this.undoToolStripMenuItem.Size = new Size(144, 22);
            this.undoToolStripMenuItem.Text = "&Undo";
            this.undoToolStripMenuItem.Click += new EventHandler(this.undoToolStripMenuItem_Click);
            // 
            // redoToolStripMenuItem
            // 
            this.redoToolStripMenuItem.Name = "redoToolStripMenuItem";
            this.redoToolStripMenuItem.ShortcutKeyDisplayString = "Ctrl+Y";
            this.redoToolStripMenuItem.Size = new Size(144, 22);
            this.redoToolStripMenuItem.Text = "&Redo";
            this.redoToolStripMenuItem.Click += new EventHandler(this.redoToolStripMenuItem_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new Size(141, 6);
            // 
            // cutToolStripMenuItem
            // 
            this.cutToolStripMenuItem.Name = "cutToolStripMenuItem";
            this.cutToolStripMenuItem.ShortcutKeyDisplayString = "Ctrl+X";
            this.cutToolStripMenuItem.Size = new Size(144, 22);
            this.cutToolStripMenuItem.Text = "Cu&t";
            this.cutToolStripMenuItem.Click += new EventHandler(this.cutToolStripMenuItem_Click);
            // 
            // copyToolStripMenuItem
            // 
            this.copyToolStripMenuItem.Name = "copyToolStripMenuItem";
            this.copyToolStripMenuItem.ShortcutKeyDisplayString = "Ctrl+C";
            this.copyToolStripMenuItem.Size = new Size(144, 22);
            this.copyToolStripMenuItem.Text = "&Copy";
            this.copyToolStripMenuItem.Click += new EventHandler(this.copyToolStripMenuItem_Click);
            // 
            // pasteToolStripMenuItem
            // 
            this.pasteToolStripMenuItem.Name = "pasteToolStripMenuItem";
            this.pasteToolStripMenuItem.ShortcutKeyDisplayString = "Ctrl+V";
            this.pasteToolStripMenuItem.Size = new Size(144, 22);
            this.pasteToolStripMenuItem.Text = "&Paste";
            this.pasteToolStripMenuItem.Click += new EventHandler(this.pasteToolStripMenuItem_Click);
            // 
            // databaseToolStripMenuItem
            // 
            this.databaseToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.executeQueryToolStripMenuItem,
            this.syncToolStripMenuItem,
            this.cancelQueryMenuItem});
            this.databaseToolStripMenuItem.Name = "databaseToolStripMenuItem";
            this.databaseToolStripMenuItem.Size = new Size(67, 20);
            this.databaseToolStripMenuItem.Text = "&Database";
            // 
            // executeQueryToolStripMenuItem
            // 
            this.executeQueryToolStripMenuItem.Name = "executeQueryToolStripMenuItem";
            this.executeQueryToolStripMenuItem.ShortcutKeys = Keys.F5;
            this.executeQueryToolStripMenuItem.Size = new Size(258, 22);
            this.executeQueryToolStripMenuItem.Text = "E&xecute Query";
            this.executeQueryToolStripMenuItem.Click += new EventHandler(this.executeQueryToolStripMenuItem_Click);
            // 
            // syncToolStripMenuItem
            // 
            this.syncToolStripMenuItem.Name = "syncToolStripMenuItem";
            this.syncToolStripMenuItem.ShortcutKeys = Keys.F6;
            this.syncToolStripMenuItem.Size = new Size(258, 22);
            this.syncToolStripMenuItem.Text = "&Sync";
            this.syncToolStripMenuItem.Click += new EventHandler(this.syncToolStripMenuItem_Click);
            // 
            // cancelQueryMenuItem
            // 
            this.cancelQueryMenuItem.Name = "cancelQueryMenuItem";
            this.cancelQueryMenuItem.ShortcutKeyDisplayString = "Alt+Break";
            this.cancelQueryMenuItem.ShortcutKeys = ((Keys)((Keys.Alt | Keys.Pause)));
            this.cancelQueryMenuItem.Size = new Size(258, 22);
            this.cancelQueryMenuItem.Text = "Cancel Executing Query";
            this.cancelQueryMenuItem.Click += new EventHandler(this.cancelQueryMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.recommendedSQLiteSettingsToolStripMenuItem,
            this.viewLanvadexHelpToolStripMenuItem,
            this.viewSQLiteHelpToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new Size(44, 20);
            this.helpToolStripMenuItem.Text = "&Help";
            // 
            // recommendedSQLiteSettingsToolStripMenuItem
            // 
            this.recommendedSQLiteSettingsToolStripMenuItem.Name = "recommendedSQLiteSettingsToolStripMenuItem";
            this.recommendedSQLiteSettingsToolStripMenuItem.Size = new Size(237, 22);
            this.recommendedSQLiteSettingsToolStripMenuItem.Text = "Recommended SQLite Settings";
            this.recommendedSQLiteSettingsToolStripMenuItem.Click += new EventHandler(this.recommendedSQLiteSettingsToolStripMenuItem_Click);
            // 
            // viewLanvadexHelpToolStripMenuItem
            // 
            this.viewLanvadexHelpToolStripMenuItem.Name = "viewLanvadexHelpToolStripMenuItem";
            this.viewLanvadexHelpToolStripMenuItem.ShortcutKeys = Keys.F1;
            this.viewLanvadexHelpToolStripMenuItem.Size = new Size(237, 22);
            this.viewLanvadexHelpToolStripMenuItem.Text = "View &DRASANEX Manager Help";
            this.viewLanvadexHelpToolStripMenuItem.Click += new EventHandler(this.viewLanvadexHelpToolStripMenuItem_Click);
            // 
            // viewSQLiteHelpToolStripMenuItem
            // 
            this.viewSQLiteHelpToolStripMenuItem.Name = "viewSQLiteHelpToolStripMenuItem";
            this.viewSQLiteHelpToolStripMenuItem.Size = new Size(237, 22);
            this.viewSQLiteHelpToolStripMenuItem.Text = "View &SQLite Help";
            this.viewSQLiteHelpToolStripMenuItem.Click += new EventHandler(this.viewSQLiteHelpToolStripMenuItem_Click);
            // 
            // QueryText
            // 
            this.QueryText.ConfigurationManager.Language = "zumerosqlite";
            this.QueryText.Dock = DockStyle.Fill;
            this.QueryText.Font = new Font("Consolas", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.QueryText.Indentation.TabWidth = 4;
            this.QueryText.Lexing.Lexer = Lexer.MsSql;
            this.QueryText.Lexing.LexerName = "MsSql";
            this.QueryText.Lexing.LineCommentPrefix = "";
            this.QueryText.Lexing.StreamCommentPrefix = "";
            this.QueryText.Lexing.StreamCommentSufix = "";
            this.QueryText.Location = new Point(0, 0);
            this.QueryText.Margins.Margin1.Width = 0;
            this.QueryText.Margins.Margin2.Width = 16;
            this.QueryText.Name = "QueryText";
            this.QueryText.Scrolling.HorizontalWidth = 1;
            this.QueryText.Size = new Size(764, 228);
            this.QueryText.Styles.Bits = 8;
            this.QueryText.Styles.BraceBad.Size = 11F;
            this.QueryText.Styles.BraceLight.Size = 11F;
            this.QueryText.Styles.ControlChar.Size = 11F;
            this.QueryText.Styles.Default.BackColor = SystemColors.Window;
            this.QueryText.Styles.Default.Size = 11F;
            this.QueryText.Styles.IndentGuide.Size = 11F;
            this.QueryText.Styles.LastPredefined.Size = 11F;
            this.QueryText.Styles.LineNumber.Size = 11F;
            this.QueryText.Styles.Max.Size = 11F;
            this.QueryText.TabIndex = 1;
            this.QueryText.ModifiedChanged += new EventHandler(this.QueryText_ModifiedChanged);
            // 
            // toolStrip1
            // 
            this.toolStrip1.GripStyle = ToolStripGripStyle.Hidden;
            this.toolStrip1.Items.AddRange(new ToolStripItem[] {
            this.newToolStripButton,
            this.openToolStripButton,
            this.saveToolStripButton,
            this.toolStripSeparator2,
            this.cutToolStripButton,
            this.copyToolStripButton,
            this.pasteToolStripButton,
            this.toolStripSeparator,
            this.ExecuteButton,
            this.CancelQueryBtn,
            this.SyncButton,
            this.toolStripSeparator1,
            this.helpToolStripButton});
            this.toolStrip1.Location = new Point(0, 24);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new Size(764, 25);
            this.toolStrip1.TabIndex = 2;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // newToolStripButton
            // 
            this.newToolStripButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.newToolStripButton.Image = ((Image)(resources.GetObject("newToolStripButton.Image")));
            this.newToolStripButton.ImageTransparentColor = Color.Magenta;
            this.newToolStripButton.Name = "newToolStripButton";
            this.newToolStripButton.Size = new Size(23, 22);
            this.newToolStripButton.Text = "&New";
            this.newToolStripButton.ToolTipText = "New Query File (Ctrl+N)";
            this.newToolStripButton.Click += new EventHandler(this.newToolStripButton_Click);
            // 
            // openToolStripButton
            // 
            this.openToolStripButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.openToolStripButton.Image = ((Image)(resources.GetObject("openToolStripButton.Image")));
            this.openToolStripButton.ImageTransparentColor = Color.Magenta;
            this.openToolStripButton.Name = "openToolStripButton";
            this.openToolStripButton.Size = new Size(23, 22);
            this.openToolStripButton.Text = "&Open";
            this.openToolStripButton.ToolTipText = "Open Query File... (Ctrl+O)";
            this.openToolStripButton.Click += new EventHandler(this.openToolStripButton_Click);
            // 
            // saveToolStripButton
            // 
            this.saveToolStripButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.saveToolStripButton.Image = ((Image)(resources.GetObject("saveToolStripButton.Image")));
            this.saveToolStripButton.ImageTransparentColor = Color.Magenta;
            this.saveToolStripButton.Name = "saveToolStripButton";
            this.saveToolStripButton.Size = new Size(23, 22);
            this.saveToolStripButton.Text = "&Save";
            this.saveToolStripButton.ToolTipText = "Save Query File (Ctrl+S)";
            this.saveToolStripButton.Click += new EventHandler(this.saveToolStripButton_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new Size(6, 25);
            // 
            // cutToolStripButton
            // 
            this.cutToolStripButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.cutToolStripButton.Image = ((Image)(resources.GetObject("cutToolStripButton.Image")));
            this.cutToolStripButton.ImageTransparentColor = Color.Magenta;
            this.cutToolStripButton.Name = "cutToolStripButton";
            this.cutToolStripButton.Size = new Size(23, 22);
            this.cutToolStripButton.Text = "C&ut";
            this.cutToolStripButton.ToolTipText = "Cut (Ctrl-X)";
            this.cutToolStripButton.Click += new EventHandler(this.cutToolStripButton_Click);
            // 
            // copyToolStripButton
            // 
            this.copyToolStripButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.copyToolStripButton.Image = ((Image)(resources.GetObject("copyToolStripButton.Image")));
            this.copyToolStripButton.ImageTransparentColor = Color.Magenta;
            this.copyToolStripButton.Name = "copyToolStripButton";
            this.copyToolStripButton.Size = new Size(23, 22);
            this.copyToolStripButton.Text = "&Copy";
            this.copyToolStripButton.ToolTipText = "Copy (Ctrl+C)";
            this.copyToolStripButton.Click += new EventHandler(this.copyToolStripButton_Click);
            // 
            // pasteToolStripButton
            // 
            this.pasteToolStripButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.pasteToolStripButton.Image = ((Image)(resources.GetObject("pasteToolStripButton.Image")));
            this.pasteToolStripButton.ImageTransparentColor = Color.Magenta;
            this.pasteToolStripButton.Name = "pasteToolStripButton";
            this.pasteToolStripButton.Size = new Size(23, 22);
            this.pasteToolStripButton.Text = "&Paste";
            this.pasteToolStripButton.ToolTipText = "Paste (Ctrl+V)";
            this.pasteToolStripButton.Click += new EventHandler(this.pasteToolStripButton_Click);
            // 
            // toolStripSeparator
            // 
            this.toolStripSeparator.Name = "toolStripSeparator";
            this.toolStripSeparator.Size = new Size(6, 25);
            // 
            // ExecuteButton
            // 
            this.ExecuteButton.Image = ((Image)(resources.GetObject("ExecuteButton.Image")));
            this.ExecuteButton.ImageTransparentColor = Color.Black;
            this.ExecuteButton.Name = "ExecuteButton";
            this.ExecuteButton.Size = new Size(67, 22);
            this.ExecuteButton.Text = "Execute";
            this.ExecuteButton.ToolTipText = "Execute (F5)";
            this.ExecuteButton.Click += new EventHandler(this.ExecuteButton_Click);
            // 
            // CancelQueryBtn
            // 
            this.CancelQueryBtn.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.CancelQueryBtn.Image = Properties.Resources.stop;
            this.CancelQueryBtn.ImageTransparentColor = Color.Black;
            this.CancelQueryBtn.Name = "CancelQueryBtn";
            this.CancelQueryBtn.Size = new Size(23, 22);
            this.CancelQueryBtn.Text = "Cancel Executing Query";
            this.CancelQueryBtn.ToolTipText = "Cancel Executing Query (Alt+Break)";
            this.CancelQueryBtn.Click += new EventHandler(this.CancelQueryBtn_Click);
            // 
            // SyncButton
            // 
            this.SyncButton.Image = Properties.Resources.Sync;
            this.SyncButton.ImageTransparentColor = Color.Magenta;
            this.SyncButton.Name = "SyncButton";
            this.SyncButton.Size = new Size(52, 22);
            this.SyncButton.Text = "Sync";
            this.SyncButton.ToolTipText = "Sync (F6)";
            this.SyncButton.Click += new EventHandler(this.SyncButton_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(6, 25);
            // 
            // helpToolStripButton
            // 
            this.helpToolStripButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.helpToolStripButton.Image = ((Image)(resources.GetObject("helpToolStripButton.Image")));
            this.helpToolStripButton.ImageTransparentColor = Color.Magenta;
            this.helpToolStripButton.Name = "helpToolStripButton";
            this.helpToolStripButton.Size = new Size(23, 22);
            this.helpToolStripButton.Text = "He&lp";
            this.helpToolStripButton.ToolTipText = "View DRASANEX Manager Help (F1)";
            this.helpToolStripButton.Click += new EventHandler(this.helpToolStripButton_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new ToolStripItem[] {
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new Point(0, 520);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new Size(764, 22);
            this.statusStrip1.TabIndex = 3;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new Size(0, 17);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            this.splitContainer1.Location = new Point(0, 52);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.QueryText);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.tabControl1);
            this.splitContainer1.Size = new Size(764, 465);
            this.splitContainer1.SplitterDistance = 228;
            this.splitContainer1.TabIndex = 4;
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Dock = DockStyle.Fill;
            this.tabControl1.Location = new Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new Size(764, 233);
            this.tabControl1.TabIndex = 2;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.dataGridView1);
            this.tabPage1.Location = new Point(4, 24);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new Padding(3);
            this.tabPage1.Size = new Size(756, 205);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Results (Grid)";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.AllowUserToResizeRows = false;
            this.dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Dock = DockStyle.Fill;
            this.dataGridView1.Location = new Point(3, 3);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.SelectionMode = DataGridViewSelectionMode.CellSelect;
            this.dataGridView1.Size = new Size(750, 199);
            this.dataGridView1.TabIndex = 0;
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.ResultText);
            this.tabPage2.Location = new Point(4, 24);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new Padding(3);
            this.tabPage2.Size = new Size(756, 205);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Results (Text)";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // ResultText
            // 
            this.ResultText.ConfigurationManager.IsUserEnabled = false;
            this.ResultText.Dock = DockStyle.Fill;
            this.ResultText.DocumentNavigation.IsEnabled = false;
            this.ResultText.Font = new Font("Consolas", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.ResultText.Indentation.TabWidth = 4;
            this.ResultText.IsCustomPaintingEnabled = false;
            this.ResultText.IsReadOnly = true;
            this.ResultText.Lexing.Lexer = Lexer.Null;
            this.ResultText.Lexing.LexerName = "null";
            this.ResultText.Lexing.LineCommentPrefix = "";
            this.ResultText.Lexing.StreamCommentPrefix = "";
            this.ResultText.Lexing.StreamCommentSufix = "";
            this.ResultText.Location = new Point(3, 3);
            this.ResultText.Margins.Margin1.Width = 0;
            this.ResultText.MatchBraces = false;
            this.ResultText.Name = "ResultText";
            this.ResultText.Scrolling.HorizontalWidth = 1;
            this.ResultText.Size = new Size(750, 199);
            this.ResultText.Styles.Bits = 8;
            this.ResultText.Styles.BraceBad.Size = 11F;
            this.ResultText.Styles.BraceLight.Size = 11F;
            this.ResultText.Styles.ControlChar.Size = 11F;
            this.ResultText.Styles.Default.BackColor = SystemColors.Window;
            this.ResultText.Styles.Default.Size = 11F;
            this.ResultText.Styles.IndentGuide.Size = 11F;
            this.ResultText.Styles.LastPredefined.Size = 11F;
            this.ResultText.Styles.LineNumber.Size = 11F;
            this.ResultText.Styles.Max.Size = 11F;
            this.ResultText.TabIndex = 2;
            // 
            // ClientTestForm
            // 
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(764, 542);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.toolStrip1);
            this.Controls.Add(this.menuStrip1);
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.MinimumSize = new Size(550, 350);
            this.Name = "ClientTestForm";
            this.Text = "DRASANEX Test Client";
            this.FormClosing += new FormClosingEventHandler(this.ClientTestForm_FormClosing);
            this.Load += new EventHandler(this.ClientTestForm_Load);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            ((ISupportInitialize)(this.QueryText)).EndInit();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            ((ISupportInitialize)(this.dataGridView1)).EndInit();
            this.tabPage2.ResumeLayout(false);
            ((ISupportInitialize)(this.ResultText)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem openSQLiteDatabaseToolStripMenuItem;
        private ToolStripMenuItem closeToolStripMenuItem;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem viewSQLiteHelpToolStripMenuItem;
        private ToolStripMenuItem viewLanvadexHelpToolStripMenuItem;
        /// <summary>
        /// This is the editable SQL pane. executeSQL reads its text or selection, and its Modified
        /// flag drives the title and the unsaved-change prompts.
        /// </summary>
        private Scintilla QueryText;
        private ToolStripMenuItem saveDatabaseAsToolStripMenuItem;
        private ToolStrip toolStrip1;
        private ToolStripButton ExecuteButton;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private SplitContainer splitContainer1;
        private ToolStripMenuItem openQueryFileToolStripMenuItem;
        private ToolStripMenuItem saveQueryFileToolStripMenuItem;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private TabPage tabPage2;
        /// <summary>
        /// This grid is read-only to the user. executeSQL rebuilds its columns from each
        /// statement's first row and fills cells by index.
        /// </summary>
        private DataGridView dataGridView1;
        private ToolStripMenuItem databaseToolStripMenuItem;
        private ToolStripMenuItem syncToolStripMenuItem;
        private ToolStripButton SyncButton;
        private ToolStripMenuItem executeQueryToolStripMenuItem;
        private ToolStripButton newToolStripButton;
        private ToolStripButton openToolStripButton;
        private ToolStripButton saveToolStripButton;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton cutToolStripButton;
        private ToolStripButton copyToolStripButton;
        private ToolStripButton pasteToolStripButton;
        private ToolStripSeparator toolStripSeparator;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton helpToolStripButton;
        private ToolStripMenuItem editToolStripMenuItem;
        private ToolStripMenuItem undoToolStripMenuItem;
        private ToolStripMenuItem redoToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem cutToolStripMenuItem;
        private ToolStripMenuItem copyToolStripMenuItem;
        private ToolStripMenuItem pasteToolStripMenuItem;
        private ToolStripMenuItem newQueryFileToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripSeparator toolStripSeparator5;
        /// <summary>
        /// This is the text output pane. It stays read-only except during executeSQL, and
        /// SetResultColor recolours all of its text at once.
        /// </summary>
        private Scintilla ResultText;
        /// <summary>
        /// This menu item and CancelQueryBtn are always enabled or disabled together, by
        /// QueryRunning, CancelExecutingQuery and Load.
        /// </summary>
        private ToolStripMenuItem cancelQueryMenuItem;
        private ToolStripButton CancelQueryBtn;
        private ToolStripMenuItem recommendedSQLiteSettingsToolStripMenuItem;
    }
}
