// Stand-in for the ScintillaNET editor control, which no registry here serves. It holds only the
// members this program calls and does the editing on a RichTextBox. The settings that mean
// nothing to a RichTextBox (lexing, auto-complete, margins, ...) are kept as plain values.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ScintillaNET
{
	public enum Lexer
	{
		Null,
		MsSql,
	}

	public class Scintilla : Control, ISupportInitialize
	{
		readonly RichTextBox _box = new RichTextBox { Dock = DockStyle.Fill, AcceptsTab = true, WordWrap = false, DetectUrls = false, HideSelection = false };
		readonly Dictionary<Keys, Action> _bindings = new Dictionary<Keys, Action>();

		public Scintilla()
		{
			Controls.Add(_box);
			_box.ModifiedChanged += (s, e) => ModifiedChanged?.Invoke(this, e);
			Selection = new SelectionInfo(_box);
			UndoRedo = new UndoRedoCommands(_box);
			Clipboard = new ClipboardCommands(_box);
			Caret = new CaretInfo(_box);
			Lines = new LineCollection(_box);
			Scrolling = new ScrollingInfo(_box);
			Styles = new StyleCollection(_box);
			FindReplace = new FindReplaceDialog(_box);
			Commands = new CommandBindings(_bindings);
			ConfigurationManager = new Configuration(Lexing);
			_bindings[Keys.Control | Keys.F] = () => FindReplace.Show(0);
			_bindings[Keys.Control | Keys.H] = () => FindReplace.Show(1);
		}

		public event EventHandler ModifiedChanged;

		public override string Text
		{
			get { return _box.Text; }
			set { _box.Text = value; }
		}

		public bool Modified
		{
			get { return _box.Modified; }
			set { _box.Modified = value; }
		}

		public bool IsReadOnly
		{
			get { return _box.ReadOnly; }
			set { _box.ReadOnly = value; }
		}

		public void AppendText(string text)
		{
			_box.AppendText(text);
		}

		public new void Select()
		{
			_box.Select();
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (_bindings.TryGetValue(keyData, out Action action))
			{
				action();
				return true;
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}

		public void BeginInit() { }
		public void EndInit() { }

		public SelectionInfo Selection { get; }
		public UndoRedoCommands UndoRedo { get; }
		public ClipboardCommands Clipboard { get; }
		public CaretInfo Caret { get; }
		public LineCollection Lines { get; }
		public ScrollingInfo Scrolling { get; }
		public StyleCollection Styles { get; }
		public FindReplaceDialog FindReplace { get; }
		public CommandBindings Commands { get; }
		public Configuration ConfigurationManager { get; }
		public LexingSettings Lexing { get; } = new LexingSettings();
		public AutoCompleteSettings AutoComplete { get; } = new AutoCompleteSettings();
		public MarginCollection Margins { get; } = new MarginCollection();
		public IndentationSettings Indentation { get; } = new IndentationSettings();
		public NativeScintilla NativeInterface { get; } = new NativeScintilla();
		public DocumentNavigationSettings DocumentNavigation { get; } = new DocumentNavigationSettings();
		public bool MatchBraces { get; set; } = true;
		public bool IsCustomPaintingEnabled { get; set; } = true;
	}

	public class SelectionInfo
	{
		readonly RichTextBox _box;
		internal SelectionInfo(RichTextBox box) { _box = box; }

		public string Text
		{
			get { return _box.SelectedText; }
			set { _box.SelectedText = value; }
		}
	}

	public class UndoRedoCommands
	{
		readonly RichTextBox _box;
		internal UndoRedoCommands(RichTextBox box) { _box = box; }

		public void Undo() { _box.Undo(); }
		public void Redo() { _box.Redo(); }
		public void EmptyUndoBuffer() { _box.ClearUndo(); }
	}

	public class ClipboardCommands
	{
		readonly RichTextBox _box;
		internal ClipboardCommands(RichTextBox box) { _box = box; }

		public void Cut() { _box.Cut(); }
		public void Copy() { _box.Copy(); }
		public void Paste() { _box.Paste(); }
	}

	public class CaretInfo
	{
		readonly RichTextBox _box;
		internal CaretInfo(RichTextBox box) { _box = box; }

		/// <summary>
		/// Setting it moves the caret to the start of that line, or of the last line past the end.
		/// </summary>
		public int LineNumber
		{
			get { return _box.GetLineFromCharIndex(_box.SelectionStart); }
			set
			{
				int last = Math.Max(0, _box.Lines.Length - 1);
				int index = _box.GetFirstCharIndexFromLine(Math.Max(0, Math.Min(value, last)));
				_box.Select(index < 0 ? _box.TextLength : index, 0);
			}
		}
	}

	public class LineCollection
	{
		readonly RichTextBox _box;
		internal LineCollection(RichTextBox box) { _box = box; }

		public int Count { get { return _box.Lines.Length; } }
	}

	public class ScrollingInfo
	{
		readonly RichTextBox _box;
		internal ScrollingInfo(RichTextBox box) { _box = box; }

		public int HorizontalWidth { get; set; }

		/// <summary>
		/// Scrolls down by that many lines by moving the caret there.
		/// </summary>
		public void ScrollBy(int columns, int lines)
		{
			// In this stub the columns argument is ignored and only the caret's line moves, unlike
			// ScintillaNET, which also scrolls sideways by that many columns.
			int line = Math.Min(Math.Max(0, _box.Lines.Length - 1), Math.Max(0, _box.GetLineFromCharIndex(_box.SelectionStart) + lines));
			int index = _box.GetFirstCharIndexFromLine(line);
			_box.Select(index < 0 ? _box.TextLength : index, 0);
			_box.ScrollToCaret();
		}
	}

	public class Style
	{
		readonly RichTextBox _box;
		internal Style(RichTextBox box) { _box = box; }

		/// <summary>
		/// Size is a plain value in this stub and leaves the font unchanged, unlike ScintillaNET,
		/// where it sets the style's point size.
		/// </summary>
		public float Size { get; set; }

		public Font Font
		{
			get { return _box.Font; }
			set { _box.Font = value; }
		}

		public Color ForeColor
		{
			get { return _box.ForeColor; }
			set { _box.ForeColor = value; }
		}

		public Color BackColor
		{
			get { return _box.BackColor; }
			set { _box.BackColor = value; }
		}
	}

	/// <summary>
	/// A RichTextBox shows one font and colour, so every style sets those of the whole text.
	/// </summary>
	public class StyleCollection
	{
		readonly RichTextBox _box;
		internal StyleCollection(RichTextBox box)
		{
			_box = box;
			Default = new Style(box);
			BraceBad = new Style(box);
			BraceLight = new Style(box);
			ControlChar = new Style(box);
			IndentGuide = new Style(box);
			LastPredefined = new Style(box);
			LineNumber = new Style(box);
			Max = new Style(box);
		}

		public int Bits { get; set; }
		public Style this[int index] { get { return new Style(_box); } }
		public Style Default { get; }
		public Style BraceBad { get; }
		public Style BraceLight { get; }
		public Style ControlChar { get; }
		public Style IndentGuide { get; }
		public Style LastPredefined { get; }
		public Style LineNumber { get; }
		public Style Max { get; }
	}

	public class CommandBindings
	{
		readonly Dictionary<Keys, Action> _bindings;
		internal CommandBindings(Dictionary<Keys, Action> bindings) { _bindings = bindings; }

		public void RemoveBinding(Keys key, Keys modifiers)
		{
			_bindings.Remove(key | modifiers);
		}
	}

	/// <summary>
	/// The find window: a TabControl "tabAll" with a Find page and a Replace page.
	/// </summary>
	public class FindReplaceDialog
	{
		readonly RichTextBox _box;
		Form _window;
		TabControl _tabs;
		TextBox _find;
		TextBox _replace;

		internal FindReplaceDialog(RichTextBox box) { _box = box; }

		public Form Window
		{
			get
			{
				if (_window == null)
				{
					_window = new Form { Text = "Find and Replace", ClientSize = new Size(320, 110), FormBorderStyle = FormBorderStyle.FixedToolWindow, ShowInTaskbar = false };
					_window.FormClosing += (s, e) => { e.Cancel = true; _window.Hide(); };
					_tabs = new TabControl { Name = "tabAll", Dock = DockStyle.Fill };
					_find = new TextBox { Location = new Point(8, 10), Width = 200 };
					var findNext = new Button { Text = "Find Next", Location = new Point(215, 8) };
					findNext.Click += (s, e) => FindNext(_find.Text);
					var findPage = new TabPage("Find");
					findPage.Controls.AddRange(new Control[] { _find, findNext });
					_replace = new TextBox { Location = new Point(8, 10), Width = 200 };
					var replaceAll = new Button { Text = "Replace All", Location = new Point(215, 8) };
					replaceAll.Click += (s, e) => { if (_find.Text.Length > 0 && !_box.ReadOnly) _box.Text = _box.Text.Replace(_find.Text, _replace.Text); };
					var replacePage = new TabPage("Replace");
					replacePage.Controls.AddRange(new Control[] { _replace, replaceAll });
					_tabs.TabPages.AddRange(new[] { findPage, replacePage });
					_window.Controls.Add(_tabs);
				}
				return _window;
			}
		}

		internal void Show(int page)
		{
			var window = Window;
			if (page < _tabs.TabPages.Count) _tabs.SelectedIndex = page;
			if (!window.Visible) window.Show(_box.FindForm());
			window.Activate();
		}

		/// <summary>
		/// Selects the next match after the selection, wrapping to the start.
		/// </summary>
		void FindNext(string text)
		{
			if (text.Length == 0) return;
			int at = _box.Find(text, Math.Min(_box.TextLength, _box.SelectionStart + _box.SelectionLength), RichTextBoxFinds.None);
			if (at < 0) at = _box.Find(text, 0, RichTextBoxFinds.None);
			if (at >= 0) _box.ScrollToCaret();
		}
	}

	public class Configuration
	{
		readonly LexingSettings _lexing;
		internal Configuration(LexingSettings lexing) { _lexing = lexing; }

		public string CustomLocation { get; set; }
		public string Language { get; set; }
		public bool IsUserEnabled { get; set; } = true;

		/// <summary>
		/// Applies the language to the lexing settings.
		/// </summary>
		public void Configure()
		{
			// In this stub Configure only copies Language into LexerName, unlike ScintillaNET,
			// which loads that language's configuration and applies it to the editor.
			_lexing.LexerName = Language;
		}
	}

	public class LexingSettings
	{
		public Lexer Lexer { get; set; }
		public string LexerName { get; set; }
		public string LineCommentPrefix { get; set; }
		public string StreamCommentPrefix { get; set; }
		public string StreamCommentSufix { get; set; }
	}

	public class AutoCompleteSettings
	{
		public bool AutomaticLengthEntered { get; set; }
		public string StopCharacters { get; set; }
		public bool AutoHide { get; set; }
		public bool IsCaseSensitive { get; set; }
	}

	public class Margin
	{
		public int Width { get; set; }
	}

	public class MarginCollection
	{
		public Margin Margin1 { get; } = new Margin();
		public Margin Margin2 { get; } = new Margin();
	}

	public class IndentationSettings
	{
		public int TabWidth { get; set; }
	}

	public class DocumentNavigationSettings
	{
		public bool IsEnabled { get; set; } = true;
	}

	/// <summary>
	/// Messages to the native editor; a RichTextBox has none of its messages, so each is kept as
	/// the last value sent.
	/// </summary>
	public class NativeScintilla
	{
		readonly Dictionary<int, object> _sent = new Dictionary<int, object>();

		/// <summary>
		/// This stub records the value and returns 0 without sending anything, unlike ScintillaNET,
		/// which passes the message to the native editor and returns its result.
		/// </summary>
		public int SendMessageDirect(int message, bool value)
		{
			_sent[message] = value;
			return 0;
		}
	}
}
