/*
 * Lets the user view, add and remove followed artists and publishing labels on two tabs, each tab
 * holding its own list view. Both lists are filled once from ApplicationLogic at construction;
 * after that, each button action asks the controller first and only then mirrors the change in the
 * visible list. _activeListView tracks the list on the selected tab and is what Add, Remove and
 * UpdateControls operate on. Tab switches, list selection changes and edits to the name box all
 * rerun UpdateControls, which keeps the Add and Remove buttons enabled only when they can act.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Core;

namespace LantaRel
{
    /// <summary>
    /// Edits the followed artists and labels. Each change goes to the controller first, and the
    /// list view changes only when that step reports success.
    /// </summary>
    public class WhoIFollowGUI : Form
    {
        /// <summary>
        /// The source of truth for what is followed. The duplicate checks and the membership checks
        /// query it on every add or remove.
        /// </summary>
        private readonly ApplicationLogic _applicationController;
        /// <summary>
        /// Always one of the two list views. UpdateActiveListView keeps it matching the selected
        /// tab.
        /// </summary>
        private ListView _activeListView;

        private IContainer components;
        private Button OkButton;
        private TableLayoutPanel MainLayoutPanel;
        private Panel ControlsPanel;
        private TextBox NameOfWhatToFollow;
        private TableLayoutPanel ControlsLayoutPanel;
        private Button RemoveButton;
        private Button AddButton;
        private TabControl FollowListsTabControl;
        private TabPage Artists;
        private ListView ArtistsFollowListView;
        private TabPage Labels;
        private ListView LabelsFollowListView;

        public WhoIFollowGUI(ApplicationLogic applicationController)
        {
            _applicationController = applicationController;
        
            InitializeComponent();

            // The list views are loaded only here. Later changes made to the controller outside
            // this form do not appear until the form is reopened.
            foreach (var artist in _applicationController.GetFollowedArtists())
            {
                ArtistsFollowListView.Items.Add(artist);
            }

            foreach (var label in _applicationController.GetFollowedPublishingLabels())
            {
                LabelsFollowListView.Items.Add(label);
            }
            
            // This must be set before UpdateControls, which reads it. Artists is tab 0, the tab
            // selected at start.
            _activeListView = ArtistsFollowListView;
            UpdateControls();
        }

        private void OkButtonClick(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Works out which list to add to from the selected tab's Name, asks the matching Follow
        /// helper, and appends the typed text to the active list only when that helper returns
        /// true.
        /// </summary>
        private void AddButtonClick(object sender, EventArgs e)
        {
            if (FollowNameIsValid(NameOfWhatToFollow.Text))
            {
                bool added = false;
                // Dispatch is by TabPage.Name, so the cases must match the names "Artists" and
                // "Labels" set in InitializeComponent. Any other name makes Add do nothing.
                switch (FollowListsTabControl.TabPages[FollowListsTabControl.SelectedIndex].Name)
                {
                    case "Artists":
                        added = FollowArtist(NameOfWhatToFollow.Text);
                        break;
                    case "Labels":
                        added = FollowLabel(NameOfWhatToFollow.Text);
                        break;
                }

                // On a duplicate the warning has already been shown, and the typed text stays in
                // the box.
                if (added)
                {
                    _activeListView.Items.Add(NameOfWhatToFollow.Text);
                    NameOfWhatToFollow.Text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Takes the selected item's text, asks for confirmation, and then calls the matching
        /// UnFollow helper for the selected tab. A No answer or a failed unfollow leaves the list
        /// unchanged.
        /// </summary>
        private void RemoveButtonClick(object sender, EventArgs e)
        {
            if (_activeListView.SelectedItems.Count > 0)
            {
                // MultiSelect is off, so at most one item is selected.
                var text = _activeListView.SelectedItems[0].Text;

                if (!string.IsNullOrEmpty(text))
                {
                    var resp = GUIHelper.ShowMessageAndGetResponse("Remove follow", "Are you sure you want to remove " + text,
                                                                   MessageType.Information, MessageButtons.YesNo);

                    if (resp == MessageResult.Yes)
                    {
                        bool removed = false;
                        switch (FollowListsTabControl.TabPages[FollowListsTabControl.SelectedIndex].Name)
                        {
                            case "Artists":
                                removed = UnFollowArtist(text);
                                break;
                            case "Labels":
                                removed = UnFollowLabel(text);
                                break;
                        }

                        if (removed)
                        {
                            // The item is taken from SelectedItems again rather than matched by
                            // text, so only the selected entry is removed, even if the list shows
                            // the same text twice.
                            _activeListView.Items.Remove(_activeListView.SelectedItems[0]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both list views share this handler, so a selection change in either one refreshes the
        /// Remove button.
        /// </summary>
        private void FollowListViewSelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateControls();
        }

        /// <summary>
        /// SelectedIndexChanged fires after the tab has already changed, while _activeListView
        /// still points at the previous tab's list. That is why the clear below affects the list
        /// being left.
        /// </summary>
        private void FollowListsTabControlSelectedIndexChanged(object sender, EventArgs e)
        {
            // The old list's selection is cleared before switching, or it would stay selected on
            // the hidden tab (HideSelection is false).
            _activeListView.SelectedItems.Clear();
            UpdateActiveListView();
            UpdateControls();
        }

        private void NameOfWhatToFollowTextChanged(object sender, EventArgs e)
        {
            UpdateControls();
        }

        private void NameOfWhatToFollowKeyUp(object sender, KeyEventArgs e)
        {
            // KeyValue 13 is the Enter key.
            if (e.KeyValue == 13)
            {
                // This calls the handler directly and bypasses AddButton.Enabled, so the validity
                // check inside AddButtonClick is the only guard here.
                AddButtonClick(null, null);
            }
        }

        /// <summary>
        /// Recomputes both button states from the current text and the active list. It must run
        /// after _activeListView is set.
        /// </summary>
        private void UpdateControls()
        {
            AddButton.Enabled = FollowNameIsValid(NameOfWhatToFollow.Text);
            // Remove stays disabled until an item in the visible tab's list is selected.
            RemoveButton.Enabled = (_activeListView.SelectedItems.Count > 0);
        }

        /// <summary>
        /// A tab whose Name matches neither case leaves _activeListView pointing at the previous
        /// list.
        /// </summary>
        private void UpdateActiveListView()
        {
            switch (FollowListsTabControl.TabPages[FollowListsTabControl.SelectedIndex].Name)
            {
                case "Artists":
                    _activeListView = ArtistsFollowListView;
                    break;
                case "Labels":
                    _activeListView = LabelsFollowListView;
                    break;
            }
        }

        /// <summary>
        /// Delegates to the controller's rule, so Add's enabled state and the check in
        /// AddButtonClick always use the same test.
        /// </summary>
        static private bool FollowNameIsValid(string followName)
        {
            return ApplicationLogic.FollowNameIsValid(followName);
        }

        /// <summary>
        /// Returns true only when the controller was asked to follow the name, which tells
        /// AddButtonClick whether to add a list entry. On a duplicate it warns the user and returns
        /// false.
        /// </summary>
        private bool FollowArtist(string artistName)
        {
            // Duplicates are checked against the controller's list, not against the list view.
            if (!_applicationController.GetFollowedArtists().Contains(artistName))
            {
                _applicationController.FollowArtist(artistName);
                return true;
            }
            else
            {
                GUIHelper.ShowMessage("Add follow", "You are already following that artist", MessageType.Warning,
                                      MessageButtons.OK);
                return false;
            }
        }

        private bool UnFollowArtist(string artistName)
        {
            // Membership is checked against the controller, so an item shown in the view that the
            // controller no longer has only raises a warning and stays listed.
            if (_applicationController.GetFollowedArtists().Contains(artistName))
            {
                _applicationController.UnFollowArtist(artistName);
                return true;
            }
            else
            {
                GUIHelper.ShowMessage("Remove follow", "You were not following that artist", MessageType.Warning,
                                      MessageButtons.OK);
                return false;
            }
        }

        /// <summary>
        /// Same pattern as FollowArtist, applied to the controller's publishing-label list.
        /// </summary>
        private bool FollowLabel(string labelName)
        {
            if (!_applicationController.GetFollowedPublishingLabels().Contains(labelName))
            {
                _applicationController.FollowPublishingLabel(labelName);
                return true;
            }
            else
            {
                GUIHelper.ShowMessage("Add follow", "You are already following that label", MessageType.Warning,
                                      MessageButtons.OK);
                return false;
            }
        }

        /// <summary>
        /// Same pattern as UnFollowArtist: the label is removed from the controller only if it is
        /// currently followed, and otherwise a warning is shown and false is returned.
        /// </summary>
        private bool UnFollowLabel(string labelName)
        {
            if (_applicationController.GetFollowedPublishingLabels().Contains(labelName))
            {
                _applicationController.UnFollowPublishingLabel(labelName);
                return true;
            }
            else
            {
                GUIHelper.ShowMessage("Remove follow", "You were not following that label", MessageType.Warning,
                                      MessageButtons.OK);
                return false;
            }
        }

        /// <summary>
        /// Disposes the designer's component container when one exists, then the form and its child
        /// controls through the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a three-row layout. The tab control fills the remaining height, a 72-pixel row
        /// holds the name box with the Remove and Add buttons, and a 30-pixel row holds Ok. The tab
        /// page Names "Artists" and "Labels" set here are the values that the switch statements
        /// dispatch on.
        /// </summary>
        private void InitializeComponent()
        {
            this.OkButton = new Button();
            this.MainLayoutPanel = new TableLayoutPanel();
            this.ControlsPanel = new Panel();
            this.ControlsLayoutPanel = new TableLayoutPanel();
            this.NameOfWhatToFollow = new TextBox();
            this.RemoveButton = new Button();
            this.AddButton = new Button();
            this.FollowListsTabControl = new TabControl();
            this.Artists = new TabPage();
            this.ArtistsFollowListView = new ListView();
            this.Labels = new TabPage();
            this.LabelsFollowListView = new ListView();
            this.MainLayoutPanel.SuspendLayout();
            this.ControlsPanel.SuspendLayout();
            this.ControlsLayoutPanel.SuspendLayout();
            this.FollowListsTabControl.SuspendLayout();
            this.Artists.SuspendLayout();
            this.Labels.SuspendLayout();
            this.SuspendLayout();
            // 
            // OkButton
            // 
            this.OkButton.Anchor = AnchorStyles.Right;
            this.OkButton.Location = new Point(223, 402);
            this.OkButton.Name = "OkButton";
            this.OkButton.Size = new Size(75, 23);
            this.OkButton.TabIndex = 0;
            this.OkButton.Text = "Ok";
            this.OkButton.UseVisualStyleBackColor = true;
            this.OkButton.Click += new EventHandler(this.OkButtonClick);
            // 
            // MainLayoutPanel
            // 
            this.MainLayoutPanel.ColumnCount = 1;
            this.MainLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.MainLayoutPanel.Controls.Add(this.OkButton, 0, 2);
            this.MainLayoutPanel.Controls.Add(this.ControlsPanel, 0, 1);
            this.MainLayoutPanel.Controls.Add(this.FollowListsTabControl, 0, 0);
            this.MainLayoutPanel.Dock = DockStyle.Fill;
            this.MainLayoutPanel.Location = new Point(0, 0);
            this.MainLayoutPanel.Margin = new Padding(10);
            this.MainLayoutPanel.Name = "MainLayoutPanel";
            this.MainLayoutPanel.RowCount = 3;
            this.MainLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.MainLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));
            this.MainLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            this.MainLayoutPanel.Size = new Size(301, 429);
            this.MainLayoutPanel.TabIndex = 1;
            // 
            // ControlsPanel
            // 
            this.ControlsPanel.BorderStyle = BorderStyle.FixedSingle;
            this.ControlsPanel.Controls.Add(this.ControlsLayoutPanel);
            this.ControlsPanel.Dock = DockStyle.Fill;
            this.ControlsPanel.Location = new Point(3, 330);
            this.ControlsPanel.Name = "ControlsPanel";
            this.ControlsPanel.Size = new Size(295, 66);
            this.ControlsPanel.TabIndex = 1;
            // 
            // ControlsLayoutPanel
            // 
            this.ControlsLayoutPanel.ColumnCount = 2;
            this.ControlsLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.ControlsLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70F));
            this.ControlsLayoutPanel.Controls.Add(this.NameOfWhatToFollow, 0, 1);
            this.ControlsLayoutPanel.Controls.Add(this.RemoveButton, 1, 0);
            this.ControlsLayoutPanel.Controls.Add(this.AddButton, 1, 1);
            this.ControlsLayoutPanel.Dock = DockStyle.Fill;
            this.ControlsLayoutPanel.Location = new Point(0, 0);
            this.ControlsLayoutPanel.Name = "ControlsLayoutPanel";
            this.ControlsLayoutPanel.RowCount = 2;
            this.ControlsLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            this.ControlsLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            this.ControlsLayoutPanel.Size = new Size(293, 64);
            this.ControlsLayoutPanel.TabIndex = 1;
            // 
            // NameOfWhatToFollow
            // 
            this.NameOfWhatToFollow.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            this.NameOfWhatToFollow.Location = new Point(3, 38);
            this.NameOfWhatToFollow.Name = "NameOfWhatToFollow";
            this.NameOfWhatToFollow.Size = new Size(217, 20);
            this.NameOfWhatToFollow.TabIndex = 0;
            this.NameOfWhatToFollow.TextChanged += new EventHandler(this.NameOfWhatToFollowTextChanged);
            this.NameOfWhatToFollow.KeyUp += new KeyEventHandler(this.NameOfWhatToFollowKeyUp);
            // 
            // RemoveButton
            // 
            this.RemoveButton.Anchor = AnchorStyles.Right;
            this.RemoveButton.Location = new Point(230, 6);
            this.RemoveButton.Name = "RemoveButton";
            this.RemoveButton.Size = new Size(60, 20);
            this.RemoveButton.TabIndex = 1;
            this.RemoveButton.Text = "Remove";
            this.RemoveButton.UseVisualStyleBackColor = true;
            this.RemoveButton.Click += new EventHandler(this.RemoveButtonClick);
            // 
            // AddButton
            // 
            this.AddButton.Anchor = AnchorStyles.Right;
            this.AddButton.Location = new Point(230, 38);
            this.AddButton.Name = "AddButton";
            this.AddButton.Size = new Size(60, 20);
            this.AddButton.TabIndex = 2;
            this.AddButton.Text = "Add";
            this.AddButton.UseVisualStyleBackColor = true;
            this.AddButton.Click += new EventHandler(this.AddButtonClick);
            // 
            // FollowListsTabControl
            // 
            this.FollowListsTabControl.Controls.Add(this.Artists);
            this.FollowListsTabControl.Controls.Add(this.Labels);
            this.FollowListsTabControl.Dock = DockStyle.Fill;
            this.FollowListsTabControl.Location = new Point(3, 3);
            this.FollowListsTabControl.Name = "FollowListsTabControl";
            this.FollowListsTabControl.SelectedIndex = 0;
            this.FollowListsTabControl.Size = new Size(295, 321);
            this.FollowListsTabControl.TabIndex = 2;
            this.FollowListsTabControl.SelectedIndexChanged += new EventHandler(this.FollowListsTabControlSelectedIndexChanged);
            // 
            // Artists
            // 
            this.Artists.Controls.Add(this.ArtistsFollowListView);
            this.Artists.Location = new Point(4, 22);
            this.Artists.Name = "Artists";
            this.Artists.Padding = new Padding(3);
            this.Artists.Size = new Size(287, 295);
            this.Artists.TabIndex = 0;
            this.Artists.Text = "Artists";
            this.Artists.UseVisualStyleBackColor = true;
            // 
            // ArtistsFollowListView
            // 
            this.ArtistsFollowListView.Dock = DockStyle.Fill;
            this.ArtistsFollowListView.HideSelection = false;
            this.ArtistsFollowListView.Location = new Point(3, 3);
            this.ArtistsFollowListView.MultiSelect = false;
            this.ArtistsFollowListView.Name = "ArtistsFollowListView";
            this.ArtistsFollowListView.Size = new Size(281, 289);
            this.ArtistsFollowListView.TabIndex = 0;
            this.ArtistsFollowListView.UseCompatibleStateImageBehavior = false;
            this.ArtistsFollowListView.View = View.List;
            this.ArtistsFollowListView.SelectedIndexChanged += new EventHandler(this.FollowListViewSelectedIndexChanged);
            // 
            // Labels
            // 
            this.Labels.Controls.Add(this.LabelsFollowListView);
            this.Labels.Location = new Point(4, 22);
            this.Labels.Name = "Labels";
            this.Labels.Padding = new Padding(3);
            this.Labels.Size = new Size(287, 295);
            this.Labels.TabIndex = 1;
            this.Labels.Text = "Labels";
            this.Labels.UseVisualStyleBackColor = true;
            // 
            // LabelsFollowListView
            // 
            this.LabelsFollowListView.Dock = DockStyle.Fill;
            this.LabelsFollowListView.HideSelection = false;
            this.LabelsFollowListView.Location = new Point(3, 3);
            this.LabelsFollowListView.MultiSelect = false;
            this.LabelsFollowListView.Name = "LabelsFollowListView";
            this.LabelsFollowListView.Size = new Size(281, 289);
            this.LabelsFollowListView.TabIndex = 0;
            this.LabelsFollowListView.UseCompatibleStateImageBehavior = false;
            this.LabelsFollowListView.View = View.List;
            this.LabelsFollowListView.SelectedIndexChanged += new EventHandler(this.FollowListViewSelectedIndexChanged);
            // 
            // WhoIFollowGUI
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(301, 429);
            this.Controls.Add(this.MainLayoutPanel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WhoIFollowGUI";
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Who I Follow";
            this.MainLayoutPanel.ResumeLayout(false);
            this.ControlsPanel.ResumeLayout(false);
            this.ControlsLayoutPanel.ResumeLayout(false);
            this.ControlsLayoutPanel.PerformLayout();
            this.FollowListsTabControl.ResumeLayout(false);
            this.Artists.ResumeLayout(false);
            this.Labels.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
