/*
 * Builds the choices for each way of filling the playlist from Core's options in the constructor.
 * A button click is then handed to the matching ApplicationLogic call, and the window closes with
 * DialogResult OK. DJ charts take two steps: Find DJ Charts loads the chart options for the ticked
 * genres into the combo box, and Get DJ Chart starts the job for the one chosen. The two link
 * labels close without starting a job and set a flag the caller can read to learn which window to
 * open next.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Core;

namespace LantaRel
{
    /// <summary>
    /// The "Get Music" window: new releases over a chosen timespan (all sources or only followed
    /// artists and labels), store charts, popular tracks and DJ charts by genre. Each choice starts
    /// a background job that fills the playlist, then the window closes so the main window shows
    /// the job's progress.
    /// </summary>
    public class GetMusicGUI : Form
    {
        /// <summary>
        /// Supplies every list shown here and starts every job. It is set once, by the constructor.
        /// </summary>
        private readonly ApplicationLogic _applicationController;

        /// <summary>
        /// Set only by the matching link label, and read after the window has closed.
        /// </summary>
        public bool OpenConfigurationWizardOnClose { get; private set; }
        public bool OpenWhoIFollowOnClose { get; private set; }

        private IContainer components;
        private GroupBox LatestGroupBox;
        private Label TimespanLabel;
        private ComboBox TimespanComboBox;
        private Button GetLatestButton;
        private Button GetLatestFollowedButton;
        private LinkLabel WhoIFollowLinkLabel;
        private GroupBox StoreChartsGroupBox;
        private CheckedListBox StoresList;
        private Button GetStoreChartsButton;
        private GroupBox GenreGroupBox;
        private CheckedListBox GenresList;
        private Button GetPopularTracksButton;
        private Button FindDJChartsButton;
        private ComboBox DJChartsComboBox;
        private Button GetDJChartButton;
        private LinkLabel ConfigurationWizardLinkLabel;
        private Button CloseFormButton;

        public GetMusicGUI(ApplicationLogic applicationController)
        {
            InitializeComponent();

            _applicationController = applicationController;

            // The first option fetches from each source's last fetch time; the others are the
            // timespans Core offers.
            TimespanComboBox.DisplayMember = "Key";
            // TimeSpan.Zero marks this entry, and GetChosenFetchDays turns it into -1. The Key is
            // the text shown, so each Core option appears with "Last " in front of its own key.
            TimespanComboBox.Items.Add(new KeyValuePair<string, TimeSpan>("Since last fetch", TimeSpan.Zero));
            foreach (KeyValuePair<string, TimeSpan> option in _applicationController.GetInitialFetchTimespanOptions())
            {
                TimespanComboBox.Items.Add(new KeyValuePair<string, TimeSpan>("Last " + option.Key, option.Value));
            }
            // Since last fetch is preselected whatever the saved preference is.
            TimespanComboBox.SelectedIndex = 0;

            // Decided once when the window opens; it does not change while the window is open.
            GetLatestFollowedButton.Enabled = _applicationController.IsFollowingSomething();

            // Only the chosen stores that can give charts take part in a store chart fetch.
            StoresList.DisplayMember = "Value";
            foreach (TrackDatasource store in _applicationController.GetDatasourceManager().GetActiveDatasourcesForGetCharts())
            {
                // Each store is added ticked. Its label (Value) is shown, and its name (Key) is
                // what GetStoreChartsButtonClick passes on.
                StoresList.Items.Add(new KeyValuePair<string, string>(store.GetName(), store.GetLabel()), true);
            }
            // With no chart-capable store the button stays disabled, so the empty-list message in
            // the click handler is reached only when the user unticks every store.
            GetStoreChartsButton.Enabled = StoresList.Items.Count > 0;

            List<string> datasourceNames = _applicationController.GetAvailableDatasourceNames().Keys.ToList();
            // Genres are gathered across every name GetAvailableDatasourceNames returns.
            foreach (string genre in _applicationController.GetAvailableGenresForSpecifiedDatasources(datasourceNames))
            {
                GenresList.Items.Add(genre);
            }

            DJChartsComboBox.DisplayMember = "Key";
            // Stays disabled until a DJ chart search fills the combo box.
            GetDJChartButton.Enabled = false;
        }

        /// <summary>
        /// Days to fetch for the chosen timespan, -1 for since last fetch. A chosen timespan also
        /// becomes the preferred one when it differs from the current preference.
        /// </summary>
        private int GetChosenFetchDays()
        {
            var option = (KeyValuePair<string, TimeSpan>)TimespanComboBox.SelectedItem;
            if (option.Value == TimeSpan.Zero)
            {
                return -1;
            }

            // Only a real timespan is stored as the preference; since last fetch leaves it
            // unchanged.
            if (_applicationController.GetApplicationSettings().DefaultFetchTimespan != option.Value)
            {
                _applicationController.SetPreferredFetchTimespan(option.Value);
            }

            // The cast truncates to whole days: a 7-day span gives 7, and a 36-hour span gives 1.
            return (int)option.Value.TotalDays;
        }

        private List<string> GetCheckedGenres()
        {
            // The items were added as strings, so the cast holds.
            return GenresList.CheckedItems.Cast<string>().ToList();
        }

        private bool GenresChosen()
        {
            if (GenresList.CheckedItems.Count > 0) return true;

            GUIHelper.ShowMessage("Get Music", "Please tick at least one genre first.", MessageType.Information, MessageButtons.OK);
            return false;
        }

        private void JobStarted()
        {
            // OK tells the caller a job was started. The link labels and the Close button close
            // without setting it here.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void GetLatestButtonClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestTracks(GetChosenFetchDays());
            JobStarted();
        }

        private void GetLatestFollowedButtonClick(object sender, EventArgs e)
        {
            _applicationController.GetLatestFollowedTracks(GetChosenFetchDays());
            JobStarted();
        }

        private void GetStoreChartsButtonClick(object sender, EventArgs e)
        {
            // Only the store names go to Core; the labels are for display.
            List<string> storeNames = StoresList.CheckedItems.Cast<KeyValuePair<string, string>>().Select(store => store.Key).ToList();
            if (storeNames.Count == 0)
            {
                GUIHelper.ShowMessage("Get Music", "Please tick at least one store first.", MessageType.Information, MessageButtons.OK);
                return;
            }

            _applicationController.GetStoreCharts(storeNames);
            JobStarted();
        }

        private void GetPopularTracksButtonClick(object sender, EventArgs e)
        {
            if (!GenresChosen()) return;

            _applicationController.GetPopularTracks(GetCheckedGenres());
            JobStarted();
        }

        private void FindDJChartsButtonClick(object sender, EventArgs e)
        {
            if (!GenresChosen()) return;

            List<object> charts;
            try
            {
                // The Core call blocks the UI thread, so the wait cursor is the only sign of
                // progress. The finally block restores the cursor even when the fetch throws.
                Cursor = Cursors.WaitCursor;
                charts = _applicationController.GetDJChartOptions(GetCheckedGenres());
            }
            catch (Exception ex)
            {
                GUIHelper.ShowMessage("DJ charts", "The DJ charts could not be fetched, please check your internet connection and try again.\n\n" + ex.Message, MessageType.Warning, MessageButtons.OK);
                // Returning here leaves the earlier chart list and the Get DJ Chart button as they
                // were.
                return;
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            // A successful search replaces any earlier list, even with an empty one.
            DJChartsComboBox.Items.Clear();
            foreach (object chart in charts)
            {
                DJChartsComboBox.Items.Add(chart);
            }

            if (DJChartsComboBox.Items.Count > 0)
            {
                DJChartsComboBox.SelectedIndex = 0;
                GetDJChartButton.Enabled = true;
            }
            else
            {
                GetDJChartButton.Enabled = false;
                GUIHelper.ShowMessage("DJ charts", "No DJ charts were found for those genres.", MessageType.Information, MessageButtons.OK);
            }
        }

        private void GetDJChartButtonClick(object sender, EventArgs e)
        {
            // Guards against a click while nothing is selected.
            if (DJChartsComboBox.SelectedItem == null) return;

            // Each option pairs the text shown with the chart id.
            var chart = (KeyValuePair<string, string>)DJChartsComboBox.SelectedItem;
            // The cast above throws unless GetDJChartOptions yields KeyValuePair<string, string>
            // items, even though it is typed as a list of objects.
            _applicationController.GetTracksFromChart(chart.Value);
            JobStarted();
        }

        private void WhoIFollowLinkLabelLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Closes without starting a job; acting on the flag is left to the caller.
            OpenWhoIFollowOnClose = true;
            Close();
        }

        private void ConfigurationWizardLinkLabelLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OpenConfigurationWizardOnClose = true;
            Close();
        }

        private void CloseFormButtonClick(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// CancelButton makes Escape close the window without a job. There is no AcceptButton, so
        /// Enter starts nothing.
        /// </summary>
        private void InitializeComponent()
        {
            LatestGroupBox = new GroupBox();
            TimespanLabel = new Label();
            TimespanComboBox = new ComboBox();
            GetLatestButton = new Button();
            GetLatestFollowedButton = new Button();
            WhoIFollowLinkLabel = new LinkLabel();
            StoreChartsGroupBox = new GroupBox();
            StoresList = new CheckedListBox();
            GetStoreChartsButton = new Button();
            GenreGroupBox = new GroupBox();
            GenresList = new CheckedListBox();
            GetPopularTracksButton = new Button();
            FindDJChartsButton = new Button();
            DJChartsComboBox = new ComboBox();
            GetDJChartButton = new Button();
            ConfigurationWizardLinkLabel = new LinkLabel();
            CloseFormButton = new Button();
            LatestGroupBox.SuspendLayout();
            StoreChartsGroupBox.SuspendLayout();
            GenreGroupBox.SuspendLayout();
            SuspendLayout();
            // 
            // TimespanLabel
            // 
            TimespanLabel.AutoSize = true;
            TimespanLabel.Location = new Point(12, 29);
            TimespanLabel.Name = "TimespanLabel";
            TimespanLabel.Text = "From:";
            // 
            // TimespanComboBox
            // 
            TimespanComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            TimespanComboBox.Location = new Point(70, 26);
            TimespanComboBox.Name = "TimespanComboBox";
            TimespanComboBox.Size = new Size(150, 24);
            TimespanComboBox.TabIndex = 0;
            // 
            // GetLatestButton
            // 
            GetLatestButton.Location = new Point(235, 23);
            GetLatestButton.Name = "GetLatestButton";
            GetLatestButton.Size = new Size(130, 30);
            GetLatestButton.TabIndex = 1;
            GetLatestButton.Text = "Get Latest";
            GetLatestButton.UseVisualStyleBackColor = true;
            GetLatestButton.Click += GetLatestButtonClick;
            // 
            // GetLatestFollowedButton
            // 
            GetLatestFollowedButton.Location = new Point(371, 23);
            GetLatestFollowedButton.Name = "GetLatestFollowedButton";
            GetLatestFollowedButton.Size = new Size(165, 30);
            GetLatestFollowedButton.TabIndex = 2;
            GetLatestFollowedButton.Text = "Get Latest (Followed)";
            GetLatestFollowedButton.UseVisualStyleBackColor = true;
            GetLatestFollowedButton.Click += GetLatestFollowedButtonClick;
            // 
            // WhoIFollowLinkLabel
            // 
            WhoIFollowLinkLabel.AutoSize = true;
            WhoIFollowLinkLabel.Location = new Point(368, 60);
            WhoIFollowLinkLabel.Name = "WhoIFollowLinkLabel";
            WhoIFollowLinkLabel.TabIndex = 3;
            WhoIFollowLinkLabel.TabStop = true;
            WhoIFollowLinkLabel.Text = "Who I follow..";
            WhoIFollowLinkLabel.LinkClicked += WhoIFollowLinkLabelLinkClicked;
            // 
            // LatestGroupBox
            // 
            LatestGroupBox.Controls.Add(TimespanLabel);
            LatestGroupBox.Controls.Add(TimespanComboBox);
            LatestGroupBox.Controls.Add(GetLatestButton);
            LatestGroupBox.Controls.Add(GetLatestFollowedButton);
            LatestGroupBox.Controls.Add(WhoIFollowLinkLabel);
            LatestGroupBox.Location = new Point(10, 10);
            LatestGroupBox.Name = "LatestGroupBox";
            LatestGroupBox.Size = new Size(548, 88);
            LatestGroupBox.TabIndex = 0;
            LatestGroupBox.TabStop = false;
            LatestGroupBox.Text = "New releases";
            // 
            // StoresList
            // 
            StoresList.CheckOnClick = true;
            StoresList.Location = new Point(12, 24);
            StoresList.Name = "StoresList";
            StoresList.Size = new Size(380, 112);
            StoresList.TabIndex = 0;
            // 
            // GetStoreChartsButton
            // 
            GetStoreChartsButton.Location = new Point(401, 24);
            GetStoreChartsButton.Name = "GetStoreChartsButton";
            GetStoreChartsButton.Size = new Size(135, 30);
            GetStoreChartsButton.TabIndex = 1;
            GetStoreChartsButton.Text = "Get Store Charts";
            GetStoreChartsButton.UseVisualStyleBackColor = true;
            GetStoreChartsButton.Click += GetStoreChartsButtonClick;
            // 
            // StoreChartsGroupBox
            // 
            StoreChartsGroupBox.Controls.Add(StoresList);
            StoreChartsGroupBox.Controls.Add(GetStoreChartsButton);
            StoreChartsGroupBox.Location = new Point(10, 106);
            StoreChartsGroupBox.Name = "StoreChartsGroupBox";
            StoreChartsGroupBox.Size = new Size(548, 148);
            StoreChartsGroupBox.TabIndex = 1;
            StoreChartsGroupBox.TabStop = false;
            StoreChartsGroupBox.Text = "Store charts";
            // 
            // GenresList
            // 
            GenresList.CheckOnClick = true;
            GenresList.ColumnWidth = 185;
            GenresList.Location = new Point(12, 24);
            GenresList.MultiColumn = true;
            GenresList.Name = "GenresList";
            GenresList.Size = new Size(380, 148);
            GenresList.TabIndex = 0;
            // 
            // GetPopularTracksButton
            // 
            GetPopularTracksButton.Location = new Point(401, 24);
            GetPopularTracksButton.Name = "GetPopularTracksButton";
            GetPopularTracksButton.Size = new Size(135, 30);
            GetPopularTracksButton.TabIndex = 1;
            GetPopularTracksButton.Text = "Get Popular Tracks";
            GetPopularTracksButton.UseVisualStyleBackColor = true;
            GetPopularTracksButton.Click += GetPopularTracksButtonClick;
            // 
            // FindDJChartsButton
            // 
            FindDJChartsButton.Location = new Point(401, 60);
            FindDJChartsButton.Name = "FindDJChartsButton";
            FindDJChartsButton.Size = new Size(135, 30);
            FindDJChartsButton.TabIndex = 2;
            FindDJChartsButton.Text = "Find DJ Charts";
            FindDJChartsButton.UseVisualStyleBackColor = true;
            FindDJChartsButton.Click += FindDJChartsButtonClick;
            // 
            // DJChartsComboBox
            // 
            DJChartsComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            DJChartsComboBox.Location = new Point(12, 184);
            DJChartsComboBox.Name = "DJChartsComboBox";
            DJChartsComboBox.Size = new Size(380, 24);
            DJChartsComboBox.TabIndex = 3;
            // 
            // GetDJChartButton
            // 
            GetDJChartButton.Location = new Point(401, 181);
            GetDJChartButton.Name = "GetDJChartButton";
            GetDJChartButton.Size = new Size(135, 30);
            GetDJChartButton.TabIndex = 4;
            GetDJChartButton.Text = "Get DJ Chart";
            GetDJChartButton.UseVisualStyleBackColor = true;
            GetDJChartButton.Click += GetDJChartButtonClick;
            // 
            // GenreGroupBox
            // 
            GenreGroupBox.Controls.Add(GenresList);
            GenreGroupBox.Controls.Add(GetPopularTracksButton);
            GenreGroupBox.Controls.Add(FindDJChartsButton);
            GenreGroupBox.Controls.Add(DJChartsComboBox);
            GenreGroupBox.Controls.Add(GetDJChartButton);
            GenreGroupBox.Location = new Point(10, 262);
            GenreGroupBox.Name = "GenreGroupBox";
            GenreGroupBox.Size = new Size(548, 224);
            GenreGroupBox.TabIndex = 2;
            GenreGroupBox.TabStop = false;
            GenreGroupBox.Text = "Popular tracks and DJ charts by genre";
            // 
            // ConfigurationWizardLinkLabel
            // 
            ConfigurationWizardLinkLabel.AutoSize = true;
            ConfigurationWizardLinkLabel.Location = new Point(12, 505);
            ConfigurationWizardLinkLabel.Name = "ConfigurationWizardLinkLabel";
            ConfigurationWizardLinkLabel.TabIndex = 3;
            ConfigurationWizardLinkLabel.TabStop = true;
            ConfigurationWizardLinkLabel.Text = "Change my stores and genres..";
            ConfigurationWizardLinkLabel.LinkClicked += ConfigurationWizardLinkLabelLinkClicked;
            // 
            // CloseFormButton
            // 
            CloseFormButton.Location = new Point(483, 498);
            CloseFormButton.Name = "CloseFormButton";
            CloseFormButton.Size = new Size(75, 30);
            CloseFormButton.TabIndex = 4;
            CloseFormButton.Text = "Close";
            CloseFormButton.UseVisualStyleBackColor = true;
            CloseFormButton.Click += CloseFormButtonClick;
            // 
            // GetMusicGUI
            // 
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = CloseFormButton;
            ClientSize = new Size(568, 540);
            Controls.Add(LatestGroupBox);
            Controls.Add(StoreChartsGroupBox);
            Controls.Add(GenreGroupBox);
            Controls.Add(ConfigurationWizardLinkLabel);
            Controls.Add(CloseFormButton);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "GetMusicGUI";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Get Music";
            LatestGroupBox.ResumeLayout(false);
            LatestGroupBox.PerformLayout();
            StoreChartsGroupBox.ResumeLayout(false);
            GenreGroupBox.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
