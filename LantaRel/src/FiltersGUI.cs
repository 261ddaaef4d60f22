/*
 * Shows the application's filters in four tabs (artist, remixer, label, genre), each with a list
 * of action, match type and value, and lets the user edit them. On load, each filter from the
 * application logic is cloned once into every tab whose key it has. Add, Replace and Remove change
 * only those clones and the list in _activeListView, and UpdateControls runs again after each
 * change to set which buttons are enabled. OK gathers the filters from every row and passes them
 * to RebuildFilters. Cancel closes without touching the application's filters.
 */
namespace LantaRel
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    using APICommon.Common;

    using Core;

    /// <summary>
    /// InitializeComponent makes this a fixed-size dialog, centred on its parent, with no minimize
    /// or maximize box, no icon and no taskbar entry.
    /// </summary>
    public class FiltersGUI : Form
    {
        /// <summary>
        /// Set once in the constructor. GetFilters supplies the rows on load, and RebuildFilters
        /// receives the edited set on OK.
        /// </summary>
        private readonly ApplicationLogic _applicationController;

        /// <summary>
        /// The list on the selected tab. Add, Replace, Remove and the selection handler all work on
        /// this list only, never on the sender.
        /// </summary>
        private ListView _activeListView;

        private IContainer components;

        private TabControl FilterTabsContainer;

        private TabPage ArtistTab;

        private TabPage RemixerTab;

        private TabPage LabelTab;

        private TabPage GenreTab;

        private Panel panel1;

        private Label label2;

        private Label label1;

        private Button RemoveButton;

        private Button ReplaceButton;

        private Button AddButton;

        /// <summary>
        /// Holds "contains", "is only" or empty. The text is stored unchanged as the filter's match
        /// type.
        /// </summary>
        private ComboBox TypeComboBox;

        private TextBox ValueEditBox;

        private Button OkButton;

        private Button FiltersCancelButton;

        private ListView ArtistListView;

        private ColumnHeader columnHeader7;

        private ColumnHeader columnHeader8;

        private ListView RemixerListView;

        private ColumnHeader columnHeader1;

        private ColumnHeader columnHeader2;

        private ListView LabelListView;

        private ColumnHeader columnHeader3;

        private ColumnHeader columnHeader4;

        private ListView GenreListView;

        private ColumnHeader columnHeader5;

        private ColumnHeader columnHeader6;

        private ColumnHeader columnHeader9;

        private ColumnHeader columnHeader10;

        private ColumnHeader columnHeader11;

        private ColumnHeader columnHeader12;

        /// <summary>
        /// Holds "Ignore", "Follow" or empty. The two conversion helpers map it to and from the
        /// filter's action string.
        /// </summary>
        private ComboBox ActionComboBox;

        private Label label3;

        /// <summary>
        /// Load has not fired yet, so every list is still empty here. UpdateControls therefore sees
        /// no selection and disables Replace and Remove.
        /// </summary>
        public FiltersGUI(ApplicationLogic applicationController)
        {
            this.InitializeComponent();
            // A width of -2 sizes the last "Value" column to fill the rest of the list, so it
            // spans the view whatever the designer width.
            this.ArtistListView.Columns[2].Width = -2;
            this.RemixerListView.Columns[2].Width = -2;
            this.LabelListView.Columns[2].Width = -2;
            this.GenreListView.Columns[2].Width = -2;

            this._applicationController = applicationController;

            // This must run before UpdateControls, which reads _activeListView and would throw on
            // null.
            this.UpdateActiveListView();
            this.UpdateControls();
            // OK stays disabled until an add, replace or remove, so confirming an unchanged dialog
            // never rebuilds the filters.
            this.OkButton.Enabled = false;
        }

        /// <summary>
        /// The designer sets SelectedIndex to 0, so the first call from the constructor picks the
        /// artist list.
        /// </summary>
        private void UpdateActiveListView()
        {
            // This matches on the tab's Name, so renaming a tab page breaks it. An unmatched name
            // leaves the previous list active.
            switch (this.FilterTabsContainer.TabPages[this.FilterTabsContainer.SelectedIndex].Name)
            {
                case "ArtistTab":
                    this._activeListView = this.ArtistListView;
                    break;
                case "RemixerTab":
                    this._activeListView = this.RemixerListView;
                    break;
                case "LabelTab":
                    this._activeListView = this.LabelListView;
                    break;
                case "GenreTab":
                    this._activeListView = this.GenreListView;
                    break;
            }
        }

        /// <summary>
        /// Nothing is written back, and every edit was made on a clone, so closing discards all
        /// changes.
        /// </summary>
        private void FiltersCancelButtonClick(object sender, EventArgs e)
        {
            this.Close();
        }

        private void OkButtonClick(object sender, EventArgs e)
        {
            // The saved set is rebuilt from the rows' Tags in tab order (artist, remixer, label,
            // genre) and replaces the application's filters wholesale.
            var filters = new List<DLL_Filter>();

            foreach (ListViewItem item in this.ArtistListView.Items)
            {
                filters.Add(item.Tag as DLL_Filter);
            }

            foreach (ListViewItem item in this.RemixerListView.Items)
            {
                filters.Add(item.Tag as DLL_Filter);
            }

            foreach (ListViewItem item in this.LabelListView.Items)
            {
                filters.Add(item.Tag as DLL_Filter);
            }

            foreach (ListViewItem item in this.GenreListView.Items)
            {
                filters.Add(item.Tag as DLL_Filter);
            }

            // The form closes only after RebuildFilters returns. If that call throws, the dialog
            // stays open.
            this._applicationController.RebuildFilters(filters);
            this.Close();
        }

        /// <summary>
        /// Because OK collects every row, a filter listed on both the artist and genre tabs goes
        /// back as two separate filter objects.
        /// </summary>
        private void FiltersWindowLoad(object sender, EventArgs e)
        {
            foreach (DLL_Filter filter in this._applicationController.GetFilters())
            {
                if (filter.HasKey("Artist"))
                {
                    // Each list gets its own clone, so edits mutate only the copies and Cancel
                    // discards them. A filter with several keys appears on each matching tab.
                    this.PopulateFilterList(this.ArtistListView, ObjectCopier.Clone(filter));
                }

                if (filter.HasKey("Remixer"))
                {
                    this.PopulateFilterList(this.RemixerListView, ObjectCopier.Clone(filter));
                }

                if (filter.HasKey("Label"))
                {
                    this.PopulateFilterList(this.LabelListView, ObjectCopier.Clone(filter));
                }

                if (filter.HasKey("Genre"))
                {
                    this.PopulateFilterList(this.GenreListView, ObjectCopier.Clone(filter));
                }
            }
        }

        /// <summary>
        /// Appends at the end, so the rows on each tab keep the order returned by GetFilters.
        /// </summary>
        private void PopulateFilterList(ListView listToPopulate, DLL_Filter filterToAdd)
        {
            listToPopulate.Items.Add(this.CreateUIFilterItem(filterToAdd));
        }

        /// <summary>
        /// The three cells match the column headers: friendly action, match type, value. For
        /// example, a filter with action "Exclude", type "contains" and value "x" shows as Ignore |
        /// contains | x.
        /// </summary>
        private ListViewItem CreateUIFilterItem(DLL_Filter filter)
        {
            var newItem =
                new ListViewItem(this.GetUserFriendlyActionString(filter.GetActionString()))
                    {
                        // Sub-items keep their own styling. Tag carries the filter object that OK
                        // later collects.
                        UseItemStyleForSubItems = false,
                        Tag = filter
                    };
            newItem.SubItems.Add(filter.GetFilterType());
            newItem.SubItems.Add(filter.GetValue());
            return newItem;
        }

        /// <summary>
        /// Example: with Action "Follow", Type "contains" and Value "" the check fails and Add is
        /// disabled. Typing one character into Value fires TextChanged, which comes back here and
        /// enables Add.
        /// </summary>
        private void UpdateControls()
        {
            // Add needs all three fields filled. The combo boxes are drop-down lists, so only
            // their items or an empty reset reach here.
            if (!this.ActionComboBox.Text.Equals("") && !this.TypeComboBox.Text.Equals("") && !this.ValueEditBox.Text.Equals(""))
            {
                this.AddButton.Enabled = true;
            }
            else
            {
                this.AddButton.Enabled = false;
            }

            this.ReplaceButton.Enabled = this._activeListView.SelectedItems.Count > 0;
            this.RemoveButton.Enabled = this._activeListView.SelectedItems.Count > 0;
        }

        /// <summary>
        /// Compares with the enum member's name. "Exclude" becomes "Ignore", and "Include" or any
        /// other string becomes "Follow".
        /// </summary>
        private string GetUserFriendlyActionString(string actionString)
        {
            // Any action other than exclude shows as "Follow".
            return actionString.Equals(FilterMode.Exclude.ToString()) ? "Ignore" : "Follow";
        }

        /// <summary>
        /// The inverse of GetUserFriendlyActionString for the two combo items: "Ignore" gives
        /// "Exclude" and "Follow" gives "Include".
        /// </summary>
        private string ConvertFromUserFriendlyActionString(string ufActionString)
        {
            // Anything but "Ignore", including an empty string, becomes "Include".
            return ufActionString.Equals("Ignore") ? "Exclude" : "Include";
        }

        /// <summary>
        /// All four lists share this handler. Because it reads _activeListView, it acts on the
        /// visible tab whichever list raised the event.
        /// </summary>
        private void ListViewSelectedIndexChanged(object sender, EventArgs e)
        {
            // MultiSelect is off on every list, so the first selected item is the only one.
            if (this._activeListView.SelectedItems.Count > 0)
            {
                var selectedFilter = this._activeListView.SelectedItems[0].Tag as DLL_Filter;
                if (selectedFilter != null)
                {
                    // Loading the selected row into the fields gets them ready for Replace.
                    // Setting the combo texts can itself raise their change handlers, and the call
                    // at the end refreshes the buttons either way.
                    this.ValueEditBox.Text = selectedFilter.GetValue();
                    this.TypeComboBox.Text = selectedFilter.GetFilterType();
                    this.ActionComboBox.Text = this.GetUserFriendlyActionString(selectedFilter.GetActionString());
                }
            }
            else
            {
                this.ValueEditBox.Text = "";
                this.TypeComboBox.Text = "";
                this.ActionComboBox.Text = "";
            }

            this.UpdateControls();
        }

        /// <summary>
        /// Without the UpdateActiveListView call, later Add, Replace and Remove clicks would act on
        /// the previous tab's list.
        /// </summary>
        private void FilterTabsContainerSelectedIndexChanged(object sender, EventArgs e)
        {
            this.UpdateActiveListView();
            // Clearing the selection on the newly shown list raises its SelectedIndexChanged if a
            // row was selected, which empties the edit fields.
            this._activeListView.SelectedItems.Clear();
            this.UpdateControls();
        }

        private void RemoveButtonClick(object sender, EventArgs e)
        {
            // This assumes a selection. The button is enabled only when SelectedItems is
            // non-empty.
            ListViewItem selection = this._activeListView.SelectedItems[0];

            this._activeListView.Items.Remove(selection);
            // Only the row is dropped, together with its cloned filter. Nothing reaches the
            // application until OK.
            this.OkButton.Enabled = true;
        }

        private void ReplaceButtonClick(object sender, EventArgs e)
        {
            // Like Remove, this button is enabled only while a row is selected, so index 0 exists.
            ListViewItem selection = this._activeListView.SelectedItems[0];
            var selectedFilter = selection.Tag as DLL_Filter;

            if (selectedFilter != null)
            {
                // The filter is changed in place on the cloned Tag. Its category stays as it was,
                // and only the action, value and match type change.
                selectedFilter.SetAction(this.ConvertFromUserFriendlyActionString(this.ActionComboBox.Text));
                selectedFilter.SetValue(this.ValueEditBox.Text);

                selectedFilter.SetFilterType(this.TypeComboBox.Text);
            }

            // The row text comes straight from the combo, which already holds the friendly
            // "Ignore"/"Follow" form.
            selection.Text = this.ActionComboBox.Text;
            selection.SubItems[1].Text = this.TypeComboBox.Text;
            selection.SubItems[2].Text = this.ValueEditBox.Text;

            this.OkButton.Enabled = true;
            // The fields keep their values after Replace, so Add stays enabled and could add a
            // copy of the edited row.
            this.UpdateControls();
        }

        private void AddButtonClick(object sender, EventArgs e)
        {
            string filterType = "";

            // Category names here are lowercase, unlike the keys tested on load. An unmatched tab
            // name leaves the type empty.
            switch (this.FilterTabsContainer.TabPages[this.FilterTabsContainer.SelectedIndex].Name)
            {
                case "ArtistTab":
                    filterType = "artist";
                    break;
                case "RemixerTab":
                    filterType = "remixer";
                    break;
                case "LabelTab":
                    filterType = "label";
                    break;
                case "GenreTab":
                    filterType = "genre";
                    break;
            }

            // Arguments go in the order category, converted action, value, match type. For
            // example, on the Genre tab with "Ignore", "is only" and "x" this builds ("genre",
            // "Exclude", "x", "is only").
            DLL_Filter newFilter =
                new DLL_Filter(filterType, this.ConvertFromUserFriendlyActionString(this.ActionComboBox.Text), this.ValueEditBox.Text, this.TypeComboBox.Text);


            ListViewItem item = this.CreateUIFilterItem(newFilter);
            // The new row goes to the end of the active tab's list. Existing rows are not checked,
            // so identical filters can be added more than once.
            this._activeListView.Items.Add(item);

            // Clearing the fields makes the following UpdateControls disable Add until all three
            // are filled again.
            this.ValueEditBox.Text = "";
            this.TypeComboBox.Text = "";
            this.ActionComboBox.Text = "";

            this.OkButton.Enabled = true;
            this.UpdateControls();
        }

        /// <summary>
        /// This handler and the two below it rerun UpdateControls whenever a field changes, so Add
        /// tracks whether all three fields are filled.
        /// </summary>
        private void TypeComboBoxSelectedIndexChanged(object sender, EventArgs e)
        {
            this.UpdateControls();
        }

        private void ValueEditBoxTextChanged(object sender, EventArgs e)
        {
            this.UpdateControls();
        }

        private void ActionComboBoxSelectedIndexChanged(object sender, EventArgs e)
        {
            this.UpdateControls();
        }

        /// <summary>
        /// Releases the designer container, if one was created, before the base form disposes its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout and wires every event: tab change, the shared list selection handler,
        /// the combo and text change handlers, the button clicks and Load. Each list uses Details
        /// view with FullRowSelect on, MultiSelect off and HideSelection off, so the selected row
        /// stays visible while the fields are being edited.
        /// </summary>
        private void InitializeComponent()
        {
            this.FilterTabsContainer = new TabControl();
            this.ArtistTab = new TabPage();
            this.ArtistListView = new ListView();
            this.columnHeader9 = new ColumnHeader();
            this.columnHeader7 = new ColumnHeader();
            this.columnHeader8 = new ColumnHeader();
            this.RemixerTab = new TabPage();
            this.RemixerListView = new ListView();
            this.columnHeader10 = new ColumnHeader();
            this.columnHeader1 = new ColumnHeader();
            this.columnHeader2 = new ColumnHeader();
            this.LabelTab = new TabPage();
            this.LabelListView = new ListView();
            this.columnHeader11 = new ColumnHeader();
            this.columnHeader3 = new ColumnHeader();
            this.columnHeader4 = new ColumnHeader();
            this.GenreTab = new TabPage();
            this.GenreListView = new ListView();
            this.columnHeader12 = new ColumnHeader();
            this.columnHeader5 = new ColumnHeader();
            this.columnHeader6 = new ColumnHeader();
            this.panel1 = new Panel();
            this.ActionComboBox = new ComboBox();
            this.label3 = new Label();
            this.label2 = new Label();
            this.label1 = new Label();
            this.RemoveButton = new Button();
            this.ReplaceButton = new Button();
            this.AddButton = new Button();
            this.TypeComboBox = new ComboBox();
            this.ValueEditBox = new TextBox();
            this.OkButton = new Button();
            this.FiltersCancelButton = new Button();
            this.FilterTabsContainer.SuspendLayout();
            this.ArtistTab.SuspendLayout();
            this.RemixerTab.SuspendLayout();
            this.LabelTab.SuspendLayout();
            this.GenreTab.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // FilterTabsContainer
            // 
            this.FilterTabsContainer.Controls.Add(this.ArtistTab);
            this.FilterTabsContainer.Controls.Add(this.RemixerTab);
            this.FilterTabsContainer.Controls.Add(this.LabelTab);
            this.FilterTabsContainer.Controls.Add(this.GenreTab);
            this.FilterTabsContainer.Location = new Point(16, 32);
            this.FilterTabsContainer.Margin = new Padding(4);
            this.FilterTabsContainer.Name = "FilterTabsContainer";
            this.FilterTabsContainer.SelectedIndex = 0;
            this.FilterTabsContainer.Size = new Size(627, 346);
            this.FilterTabsContainer.TabIndex = 0;
            this.FilterTabsContainer.SelectedIndexChanged += this.FilterTabsContainerSelectedIndexChanged;
            // 
            // ArtistTab
            // 
            this.ArtistTab.Controls.Add(this.ArtistListView);
            this.ArtistTab.Location = new Point(4, 25);
            this.ArtistTab.Margin = new Padding(4);
            this.ArtistTab.Name = "ArtistTab";
            this.ArtistTab.Padding = new Padding(4);
            this.ArtistTab.Size = new Size(619, 317);
            this.ArtistTab.TabIndex = 0;
            this.ArtistTab.Text = "Artist";
            this.ArtistTab.UseVisualStyleBackColor = true;
            // 
            // ArtistListView
            // 
            this.ArtistListView.Columns.AddRange(new[] { this.columnHeader9, this.columnHeader7, this.columnHeader8 });
            this.ArtistListView.FullRowSelect = true;
            this.ArtistListView.HideSelection = false;
            this.ArtistListView.Location = new Point(8, 15);
            this.ArtistListView.Margin = new Padding(4);
            this.ArtistListView.MultiSelect = false;
            this.ArtistListView.Name = "ArtistListView";
            this.ArtistListView.Size = new Size(599, 282);
            this.ArtistListView.TabIndex = 2;
            this.ArtistListView.UseCompatibleStateImageBehavior = false;
            this.ArtistListView.View = View.Details;
            this.ArtistListView.SelectedIndexChanged += this.ListViewSelectedIndexChanged;
            // 
            // columnHeader9
            // 
            this.columnHeader9.Text = "Action";
            this.columnHeader9.Width = 80;
            // 
            // columnHeader7
            // 
            this.columnHeader7.Text = "Match Type";
            this.columnHeader7.Width = 90;
            // 
            // columnHeader8
            // 
            this.columnHeader8.Text = "Value";
            this.columnHeader8.Width = 373;
            // 
            // RemixerTab
            // 
            this.RemixerTab.Controls.Add(this.RemixerListView);
            this.RemixerTab.Location = new Point(4, 25);
            this.RemixerTab.Margin = new Padding(4);
            this.RemixerTab.Name = "RemixerTab";
            this.RemixerTab.Padding = new Padding(4);
            this.RemixerTab.Size = new Size(619, 317);
            this.RemixerTab.TabIndex = 1;
            this.RemixerTab.Text = "Remixer";
            this.RemixerTab.UseVisualStyleBackColor = true;
            // 
            // RemixerListView
            // 
            this.RemixerListView.Columns.AddRange(new[] { this.columnHeader10, this.columnHeader1, this.columnHeader2 });
            this.RemixerListView.FullRowSelect = true;
            this.RemixerListView.HideSelection = false;
            this.RemixerListView.Location = new Point(8, 15);
            this.RemixerListView.Margin = new Padding(4);
            this.RemixerListView.MultiSelect = false;
            this.RemixerListView.Name = "RemixerListView";
            this.RemixerListView.Size = new Size(599, 282);
            this.RemixerListView.TabIndex = 1;
            this.RemixerListView.UseCompatibleStateImageBehavior = false;
            this.RemixerListView.View = View.Details;
            this.RemixerListView.SelectedIndexChanged += this.ListViewSelectedIndexChanged;
            // 
            // columnHeader10
            // 
            this.columnHeader10.Text = "Action";
            this.columnHeader10.Width = 80;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Match Type";
            this.columnHeader1.Width = 90;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Value";
            this.columnHeader2.Width = 370;
            // 
            // LabelTab
            // 
            this.LabelTab.Controls.Add(this.LabelListView);
            this.LabelTab.Location = new Point(4, 25);
            this.LabelTab.Margin = new Padding(4);
            this.LabelTab.Name = "LabelTab";
            this.LabelTab.Size = new Size(619, 317);
            this.LabelTab.TabIndex = 2;
            this.LabelTab.Text = "Label";
            this.LabelTab.UseVisualStyleBackColor = true;
            // 
            // LabelListView
            // 
            this.LabelListView.Columns.AddRange(new[] { this.columnHeader11, this.columnHeader3, this.columnHeader4 });
            this.LabelListView.FullRowSelect = true;
            this.LabelListView.HideSelection = false;
            this.LabelListView.Location = new Point(8, 15);
            this.LabelListView.Margin = new Padding(4);
            this.LabelListView.MultiSelect = false;
            this.LabelListView.Name = "LabelListView";
            this.LabelListView.Size = new Size(599, 282);
            this.LabelListView.TabIndex = 1;
            this.LabelListView.UseCompatibleStateImageBehavior = false;
            this.LabelListView.View = View.Details;
            this.LabelListView.SelectedIndexChanged += this.ListViewSelectedIndexChanged;
            // 
            // columnHeader11
            // 
            this.columnHeader11.Text = "Action";
            this.columnHeader11.Width = 80;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Match Type";
            this.columnHeader3.Width = 90;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Value";
            this.columnHeader4.Width = 370;
            // 
            // GenreTab
            // 
            this.GenreTab.Controls.Add(this.GenreListView);
            this.GenreTab.Location = new Point(4, 25);
            this.GenreTab.Margin = new Padding(4);
            this.GenreTab.Name = "GenreTab";
            this.GenreTab.Size = new Size(619, 317);
            this.GenreTab.TabIndex = 3;
            this.GenreTab.Text = "Genre";
            this.GenreTab.UseVisualStyleBackColor = true;
            // 
            // GenreListView
            // 
            this.GenreListView.Columns.AddRange(new[] { this.columnHeader12, this.columnHeader5, this.columnHeader6 });
            this.GenreListView.FullRowSelect = true;
            this.GenreListView.HideSelection = false;
            this.GenreListView.Location = new Point(8, 15);
            this.GenreListView.Margin = new Padding(4);
            this.GenreListView.MultiSelect = false;
            this.GenreListView.Name = "GenreListView";
            this.GenreListView.Size = new Size(599, 282);
            this.GenreListView.TabIndex = 1;
            this.GenreListView.UseCompatibleStateImageBehavior = false;
            this.GenreListView.View = View.Details;
            this.GenreListView.SelectedIndexChanged += this.ListViewSelectedIndexChanged;
            // 
            // columnHeader12
            // 
            this.columnHeader12.Text = "Action";
            this.columnHeader12.Width = 80;
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Match Type";
            this.columnHeader5.Width = 90;
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "Value";
            this.columnHeader6.Width = 370;
            // 
            // panel1
            // 
            this.panel1.BorderStyle = BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.ActionComboBox);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.RemoveButton);
            this.panel1.Controls.Add(this.ReplaceButton);
            this.panel1.Controls.Add(this.AddButton);
            this.panel1.Controls.Add(this.TypeComboBox);
            this.panel1.Controls.Add(this.ValueEditBox);
            this.panel1.Location = new Point(29, 383);
            this.panel1.Margin = new Padding(4);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(599, 110);
            this.panel1.TabIndex = 1;
            // 
            // ActionComboBox
            // 
            this.ActionComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.ActionComboBox.FormattingEnabled = true;
            this.ActionComboBox.Items.AddRange(new object[] { "Ignore", "Follow" });
            this.ActionComboBox.Location = new Point(21, 43);
            this.ActionComboBox.Margin = new Padding(4);
            this.ActionComboBox.Name = "ActionComboBox";
            this.ActionComboBox.Size = new Size(89, 24);
            this.ActionComboBox.TabIndex = 8;
            this.ActionComboBox.SelectedIndexChanged += this.ActionComboBoxSelectedIndexChanged;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(18, 16);
            this.label3.Margin = new Padding(4, 0, 4, 0);
            this.label3.Name = "label3";
            this.label3.Size = new Size(47, 17);
            this.label3.TabIndex = 7;
            this.label3.Text = "Action";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(215, 16);
            this.label2.Margin = new Padding(4, 0, 4, 0);
            this.label2.Name = "label2";
            this.label2.Size = new Size(44, 17);
            this.label2.TabIndex = 6;
            this.label2.Text = "Value";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(115, 16);
            this.label1.Margin = new Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(40, 17);
            this.label1.TabIndex = 5;
            this.label1.Text = "Type";
            // 
            // RemoveButton
            // 
            this.RemoveButton.Location = new Point(493, 75);
            this.RemoveButton.Margin = new Padding(4);
            this.RemoveButton.Name = "RemoveButton";
            this.RemoveButton.Size = new Size(100, 28);
            this.RemoveButton.TabIndex = 4;
            this.RemoveButton.Text = "Remove";
            this.RemoveButton.UseVisualStyleBackColor = true;
            this.RemoveButton.Click += this.RemoveButtonClick;
            // 
            // ReplaceButton
            // 
            this.ReplaceButton.Location = new Point(493, 39);
            this.ReplaceButton.Margin = new Padding(4);
            this.ReplaceButton.Name = "ReplaceButton";
            this.ReplaceButton.Size = new Size(100, 28);
            this.ReplaceButton.TabIndex = 3;
            this.ReplaceButton.Text = "Replace";
            this.ReplaceButton.UseVisualStyleBackColor = true;
            this.ReplaceButton.Click += this.ReplaceButtonClick;
            // 
            // AddButton
            // 
            this.AddButton.Location = new Point(493, 4);
            this.AddButton.Margin = new Padding(4);
            this.AddButton.Name = "AddButton";
            this.AddButton.Size = new Size(100, 28);
            this.AddButton.TabIndex = 2;
            this.AddButton.Text = "Add";
            this.AddButton.UseVisualStyleBackColor = true;
            this.AddButton.Click += this.AddButtonClick;
            // 
            // TypeComboBox
            // 
            this.TypeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.TypeComboBox.FormattingEnabled = true;
            this.TypeComboBox.Items.AddRange(new object[] { "contains", "is only" });
            this.TypeComboBox.Location = new Point(118, 43);
            this.TypeComboBox.Margin = new Padding(4);
            this.TypeComboBox.Name = "TypeComboBox";
            this.TypeComboBox.Size = new Size(92, 24);
            this.TypeComboBox.TabIndex = 1;
            this.TypeComboBox.SelectedIndexChanged += this.TypeComboBoxSelectedIndexChanged;
            // 
            // ValueEditBox
            // 
            this.ValueEditBox.Location = new Point(218, 43);
            this.ValueEditBox.Margin = new Padding(4);
            this.ValueEditBox.Name = "ValueEditBox";
            this.ValueEditBox.Size = new Size(253, 22);
            this.ValueEditBox.TabIndex = 0;
            this.ValueEditBox.TextChanged += this.ValueEditBoxTextChanged;
            // 
            // OkButton
            // 
            this.OkButton.Location = new Point(537, 508);
            this.OkButton.Margin = new Padding(4);
            this.OkButton.Name = "OkButton";
            this.OkButton.Size = new Size(100, 28);
            this.OkButton.TabIndex = 2;
            this.OkButton.Text = "Ok";
            this.OkButton.UseVisualStyleBackColor = true;
            this.OkButton.Click += this.OkButtonClick;
            // 
            // FiltersCancelButton
            // 
            this.FiltersCancelButton.Location = new Point(429, 508);
            this.FiltersCancelButton.Margin = new Padding(4);
            this.FiltersCancelButton.Name = "FiltersCancelButton";
            this.FiltersCancelButton.Size = new Size(100, 28);
            this.FiltersCancelButton.TabIndex = 3;
            this.FiltersCancelButton.Text = "Cancel";
            this.FiltersCancelButton.UseVisualStyleBackColor = true;
            this.FiltersCancelButton.Click += this.FiltersCancelButtonClick;
            // 
            // FiltersGUI
            // 
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(657, 551);
            this.Controls.Add(this.FiltersCancelButton);
            this.Controls.Add(this.OkButton);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.FilterTabsContainer);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Margin = new Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FiltersGUI";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = " Filters";
            this.Load += this.FiltersWindowLoad;
            this.FilterTabsContainer.ResumeLayout(false);
            this.ArtistTab.ResumeLayout(false);
            this.RemixerTab.ResumeLayout(false);
            this.LabelTab.ResumeLayout(false);
            this.GenreTab.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
