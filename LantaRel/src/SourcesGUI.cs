/*
 * Lets the user choose, for each data source, whether it is used when searching and when
 * rechecking prices, and which genres it fetches under "Get Latest". On load the form takes the
 * controller's suppressed-genre state and data source settings through ObjectCopier.CloneViaXml,
 * then builds one tab per data source. Each checkbox's Tag tells its handler what it controls: a
 * data source name, the genre panel, or a CheckboxGenreContext. Change handlers write into the two
 * working dictionaries and enable OK. OK passes both dictionaries to the controller, while Cancel
 * only closes. The load handler must run before any change handler, since the dictionaries are
 * null until then.
 */
using System;
using System.Windows.Forms;
using APICommon.Common;
using Core;

namespace LantaRel
{
    public class SourcesGUI : System.Windows.Forms.Form
    {
        /// <summary>
        /// Supplies the data sources and their stored settings on load, and receives the edited
        /// settings when OK is clicked.
        /// </summary>
        private readonly ApplicationLogic _applicationController;

        /// <summary>
        /// Keyed by data source name, then genre name. True means the genre is suppressed, which is
        /// the inverse of its checkbox state.
        /// </summary>
        private SerializableDictionary<string, SerializableDictionary<string, bool>> _suppressedGenres;
        /// <summary>
        /// Keyed by data source name, then by the keys "UseWhenSearching" or
        /// "UseWhenRecheckingPrices".
        /// </summary>
        private SerializableDictionary<string, SerializableDictionary<string, bool>> _datasourceSettings;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button CancelFormButton;
        private System.Windows.Forms.Button OkButton;
        private System.Windows.Forms.TabControl DatasourceTabs;

        public SourcesGUI(ApplicationLogic applicationController)
        {
            InitializeComponent();
            _applicationController = applicationController;
        }

        private void OkButtonClick(object sender, EventArgs e)
        {
            // The same dictionaries the handlers edited are handed over as they stand.
            _applicationController.SetDatasourceUserSettings(_datasourceSettings, _suppressedGenres);
            Close();
        }

        private void SourcesWindowLoad(object sender, EventArgs e)
        {
            // These results replace the dictionaries the handlers edit, so this assignment must
            // come before any control is created.
            _suppressedGenres = ObjectCopier.CloneViaXml(_applicationController.GetSupressedGenresState());
            _datasourceSettings = ObjectCopier.CloneViaXml(_applicationController.GetDatasourceSettings());

            foreach (var datasource in _applicationController.GetAllDatasources())
            {
                var tabPage = new System.Windows.Forms.TabPage(datasource.GetLabel()) { Padding = new Padding(10), BackColor = System.Drawing.Color.White };
                var tabLayout = new System.Windows.Forms.TableLayoutPanel() { Dock = System.Windows.Forms.DockStyle.Fill, RowCount = 2 };
                tabPage.Controls.Add(tabLayout);

                #region General

                var generalPanel = new System.Windows.Forms.GroupBox() { Text = "General", Dock = System.Windows.Forms.DockStyle.Fill };
                tabLayout.Controls.Add(generalPanel, 0, 0);

                var generalInControlPanel = new System.Windows.Forms.FlowLayoutPanel() { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = System.Drawing.Color.White, FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight, AutoScroll = true };
                generalPanel.Controls.Add(generalInControlPanel);

                // The Tag holds the data source name, which UseWhenSearchingCheckboxChanged uses
                // as the key into _datasourceSettings.
                var useWhenSearchingCheckBox = new System.Windows.Forms.CheckBox() { Text = "Use When Searching", AutoSize = true, MinimumSize = new System.Drawing.Size(400, 20), Anchor = System.Windows.Forms.AnchorStyles.Left, Margin = new Padding(20, 15, 5, 5), Tag = datasource.GetName() };
                useWhenSearchingCheckBox.CheckedChanged += UseWhenSearchingCheckboxChanged;
                generalInControlPanel.Controls.Add(useWhenSearchingCheckBox);
                if (datasource.CanSearch)
                {
                    // A stored value wins. When the source has no entry, or its entry lacks this
                    // key, the box defaults to checked.
                    if (_datasourceSettings.ContainsKey(datasource.GetName()) && _datasourceSettings[datasource.GetName()].ContainsKey("UseWhenSearching"))
                    {
                        useWhenSearchingCheckBox.Checked = _datasourceSettings[datasource.GetName()]["UseWhenSearching"];
                    }
                    else
                    {
                        useWhenSearchingCheckBox.Checked = true;
                    }
                }
                else
                {
                    // Checked is already false here, so no event fires and nothing is stored for a
                    // source that cannot search. The box is disabled so the user cannot turn it
                    // on.
                    useWhenSearchingCheckBox.Checked = false;
                    useWhenSearchingCheckBox.Enabled = false;
                }

                var useWhenRecheckingCheckBox = new System.Windows.Forms.CheckBox() { Text = "Use When Rechecking Prices", AutoSize = true, MinimumSize = new System.Drawing.Size(400, 20), Anchor = System.Windows.Forms.AnchorStyles.Left, Margin = new Padding(20, 5, 5, 5), Tag = datasource.GetName() };
                useWhenRecheckingCheckBox.CheckedChanged += UseWhenRecheckingPricesCheckboxChanged;
                generalInControlPanel.Controls.Add(useWhenRecheckingCheckBox);
                // Follows the same rules as the searching checkbox, using the
                // "UseWhenRecheckingPrices" key.
                if (datasource.CanRecheckPrices)
                {
                    if (_datasourceSettings.ContainsKey(datasource.GetName()) && _datasourceSettings[datasource.GetName()].ContainsKey("UseWhenRecheckingPrices"))
                    {
                        useWhenRecheckingCheckBox.Checked = _datasourceSettings[datasource.GetName()]["UseWhenRecheckingPrices"];
                    }
                    else
                    {
                        useWhenRecheckingCheckBox.Checked = true;
                    }
                }
                else
                {
                    useWhenRecheckingCheckBox.Checked = false;
                    useWhenRecheckingCheckBox.Enabled = false;
                }


                #endregion

                #region Get Latest

                var getLatestPanel = new System.Windows.Forms.GroupBox() { Text = "Get Latest", Dock = System.Windows.Forms.DockStyle.Fill };
                tabLayout.Controls.Add(getLatestPanel, 0, 1);

                var getLatestControlPanel = new System.Windows.Forms.TableLayoutPanel() { Dock = System.Windows.Forms.DockStyle.Fill, RowCount = 2 };
                getLatestPanel.Controls.Add(getLatestControlPanel);

                if (datasource.CanGetLatest)
                {
                    // Starts unchecked, so its first click checks every genre box in the panel
                    // linked through its Tag.
                    var checkUncheckAll = new System.Windows.Forms.CheckBox() { Text = "Check/Uncheck all", AutoSize = true, MinimumSize = new System.Drawing.Size(180, 20), Anchor = System.Windows.Forms.AnchorStyles.Left, Margin = new Padding(20, 15, 5, 5) };
                    checkUncheckAll.CheckedChanged += CheckUncheckAllCheckboxChanged;
                    getLatestControlPanel.Controls.Add(checkUncheckAll, 0, 0);

                    var getLatestInControlPanel = new System.Windows.Forms.FlowLayoutPanel() { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = System.Drawing.Color.White, FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight, AutoScroll = true };
                    // Links the master checkbox to the panel whose genre checkboxes
                    // CheckUncheckAllCheckboxChanged will toggle.
                    checkUncheckAll.Tag = getLatestInControlPanel;
                    getLatestControlPanel.Controls.Add(getLatestInControlPanel, 0, 1);

                    var supressedGenres = datasource.GetSupressedGenres();
                    foreach (var genreName in datasource.GetAllGenres())
                    {
                        // WinForms treats a single & as a mnemonic prefix, so " & " is doubled to
                        // make the ampersand display literally. The unchanged key is kept in the
                        // Tag context.
                        var genreCheckbox = new System.Windows.Forms.CheckBox() { Text = genreName.Key.Replace(" & ", " && "), AutoSize = true, MinimumSize = new System.Drawing.Size(230, 20), Anchor = System.Windows.Forms.AnchorStyles.Left, Margin = new Padding(20, 5, 5, 5) };
                        // A genre shows as checked unless its suppression flag is present and
                        // true. For example, a missing key or a stored false both give a checked
                        // box.
                        if (supressedGenres.ContainsKey(genreName.Key) && supressedGenres[genreName.Key])
                        {
                            genreCheckbox.Checked = false;
                        }
                        else
                        {
                            genreCheckbox.Checked = true;
                        }
                        // The handler is attached after Checked is set, so the initial state
                        // neither fires it nor alters _suppressedGenres.
                        genreCheckbox.Tag = new CheckboxGenreContext(datasource.GetName(), genreName.Key);
                        genreCheckbox.CheckedChanged += CheckboxChanged;
                        getLatestInControlPanel.Controls.Add(genreCheckbox);
                    }
                }
                else
                {
                    // Shown in place of the genre checkboxes when the source cannot get latest
                    // tracks by genre.
                    var noSupportLabel = new System.Windows.Forms.Label() { Text = "This source doesn't support getting new tracks by genre at this time although new track information can still be obtained with the \"Use When Searching\" or \"Use When Rechecking Prices\" options", AutoSize = false, Dock = System.Windows.Forms.DockStyle.Fill };
                    getLatestControlPanel.Controls.Add(noSupportLabel, 0, 1);
                }

                #endregion

                DatasourceTabs.TabPages.Add(tabPage);
            }

            // Clears the enablement caused by the default-checked boxes firing their handlers
            // above, so OK starts disabled until the user actually changes something.
            OkButton.Enabled = false;
        }

        /// <summary>
        /// Creates the data source's inner dictionary when it is missing, then adds or overwrites
        /// "UseWhenSearching" with the box's new state.
        /// </summary>
        private void UseWhenSearchingCheckboxChanged(object sender, EventArgs e)
        {
            var chkBox = sender as System.Windows.Forms.CheckBox;
            if (chkBox != null)
            {
                var isChecked = chkBox.Checked;
                var datasourceName = chkBox.Tag as string;

                if (!_datasourceSettings.ContainsKey(datasourceName))
                {
                    _datasourceSettings.Add(datasourceName, new SerializableDictionary<string, bool>());
                }

                if (!_datasourceSettings[datasourceName].ContainsKey("UseWhenSearching"))
                {
                    _datasourceSettings[datasourceName].Add("UseWhenSearching", isChecked);
                }
                else
                {
                    _datasourceSettings[datasourceName]["UseWhenSearching"] = isChecked;
                }

                OkButton.Enabled = true;
            }
        }

        /// <summary>
        /// Follows the same add-or-overwrite path as the searching handler, but for the
        /// "UseWhenRecheckingPrices" key.
        /// </summary>
        private void UseWhenRecheckingPricesCheckboxChanged(object sender, EventArgs e)
        {
            var chkBox = sender as System.Windows.Forms.CheckBox;
            if (chkBox != null)
            {
                var isChecked = chkBox.Checked;
                var datasourceName = chkBox.Tag as string;

                if (!_datasourceSettings.ContainsKey(datasourceName))
                {
                    _datasourceSettings.Add(datasourceName, new SerializableDictionary<string, bool>());
                }

                if (!_datasourceSettings[datasourceName].ContainsKey("UseWhenRecheckingPrices"))
                {
                    _datasourceSettings[datasourceName].Add("UseWhenRecheckingPrices", isChecked);
                }
                else
                {
                    _datasourceSettings[datasourceName]["UseWhenRecheckingPrices"] = isChecked;
                }

                OkButton.Enabled = true;
            }
        }

        /// <summary>
        /// Does not touch the dictionaries or OK itself. Each genre box whose state actually
        /// changes raises CheckboxChanged, which records the change, while boxes already in the
        /// target state fire nothing.
        /// </summary>
        private void CheckUncheckAllCheckboxChanged(object sender, EventArgs e)
        {
            var chkBox = sender as System.Windows.Forms.CheckBox;
            if (chkBox != null)
            {
                var isChecked = chkBox.Checked;
                var panelToCheckUncheck = chkBox.Tag as System.Windows.Forms.FlowLayoutPanel;

                foreach (var chkChild in panelToCheckUncheck.Controls)
                {
                    if (chkChild is System.Windows.Forms.CheckBox)
                    {
                        (chkChild as System.Windows.Forms.CheckBox).Checked = isChecked;
                    }
                }
            }
        }

        /// <summary>
        /// Records the genre's suppression as the inverse of Checked, creating the data source's
        /// inner dictionary on demand.
        /// </summary>
        private void CheckboxChanged(object sender, EventArgs e)
        {
            var chkBox = sender as System.Windows.Forms.CheckBox;
            if (chkBox != null)
            {
                var context = chkBox.Tag as CheckboxGenreContext;
                if (context != null)
                {
                    if (!_suppressedGenres.ContainsKey(context.SelectedDatasourceName))
                    {
                        _suppressedGenres.Add(context.SelectedDatasourceName, new SerializableDictionary<string, bool>());
                    }

                    if (!_suppressedGenres[context.SelectedDatasourceName].ContainsKey(context.SelectedGenreName))
                    {
                        // For example, unchecking genre "Rock" under source "X" stores X → Rock →
                        // true. Rechecking it overwrites the same entry with false.
                        _suppressedGenres[context.SelectedDatasourceName].Add(context.SelectedGenreName, !chkBox.Checked);
                    }
                    else
                    {
                        _suppressedGenres[context.SelectedDatasourceName][context.SelectedGenreName] = !chkBox.Checked;
                    }

                    OkButton.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Closes without calling the controller, so edits made in the working dictionaries are not
        /// passed on.
        /// </summary>
        private void CancelFormButtonClick(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer's component container only when called through Dispose rather
            // than from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer layout: two buttons under the tab control in a fixed dialog centered on its
        /// parent. It also wires the click handlers and the Load event that fills the tabs.
        /// </summary>
        private void InitializeComponent()
        {
            this.CancelFormButton = new System.Windows.Forms.Button();
            this.OkButton = new System.Windows.Forms.Button();
            this.DatasourceTabs = new System.Windows.Forms.TabControl();
            this.SuspendLayout();
            // 
            // CancelFormButton
            // 
            this.CancelFormButton.Location = new System.Drawing.Point(439, 500);
            this.CancelFormButton.Margin = new System.Windows.Forms.Padding(4);
            this.CancelFormButton.Name = "CancelFormButton";
            this.CancelFormButton.Size = new System.Drawing.Size(100, 28);
            this.CancelFormButton.TabIndex = 0;
            this.CancelFormButton.Text = "Cancel";
            this.CancelFormButton.UseVisualStyleBackColor = true;
            this.CancelFormButton.Click += new System.EventHandler(this.CancelFormButtonClick);
            // 
            // OkButton
            // 
            this.OkButton.Location = new System.Drawing.Point(547, 500);
            this.OkButton.Margin = new System.Windows.Forms.Padding(4);
            this.OkButton.Name = "OkButton";
            this.OkButton.Size = new System.Drawing.Size(100, 28);
            this.OkButton.TabIndex = 1;
            this.OkButton.Text = "Ok";
            this.OkButton.UseVisualStyleBackColor = true;
            this.OkButton.Click += new System.EventHandler(this.OkButtonClick);
            // 
            // DatasourceTabs
            // 
            this.DatasourceTabs.Location = new System.Drawing.Point(15, 15);
            this.DatasourceTabs.Margin = new System.Windows.Forms.Padding(4);
            this.DatasourceTabs.Name = "DatasourceTabs";
            this.DatasourceTabs.SelectedIndex = 0;
            this.DatasourceTabs.Size = new System.Drawing.Size(632, 478);
            this.DatasourceTabs.TabIndex = 2;
            // 
            // SourcesGUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(659, 543);
            this.Controls.Add(this.DatasourceTabs);
            this.Controls.Add(this.OkButton);
            this.Controls.Add(this.CancelFormButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SourcesGUI";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = " Sources";
            this.Load += new System.EventHandler(this.SourcesWindowLoad);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
