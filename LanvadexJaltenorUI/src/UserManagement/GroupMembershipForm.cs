/*
 * Builds the member list for a group from the users of a database-backed auth source. Load reads
 * every row of the auth source's user table and checks each name found in the group permissions'
 * Members. OK then copies the checked names into Members and closes with DialogResult.OK. The form
 * writes nothing back to the group, so a caller has to read Members after ShowDialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Lanvadex.JaltenorLib;
using ZPermissions = Lanvadex.JaltenorLib.DB.ZPermissions;

namespace Lanvadex.JaltenorUI.UserManagement
{
    /// <summary>
    /// Lists every user in the auth source's user table with a checkbox, pre-checked for current
    /// group members. Members is filled only when OK is pressed.
    /// </summary>
    public class GroupMembershipForm : System.Windows.Forms.Form
    {
        private readonly ZPermissions _groupPermissions;
        private DatabaseAuthSource _authSource;
        /// <summary>
        /// Only ever appended to, and only in OkButton_Click, so it holds a single pass of checked
        /// names because the form closes right after.
        /// </summary>
        private List<string> _members;

        private IContainer components;
        private ListView GroupMemberListView;
        private Button CancelButton;
        private Button OkButton;
        private ColumnHeader userHeader;

        public GroupMembershipForm(DatabaseAuthSource authSource, ZPermissions groupPermissions)
        {
            InitializeComponent();
            _authSource = authSource;
            _groupPermissions = groupPermissions;

            _members = new List<string>();
        }

        /// <summary>
        /// Returns the form's own list rather than a copy.
        /// </summary>
        public List<string> Members => _members;

        private void GroupMembershipForm_Load(object sender, EventArgs e)
        {
            // Redrawing is suspended while items are added one at a time and resumes at EndUpdate.
            GroupMemberListView.BeginUpdate();

            var userTable = _authSource.UserDatabase.GetAllUsers(_authSource.UserTable);
            foreach (System.Data.DataRow tableRow in userTable.Rows)
            {
                // The first column of each row is taken as the username.
                var userName = tableRow[0].ToString();

                var item = new ListViewItem(userName);
                // A current member missing from the user table gets no item, so it is left out of
                // Members on OK.
                item.Checked = _groupPermissions.Members.IndexOf(item.Text) >= 0;
                GroupMemberListView.Items.Add(item);
            }

            GroupMemberListView.EndUpdate();
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // The list view sorts items ascending, so Members comes out in that order. Cancel
            // leaves Members empty.
            foreach (ListViewItem item in GroupMemberListView.Items)
            {
                if (item.Checked)
                    _members.Add(item.Text);
            }

            // Unlike CancelButton, OkButton has no DialogResult set in InitializeComponent, so the
            // result is set here.
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(GroupMembershipForm));
            GroupMemberListView = new ListView();
            userHeader = new ColumnHeader();
            CancelButton = new Button();
            OkButton = new Button();
            SuspendLayout();
            //
            // GroupMemberListView
            //
            GroupMemberListView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            GroupMemberListView.CheckBoxes = true;
            GroupMemberListView.Columns.AddRange(new ColumnHeader[] { userHeader });
            GroupMemberListView.FullRowSelect = true;
            GroupMemberListView.Location = new Point(13, 13);
            GroupMemberListView.Name = "GroupMemberListView";
            GroupMemberListView.Size = new Size(259, 192);
            GroupMemberListView.Sorting = SortOrder.Ascending;
            GroupMemberListView.TabIndex = 0;
            GroupMemberListView.UseCompatibleStateImageBehavior = false;
            GroupMemberListView.View = View.Details;
            //
            // userHeader
            //
            userHeader.Text = "Username";
            userHeader.Width = 254;
            //
            // CancelButton
            //
            CancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            CancelButton.DialogResult = DialogResult.Cancel;
            CancelButton.Location = new Point(196, 226);
            CancelButton.Name = "CancelButton";
            CancelButton.Size = new Size(75, 23);
            CancelButton.TabIndex = 2;
            CancelButton.Text = "Cancel";
            CancelButton.UseVisualStyleBackColor = true;
            //
            // OkButton
            //
            OkButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            OkButton.Location = new Point(115, 226);
            OkButton.Name = "OkButton";
            OkButton.Size = new Size(75, 23);
            OkButton.TabIndex = 1;
            OkButton.Text = "OK";
            OkButton.UseVisualStyleBackColor = true;
            OkButton.Click += OkButton_Click;
            //
            // GroupMembershipForm
            //
            AcceptButton = OkButton;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(284, 261);
            Controls.Add(OkButton);
            Controls.Add(CancelButton);
            Controls.Add(GroupMemberListView);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "GroupMembershipForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Group Members";
            Load += GroupMembershipForm_Load;
            ResumeLayout(false);
        }
    }
}
