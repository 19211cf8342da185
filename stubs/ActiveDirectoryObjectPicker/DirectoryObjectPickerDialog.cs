// Stand-in for the directory object picker of Tulpep.ActiveDirectoryObjectPicker, which no
// registry here serves and whose directory can't be had. It holds only the members this program
// sets and reads: a small dialog in which the user types the object instead of picking it from
// the directory.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;

namespace Tulpep.ActiveDirectoryObjectPicker
{
	[Flags]
	public enum ObjectTypes
	{
		None = 0,
		Users = 1,
		Groups = 2,
		All = Users | Groups,
	}

	[Flags]
	public enum Locations
	{
		None = 0,
		JoinedDomain = 1,
		All = JoinedDomain,
	}

	public class DirectoryObject
	{
		public DirectoryObject(string name, string upn, object[] fetchedAttributes)
		{
			Name = name;
			Upn = upn;
			FetchedAttributes = fetchedAttributes;
		}

		public string Name { get; }
		public string Upn { get; }
		public object[] FetchedAttributes { get; }
	}

	/// <summary>
	/// A user is typed as name@domain; a group as its name and distinguished name, which is
	/// returned as the first fetched attribute.
	/// </summary>
	public class DirectoryObjectPickerDialog : CommonDialog
	{
		public ObjectTypes AllowedObjectTypes { get; set; } = ObjectTypes.All;
		public ObjectTypes DefaultObjectTypes { get; set; } = ObjectTypes.All;
		public Locations AllowedLocations { get; set; } = Locations.All;
		public Locations DefaultLocations { get; set; } = Locations.None;
		public bool MultiSelect { get; set; }
		public bool ShowAdvancedView { get; set; }
		public Collection<string> AttributesToFetch { get; } = new Collection<string>();
		public DirectoryObject SelectedObject { get; private set; }

		public override void Reset()
		{
			SelectedObject = null;
		}

		protected override bool RunDialog(IntPtr hwndOwner)
		{
			bool group = DefaultObjectTypes == ObjectTypes.Groups;
			using (var form = new Form { Text = group ? "Select Group" : "Select User", FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new Size(360, 130), MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent })
			{
				var nameBox = new TextBox { Location = new Point(130, 12), Width = 215 };
				var dnBox = new TextBox { Location = new Point(130, 42), Width = 215, Visible = group };
				var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(190, 95) };
				var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(270, 95) };
				form.Controls.AddRange(new Control[] {
					new Label { Text = group ? "Group name:" : "User (name@domain):", Location = new Point(10, 15), AutoSize = true },
					new Label { Text = "Distinguished name:", Location = new Point(10, 45), AutoSize = true, Visible = group },
					nameBox, dnBox, ok, cancel });
				form.AcceptButton = ok;
				form.CancelButton = cancel;
				// A user needs its domain, a group its name.
				if (form.ShowDialog() != DialogResult.OK || nameBox.Text.Trim().Length == 0 || (!group && !nameBox.Text.Contains("@")))
				{
					return false;
				}
				string name = nameBox.Text.Trim();
				SelectedObject = group
					? new DirectoryObject(name, null, new object[] { dnBox.Text.Trim() })
					: new DirectoryObject(name.Split('@')[0], name, new object[] { "" });
				return true;
			}
		}
	}
}
