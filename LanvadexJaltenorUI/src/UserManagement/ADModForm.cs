/*
 * Shows a dialog for adding or editing one Active Directory user or group and that object's
 * permissions. The constructor loads either user or group permissions from MyDatabase and binds
 * them to the property grid. Load fills the database-file label and the table dropdown, then
 * either shows the stored name or runs validation. Lookup, and any change to the name text, re-run
 * ValidateInput, which turns the OK button on or off. OK copies Priority into the permissions and
 * commits them under the current object name.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Lanvadex.JaltenorLib;
using ZPermissions = Lanvadex.JaltenorLib.DB.ZPermissions;
using ZACL = Lanvadex.JaltenorLib.DB.ZACL;
using Tulpep.ActiveDirectoryObjectPicker;
using System.Linq;

namespace Lanvadex.JaltenorUI.UserManagement
{
    /// <summary>
    /// The name text box is read-only, so its text changes only through code, in Load and in the
    /// lookup handler.
    /// </summary>
    public class ADModForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// The one permissions object for the whole dialog. Table switching, validation, lookup and
        /// commit all work on it.
        /// </summary>
        private readonly ZPermissions _permissions;
        private ActiveDirectoryAuthSource _authSource;
        /// <summary>
        /// Null while adding until a lookup succeeds. After a lookup it holds the full UPN for a
        /// user, or the plain name for a group. The existence checks and the commit use this value,
        /// not the text box.
        /// </summary>
        private string _objectName;
        /// <summary>
        /// Compared case-insensitively with the auth source domain in ValidateInput. When editing
        /// it starts as the auth source domain, so that check passes.
        /// </summary>
        private string _objectDomain;
        private int _priority;
        private bool _isGroup;
        /// <summary>
        /// Stays false until Load finishes, so the selection changes raised while the dropdown is
        /// being bound do not save in-memory state.
        /// </summary>
        private bool _loadDone;
        /// <summary>
        /// Fixed at construction. Only new records get the duplicate-name check.
        /// </summary>
        private bool _isNewRecord;

        private IContainer components;
        private Label ObjectNameLabel;
        private TextBox ObjectNameTextBox;
        private GroupBox groupBox1;
        private Label label9;
        private Label DbFileLabel;
        private Label label1;
        private ComboBox PreparedTblDropDown;
        private PropertyGrid PermissionsPropertyGrid;
        private Button CancelButton;
        private Button OkButton;
        private Button LookupButton;
        private Label ObjectNameErrorLabel;

        public ADModForm(ActiveDirectoryAuthSource authSource,
                         string objectName = null, bool isGroup = false)
        {
            InitializeComponent();
            // Replaces the "Prepared Table:" text set by InitializeComponent.
            label1.Text = "Synchronized Table:";

            _authSource = authSource;
            _objectName = objectName;
            if (objectName != null)
            {
                _objectDomain = _authSource.Domain;
            }
            // A null objectName means add mode.
            _isNewRecord = objectName == null;
            _isGroup = isGroup;

            if (!_isGroup)
                _permissions = MyDatabase.Instance.GetUserPermissions(_authSource, _objectName);
            else
                _permissions = MyDatabase.Instance.GetGroupPermissions(_authSource, _objectName);
            // From here on, property grid edits write straight into _permissions.
            PermissionsPropertyGrid.SelectedObject = _permissions;

            // Disable object name field if this is an edit
            ObjectNameTextBox.Enabled = (_objectName == null);

            // Disable lookup button is this is an edit
            LookupButton.Enabled = (_objectName == null);

            // Hide error label
            ObjectNameErrorLabel.Hide();

            // Set title
            if (!string.IsNullOrWhiteSpace(_objectName))
                Text = _isGroup ? $"Edit Group: {_objectName}" : $"Edit User: {_objectName}";
            else if (_isGroup)
                Text = "Add Group";
            else
                Text = "Add User";
        }

        /// <summary>
        /// Has no effect until OK copies it into the permissions.
        /// </summary>
        public int Priority
        {
            get => _priority;
            set => _priority = value;
        }

        #region Event handlers

        private void ADModForm_Load(object sender, EventArgs e)
        {
            // Set dbfile readonly text
            DbFileLabel.Text = _permissions.DbFile;

            PreparedTblDropDown.BeginUpdate();

            // An extra first row with a null object_id stands for "(Any)", meaning no specific
            // table. Selecting index 0 makes it the default.
            DataTable preparedTables = MyDatabase.Instance.GetPreparedTables(_permissions.DbFile);
            var row = preparedTables.NewRow();
            row["name"] = "(Any)";
            row["fullname"] = "(Any)";
            row["schemaname"] = "";
            row["object_id"] = DBNull.Value;
            preparedTables.Rows.InsertAt(row, 0);
            PreparedTblDropDown.DataSource = preparedTables;
            PreparedTblDropDown.DisplayMember = "fullname";
            // Binding and this selection raise SelectedIndexChanged while _loadDone is still
            // false.
            PreparedTblDropDown.SelectedIndex = 0;

            PreparedTblDropDown.EndUpdate();

            // If a username was returned, populate the textbox
            // Otherwise, this is a new user and they need to fill in a username still.
            if (_permissions.Who != null)
            {
                if (_isGroup)
                {
                    ObjectNameTextBox.Text = _permissions.Who;
                }
                else
                {
                    // A stored user name has the form name@domain, and only the part before '@' is
                    // shown.
                    string[] parts = _permissions.Who.Split('@');

                    ObjectNameTextBox.Text = parts[0];
                }
            }
            else
            {
                // In a new record the text is still empty, so this turns the OK button off until a
                // lookup fills the name.
                ValidateInput();
            }

            _loadDone = true;
        }

        private void PreparedTblDropDown_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_loadDone) // Don't save a value when dropdown is loaded the first time.
            {
                // As we change tables, save the current table's permissions in memory so the
                // user does not have to re-select the same permissions when switching between tables.
                _permissions.SaveStateInMemory();
            }

            // Show ExplicitPull property for database members.
            var attributes = TypeDescriptor.GetProperties(_permissions.GetType())["ExplicitPull"].Attributes[typeof(BrowsableAttribute)];
            var field = attributes.GetType().GetField("browsable", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (field != null)
                field.SetValue(attributes, PreparedTblDropDown.Text == "(Any)");

            // No ValueMember is set, so SelectedValue is the bound DataRowView row itself.
            DataRowView currentSelection = (DataRowView)PreparedTblDropDown.SelectedValue;
            if (currentSelection["object_id"] == DBNull.Value)
                _permissions.Table = null;
            else
                _permissions.Table = (int)currentSelection["object_id"];

            // Needed so the grid redraws with the changed Browsable flag and the new table's
            // values.
            PermissionsPropertyGrid.Refresh();   // Tell property grid to redraw itself
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            try
            {
                // save manager user permissions
                _permissions.Priority = _priority;
                // If this throws, the handler below sets DialogResult to None, so the dialog stays
                // open with the user's edits kept.
                _permissions.CommitToDB(_objectName, null);

                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception commitEx)
            {
                MessageBox.Show(
                    this,
                    "Unable to save changes:\n\n" + commitEx.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                this.DialogResult = DialogResult.None;
            }
        }

        /// <summary>
        /// Checks run in order and the first failure wins: empty text, a reserved name (only while
        /// adding), a domain that does not match the auth source, then an existing user or group.
        /// </summary>
        private void ValidateInput()
        {
            bool valid = true;

            // Clean text input
            var inputString = ObjectNameTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(inputString))
            {
                valid = false;
                ObjectNameTextBox.BackColor = Color.MistyRose;
            }
            else if (ObjectNameTextBox.Enabled && (String.Compare(inputString, "Anyone", true) == 0 ||
                               String.Compare(inputString, "Any Authenticated User", true) == 0))
            {
                valid = false;
                ObjectNameTextBox.BackColor = Color.MistyRose;
            }
            else if (String.Compare(_objectDomain, _authSource.Domain, true) != 0)
            {
                valid = false;
                ObjectNameErrorLabel.Text = _isGroup ? "Group domain does not match auth source" : "User domain does not match auth source";
                ObjectNameErrorLabel.Show();
                ObjectNameTextBox.BackColor = Color.MistyRose;
            }
            else if (!_isGroup)
            {
                // Only check if this is a new record.  Editing a record will always have an existing user.
                if (_isNewRecord &&
                   _permissions.UserExistsInDB(ZACL.UiToDbUsername(_objectName)))
                {
                    valid = false;
                    ObjectNameErrorLabel.Text = "User already exists";
                    ObjectNameErrorLabel.Show();
                    ObjectNameTextBox.BackColor = Color.MistyRose;
                }
                else
                {
                    ObjectNameErrorLabel.Hide();
                    ObjectNameTextBox.BackColor = SystemColors.Window;
                }
            }
            else // Group exists check
            {
                // Only check if this is a new record.  Editing a record will always have an existing group.
                if (_isNewRecord &&
                   _permissions.GroupExistsInDB(ZACL.UiToDbGroupname(_objectName)))
                {
                    valid = false;
                    ObjectNameErrorLabel.Text = "Group already exists";
                    ObjectNameErrorLabel.Show();
                    ObjectNameTextBox.BackColor = Color.MistyRose;
                }
                else
                {
                    ObjectNameErrorLabel.Hide();
                    ObjectNameTextBox.BackColor = SystemColors.Window;
                }
            }

            // The only place that enables or disables OK.
            OkButton.Enabled = valid;
        }
        #endregion

        private void LookupButton_Click(object sender, EventArgs e)
        {
            // Show AD Lookup Window
            DirectoryObjectPickerDialog picker = new DirectoryObjectPickerDialog
            {
                AllowedObjectTypes = _isGroup ? ObjectTypes.Groups : ObjectTypes.Users,
                DefaultObjectTypes = _isGroup ? ObjectTypes.Groups : ObjectTypes.Users,
                AllowedLocations = Locations.All,
                DefaultLocations = Locations.JoinedDomain,
                MultiSelect = false,
                ShowAdvancedView = true
            };

            // Requested so that FetchedAttributes[0] below holds the distinguished name.
            picker.AttributesToFetch.Add("distinguishedName");

            DialogResult result = DialogResult.Cancel;
            try
            {
                result = picker.ShowDialog();
            }
            catch (COMException)
            {
                // A COM failure while showing the picker is treated the same as the user
                // cancelling.
                result = DialogResult.Cancel;            // Eat the fucking exception!
            }

            if (result == DialogResult.OK)
            {
                // Parse UPN to get username & domain
                if (!string.IsNullOrEmpty(picker.SelectedObject.Upn))
                {
                    _objectName = picker.SelectedObject.Upn;
                    var parts = _objectName.Split('@');
                    // Setting the text raises TextChanged and validates while _objectDomain still
                    // holds its old value. The later ValidateInput call is the one that sees the
                    // new name and domain.
                    ObjectNameTextBox.Text = parts[0];
                    _objectDomain = parts[1];

                    // If we selected a user, then this is definitely not a group.
                    _permissions.IsGroup = _isGroup = false;
                }
                else
                {
                    // If the selected object is a group (and thus has no email), our UPN is empty.  
                    // In that case we want to take group name.
                    _objectName = picker.SelectedObject.Name;

                    // Parse the DN string that was returned from the AD picker to get the group's domain.
                    var fetchedAttrs = picker.SelectedObject.FetchedAttributes;
                    var distinguishedName = fetchedAttrs[0].ToString();
                    _objectDomain = ParseDN(distinguishedName);
                    ObjectNameTextBox.Text = _objectName;

                    // If we selected a group (and there was no email associated with the group), this is definitely a group.
                    _permissions.IsGroup = _isGroup = true;
                }

                // Final validation against the newly picked name, domain and kind.
                ValidateInput();
            }
        }

        private void ObjectNameTextBox_TextChanged(object sender, EventArgs e)
        {
            ValidateInput();
        }

        //
        // Parse an AD distinguished name string to get the domain from its DC parts
        //
        string ParseDN(string dn)
        {
            // For example, "CN=Staff,OU=Groups,DC=corp,DC=local" gives "corp.local". Parts whose
            // key is not exactly "DC" are skipped, and the match is case-sensitive.
            var parts = dn.Split(',');
            ArrayList domainParts = new ArrayList();
            foreach (var part in parts)
            {
                var keyValue = part.Split('=');
                var key = keyValue[0];

                if (key == "DC")
                {
                    domainParts.Add(keyValue[1]);
                }
            }

            // Returns an empty string when there are no DC parts, which then fails the domain
            // check in ValidateInput.
            return string.Join(".", domainParts.ToArray());
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the designer components container, then the base form resources.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the designer layout and wires the Load, TextChanged, SelectedIndexChanged and
        /// both Click handlers. CancelButton has DialogResult Cancel, so it closes the dialog
        /// without committing. OK has none, so its handler closes the dialog itself. AcceptButton
        /// makes Enter trigger OK.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ADModForm));
            ObjectNameLabel = new Label();
            ObjectNameTextBox = new TextBox();
            groupBox1 = new GroupBox();
            PermissionsPropertyGrid = new PropertyGrid();
            PreparedTblDropDown = new ComboBox();
            label1 = new Label();
            DbFileLabel = new Label();
            label9 = new Label();
            CancelButton = new Button();
            OkButton = new Button();
            LookupButton = new Button();
            ObjectNameErrorLabel = new Label();
            groupBox1.SuspendLayout();
            SuspendLayout();
            //
            // ObjectNameLabel
            //
            ObjectNameLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            ObjectNameLabel.AutoSize = true;
            ObjectNameLabel.Location = new Point(12, 9);
            ObjectNameLabel.Name = "ObjectNameLabel";
            ObjectNameLabel.Size = new Size(80, 15);
            ObjectNameLabel.TabIndex = 0;
            ObjectNameLabel.Text = "Object Name:";
            //
            // ObjectNameTextBox
            //
            ObjectNameTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            ObjectNameTextBox.Location = new Point(12, 27);
            ObjectNameTextBox.Name = "ObjectNameTextBox";
            ObjectNameTextBox.ReadOnly = true;
            ObjectNameTextBox.Size = new Size(264, 23);
            ObjectNameTextBox.TabIndex = 0;
            ObjectNameTextBox.TextChanged += ObjectNameTextBox_TextChanged;
            //
            // groupBox1
            //
            groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            groupBox1.Controls.Add(PermissionsPropertyGrid);
            groupBox1.Controls.Add(PreparedTblDropDown);
            groupBox1.Controls.Add(label1);
            groupBox1.Controls.Add(DbFileLabel);
            groupBox1.Controls.Add(label9);
            groupBox1.Location = new Point(12, 56);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(345, 258);
            groupBox1.TabIndex = 2;
            groupBox1.TabStop = false;
            groupBox1.Text = "Permissions";
            //
            // PermissionsPropertyGrid
            //
            PermissionsPropertyGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            PermissionsPropertyGrid.Location = new Point(7, 93);
            PermissionsPropertyGrid.Name = "PermissionsPropertyGrid";
            PermissionsPropertyGrid.Size = new Size(332, 156);
            PermissionsPropertyGrid.TabIndex = 1;
            PermissionsPropertyGrid.ToolbarVisible = false;
            //
            // PreparedTblDropDown
            //
            PreparedTblDropDown.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            PreparedTblDropDown.DropDownStyle = ComboBoxStyle.DropDownList;
            PreparedTblDropDown.FormattingEnabled = true;
            PreparedTblDropDown.Location = new Point(9, 63);
            PreparedTblDropDown.Name = "PreparedTblDropDown";
            PreparedTblDropDown.Size = new Size(330, 23);
            PreparedTblDropDown.TabIndex = 0;
            PreparedTblDropDown.SelectedIndexChanged += PreparedTblDropDown_SelectedIndexChanged;
            //
            // label1
            //
            label1.AutoSize = true;
            label1.Location = new Point(6, 44);
            label1.Name = "label1";
            label1.Size = new Size(88, 15);
            label1.TabIndex = 2;
            label1.Text = "Prepared Table:";
            //
            // DbFileLabel
            //
            DbFileLabel.AutoSize = true;
            DbFileLabel.Location = new Point(55, 19);
            DbFileLabel.Name = "DbFileLabel";
            DbFileLabel.Size = new Size(85, 15);
            DbFileLabel.TabIndex = 1;
            DbFileLabel.Text = "[DBFILENAME]";
            //
            // label9
            //
            label9.AutoSize = true;
            label9.Location = new Point(6, 19);
            label9.Name = "label9";
            label9.Size = new Size(43, 15);
            label9.TabIndex = 0;
            label9.Text = "DBFile:";
            //
            // CancelButton
            //
            CancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            CancelButton.DialogResult = DialogResult.Cancel;
            CancelButton.Location = new Point(282, 320);
            CancelButton.Name = "CancelButton";
            CancelButton.Size = new Size(75, 23);
            CancelButton.TabIndex = 3;
            CancelButton.Text = "Cancel";
            CancelButton.UseVisualStyleBackColor = true;
            //
            // OkButton
            //
            OkButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            OkButton.Location = new Point(201, 319);
            OkButton.Name = "OkButton";
            OkButton.Size = new Size(75, 23);
            OkButton.TabIndex = 2;
            OkButton.Text = "OK";
            OkButton.UseVisualStyleBackColor = true;
            OkButton.Click += OkButton_Click;
            //
            // LookupButton
            //
            LookupButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            LookupButton.Location = new Point(282, 26);
            LookupButton.Name = "LookupButton";
            LookupButton.Size = new Size(75, 23);
            LookupButton.TabIndex = 1;
            LookupButton.Text = "Lookup";
            LookupButton.UseVisualStyleBackColor = true;
            LookupButton.Click += LookupButton_Click;
            //
            // ObjectNameErrorLabel
            //
            ObjectNameErrorLabel.ForeColor = Color.Red;
            ObjectNameErrorLabel.Location = new Point(99, 9);
            ObjectNameErrorLabel.Name = "ObjectNameErrorLabel";
            ObjectNameErrorLabel.Size = new Size(252, 14);
            ObjectNameErrorLabel.TabIndex = 6;
            ObjectNameErrorLabel.Text = "Invalid";
            //
            // ADModForm
            //
            AcceptButton = OkButton;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(369, 354);
            Controls.Add(ObjectNameErrorLabel);
            Controls.Add(LookupButton);
            Controls.Add(OkButton);
            Controls.Add(CancelButton);
            Controls.Add(groupBox1);
            Controls.Add(ObjectNameTextBox);
            Controls.Add(ObjectNameLabel);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ADModForm";
            Text = "Modify User";
            Load += ADModForm_Load;
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
