/*
 * Runs a tabbed settings wizard in which only the current page is enabled, so the user moves
 * between pages with the buttons rather than the tab headers. MoveToNextTabPage and
 * MoveToPreviousTabPage enable the target page, disable the current one and then change
 * SelectedIndex. The Selecting handler cancels any switch to a disabled page. On a forward move,
 * each step page rebuilds its list from ApplicationLogic: sources first, then genres for the
 * ticked sources, then quality options. SaveSettings reads the Tag values of the ticked or
 * selected controls and hands them back to ApplicationLogic.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Core;
using LantaRel.Properties;

namespace LantaRel
{
    public partial class ConfigWizardGUI : Form
    {
        readonly ApplicationLogic _applicationController;
        bool _movedBack;
        /// <summary>
        /// Set by MoveToNextTabPage (and true for the first page shown). A Step Enter handler builds
        /// its page only then: under Mono a page's Enter also fires on clicks inside it, and a
        /// rebuild there would drop the boxes just ticked.
        /// </summary>
        bool _movedForward = true;
        /// <summary>
        /// Set to true only by the Dig button, just before closing. Just Save and cancel leave it
        /// false, so after the form closes it tells a Dig close apart from the others.
        /// </summary>
        public bool OpenDigUIOnClose;

        /// <summary>
        /// Without the first-use tabs, Step1 becomes index 0. Its back button is then hidden and
        /// disabled because there is no earlier page to go back to.
        /// </summary>
        public ConfigWizardGUI(ApplicationLogic applicationController, bool showFirstUseTabs)
        {
            InitializeComponent();
            _applicationController = applicationController;
            if (!showFirstUseTabs)
            {
                WizardSteps.TabPages.Remove(CreateAccount);
                WizardSteps.TabPages.Remove(Welcome);
                backToWelcomeButton.Visible = false;
                backToWelcomeButton.Enabled = false;
            }
        }

        /// <summary>
        /// SelectedIndex starts at 0, so only the first remaining page stays usable. Because the
        /// other pages are disabled, WizardStepsSelecting rejects clicks on their headers.
        /// </summary>
        void ConfigWizardGUILoad(object sender, System.EventArgs e)
        {
            //Don't need to disable the first one, so it starts at 1
            for (int i = 1; i < WizardSteps.TabPages.Count; i++)
            {
                WizardSteps.TabPages[i].Enabled = false;
            }
        }

        void GetLatestMusicButtonClick(object sender, System.EventArgs e)
        {
            SaveSettings();
            OpenDigUIOnClose = true;
            Close();
        }

        void NextTo1Click(object sender, System.EventArgs e)
        {
            MoveToNextTabPage();
        }

        void NextTo2Click(object sender, System.EventArgs e)
        {
            // Only the generated source checkboxes in DatasourcesList are counted. The Select All
            // box sits in tableLayoutPanel1, outside the list, so it never satisfies this check.
            if (AtLeastOneCheckboxSelected(DatasourcesList.Controls))
                MoveToNextTabPage();
            else
                GUIHelper.ShowMessage("Problem", "You must choose at least one source", MessageType.Error, MessageButtons.OK);
        }

        void NextTo3Click(object sender, System.EventArgs e)
        {
            if (AtLeastOneCheckboxSelected(GenresList.Controls))
                MoveToNextTabPage();
            else
                GUIHelper.ShowMessage("Problem", "You must choose at least one genre", MessageType.Error, MessageButtons.OK);
        }

        void NextTo4Click(object sender, System.EventArgs e)
        {
            MoveToNextTabPage();
        }

        /// <summary>
        /// Looks only at direct children and skips anything that is not a CheckBox. An empty
        /// collection returns false.
        /// </summary>
        static bool AtLeastOneCheckboxSelected(IEnumerable ctls)
        {
            foreach (Control ctl in ctls)
            {
                if (ctl is CheckBox && (ctl as CheckBox).Checked)
                    return true;
            }
            return false;
        }

        void MoveToNextTabPage()
        {
            // Callers use this only from pages that have a later page, so SelectedIndex + 1 is in
            // range.
            TabPage currentPage = WizardSteps.TabPages[WizardSteps.SelectedIndex];
            TabPage nextPage = WizardSteps.TabPages[WizardSteps.SelectedIndex + 1];
            // The flag must be set before SelectedIndex changes, because that change fires the new
            // page's Enter handler, which reads the flag. The next page is enabled first so that
            // WizardStepsSelecting does not cancel the switch.
            _movedForward = true;
            EnableTabPage(nextPage, true);
            EnableTabPage(currentPage, false);
            WizardSteps.SelectedIndex = WizardSteps.SelectedIndex + 1;
        }

        void MoveToPreviousTabPage()
        {
            TabPage currentPage = WizardSteps.TabPages[WizardSteps.SelectedIndex];
            TabPage previousPage = WizardSteps.TabPages[WizardSteps.SelectedIndex - 1];
            // With the flag false, the earlier page's Enter handler keeps its existing list and
            // the user's ticks.
            _movedForward = false;
            EnableTabPage(previousPage, true);
            EnableTabPage(currentPage, false);
            WizardSteps.SelectedIndex = WizardSteps.SelectedIndex - 1;
        }

        void WizardStepsSelecting(object sender, TabControlCancelEventArgs e)
        {
            //Don't allow selecting the tab via the headers, they should only be navigable via the button presses
            if (!e.TabPage.Enabled)
            {
                // Only one page is enabled at a time, so this makes the headers display-only.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// In OwnerDrawFixed mode the header text is drawn here, offset 3 pixels from each tab's
        /// bounds. Disabled pages use GrayText and enabled pages use the page's ForeColor.
        /// </summary>
        void WizardStepsDrawItem(object sender, DrawItemEventArgs e)
        {
            //Paint disabled tabpages with their proper enabled/disabled color
            var tab = sender as TabControl;
            if (tab != null)
            {
                TabPage page = tab.TabPages[e.Index];
                if (!page.Enabled)
                {
                    using (var br = new SolidBrush(SystemColors.GrayText))
                    {
                        e.Graphics.DrawString(page.Text, page.Font, br, e.Bounds.X + 3, e.Bounds.Y + 3);
                    }
                }
                else
                {
                    using (var br = new SolidBrush(page.ForeColor))
                    {
                        e.Graphics.DrawString(page.Text, page.Font, br, e.Bounds.X + 3, e.Bounds.Y + 3);
                    }
                }
            }
        }


        /// <summary>
        /// Sets Enabled on every descendant, not just the page. Enabling therefore overrides
        /// Enabled = false from the designer: NextTo3 and NextTo4 start disabled but become
        /// clickable once their page is enabled.
        /// </summary>
        public static void EnableTabPage(TabPage page, bool enable)
        {
            page.Enabled = enable;
            EnableControls(page.Controls, enable);
        }

        static void EnableControls(IEnumerable ctls, bool enable)
        {
            foreach (Control ctl in ctls)
            {
                ctl.Enabled = enable;
                EnableControls(ctl.Controls, enable);
            }
        }

        void Step1Enter(object sender, System.EventArgs e)
        {
            if (_movedForward)
            {
                _movedForward = false;
                // A forward entry discards earlier ticks. Each checkbox shows the source's Value
                // and stores its Key in Tag. GetChosenDatasources returns those keys, ordered by
                // the SortedDictionary's keys.
                DatasourcesList.Controls.Clear();
                SortedDictionary<string, string> sources = _applicationController.GetAvailableDatasourceNames();
                foreach(var source in sources)
                {
                    var chkBox = new CheckBox
                        {
                            Text = source.Value, Tag = source.Key, AutoSize = false, Width = 300, Height = 40, Margin = new Padding(40, 0, 0, 5),
                            Font = new Font(FontFamily.GenericSansSerif, 13, FontStyle.Bold)
                        };
                    DatasourcesList.Controls.Add(chkBox);
                }
            } else
            {
                // This branch runs on re-entry or on a click inside the page; the list is left as
                // it is.
                _movedBack = false;
            }
        }

        void Step2Enter(object sender, System.EventArgs e)
        {
            if (_movedForward)
            {
                _movedForward = false;
                GenresList.Controls.Clear();
                // The list is cleared before Select All is unticked, so the CheckedChanged handler
                // this may fire finds no boxes to change.
                SelectAllGenresCheckBox.Checked = false;
                // The genres depend on the sources ticked on Step1. That is why this list is
                // rebuilt on every forward entry.
                List<string> genres = _applicationController.GetAvailableGenresForSpecifiedDatasources(GetChosenDatasources());
                foreach (string genre in genres)
                {
                    // The doubled "&" stops it from being read as a mnemonic prefix, so "R&B"
                    // shows as written instead of "RB" with an underlined B. Tag keeps the raw
                    // genre for saving.
                    var chkBox = new CheckBox { Text = genre.Replace("&", "&&"), Tag = genre, AutoSize = false, Width = 150, Height = 34, Margin = new Padding(15, 1, 0, 0),
                        Font = new Font(FontFamily.GenericSansSerif, 7, FontStyle.Bold) };
                    GenresList.Controls.Add(chkBox);
                }
                //Hack-fix to stop the control jumping around when there are few items in the list
                var fill1 = new Label() {Size = new Size(150, 15), Margin = new Padding(15, 1, 0, 0), AutoSize = false};
                var fill2 = new Label() {Size = new Size(150, 15), Margin = new Padding(15, 1, 0, 0), AutoSize = false};
                var fill3 = new Label() {Size = new Size(150, 15), Margin = new Padding(15, 1, 0, 0), AutoSize = false};
                GenresList.Controls.Add(fill1);
                GenresList.Controls.Add(fill2);
                GenresList.Controls.Add(fill3);
            } else
            {
                _movedBack = false;    
            }
        }

        void Step3Enter(object sender, System.EventArgs e)
        {
            if (_movedForward)
            {
                _movedForward = false;
                QualityList.Controls.Clear();
                // Each key is the text shown and each value is stored in Tag. Radio buttons in the
                // same FlowLayoutPanel exclude each other, and checking index 0 makes sure one
                // option is selected whenever the list is not empty.
                Dictionary<string, string> formats = _applicationController.GetRecordingQualityOptions();
                for (int i = 0; i < formats.Count; i++)
                {
                    var chkBox = new RadioButton { Text = formats.Keys.ElementAt(i), Tag = formats[formats.Keys.ElementAt(i)], AutoSize = false, Width = 300, Height = 34, Margin = new Padding(40, 5, 0, 0),
                        Font = new Font(FontFamily.GenericSansSerif, 13, FontStyle.Bold) };
                    if (i == 0)
                    {
                        chkBox.Checked = true;
                    }
                    QualityList.Controls.Add(chkBox);
                }
            } else
            {
                _movedBack = false;    
            }
        }

        void Step4Enter(object sender, System.EventArgs e)
        {
            // Step4 has nothing to build, so its Enter only clears the back flag.
            _movedBack = false;
        }

        List<string> GetChosenDatasources()
        {
            return GetTagValuesFromCheckedCheckboxes(DatasourcesList.Controls);
        }

        List<string> GetChosenGenres()
        {
            return GetTagValuesFromCheckedCheckboxes(GenresList.Controls);
        }

        string GetChosenQualityFormat()
        {
            // Returns null when no radio button is checked, for example if the options dictionary
            // was empty.
            return (string)GetTagValueFromSelectedRadioButton(QualityList.Controls);
        }

        static List<string> GetTagValuesFromCheckedCheckboxes(IEnumerable ctls)
        {
            var selected = new List<string>();
            foreach (Control ctl in ctls)
            {
                // Returns an empty list when nothing is ticked. Only string Tags are collected.
                if (ctl is CheckBox && (ctl as CheckBox).Checked && ctl.Tag is string)
                {
                    selected.Add((string)ctl.Tag);
                }
            }
            return selected;
        }

        static object GetTagValueFromSelectedRadioButton(IEnumerable ctls)
        {
            foreach (Control ctl in ctls)
            {
                if (ctl is RadioButton && (ctl as RadioButton).Checked)
                {
                    return ctl.Tag;
                }
            }
            return null;
        }

        void SkipButtonClick(object sender, System.EventArgs e)
        {
            SaveSettings();
            Close();
        }

        void CancelButtonClick(object sender, System.EventArgs e)
        {
            Close();
        }

        void SaveSettings()
        {
            // This reads the controls as they stand. It works from Step4 because the earlier pages
            // keep their lists after the user moves on; a list is cleared only when its page is
            // entered forward again.
            _applicationController.SetPreferredDatasourceGenres(GetChosenDatasources(), GetChosenGenres());
            _applicationController.SetPreferredMusicFormat(GetChosenQualityFormat());
        }

        static void SetAllCheckboxState(IEnumerable ctls, bool selected)
        {
            foreach (Control ctl in ctls)
            {
                // Each assignment can fire that checkbox's own CheckedChanged event. Non-CheckBox
                // children, such as the genre filler labels, are left alone.
                if (ctl is CheckBox)
                {
                    (ctl as CheckBox).Checked = selected;
                }
            }
        }

        void SelectAllSourcesCheckBoxCheckedChanged(object sender, System.EventArgs e)
        {
            SetAllCheckboxState(DatasourcesList.Controls, SelectAllSourcesCheckBox.Checked);
        }

        void SelectAllGenresCheckBoxCheckedChanged(object sender, System.EventArgs e)
        {
            SetAllCheckboxState(GenresList.Controls, SelectAllGenresCheckBox.Checked);
        }

        void BackButtonClick(object sender, System.EventArgs e)
        {
            _movedBack = true;
            MoveToPreviousTabPage();
        }

        void BackButton2Click(object sender, System.EventArgs e)
        {
            _movedBack = true;
            MoveToPreviousTabPage();
        }

        void BackButton3Click(object sender, System.EventArgs e)
        {
            _movedBack = true;
            MoveToPreviousTabPage();
        }

        void BackButton4Click(object sender, System.EventArgs e)
        {
            _movedBack = true;
            MoveToPreviousTabPage();
        }

        void BackButton5Click(object sender, System.EventArgs e)
        {
            _movedBack = true;
            MoveToPreviousTabPage();
        }

        void ContinueWithFacebookButtonClick(object sender, System.EventArgs e)
        {
            // When not yet connected, this only starts the connection and stays on the page.
            // Advancing after a connection goes through MovePastCreateAccountStepIfActive, which
            // is public and checks the current page first.
            if (!_applicationController.IsConnectedToFacebook())
                _applicationController.ConnectToFacebook();
            else
            {
                GUIHelper.ShowMessage("Good to go", "You're already connected to Facebook, so you're good to go!", MessageType.Information, MessageButtons.OK);
                MovePastCreateAccountStepIfActive();
            }
        }

        void DontWantToSeeEverythingLinkLabelLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Any answer other than Cancel advances, so OK and any other close of the dialog both
            // move on.
            if (GUIHelper.ShowMessageAndGetResponse(
                "Skipping account creation",
                "You can connect to Facebook using the Account menu at the top when you'd like to try out the account based features, they're all free.\n\n" +
                "Or click Cancel to do it now.", MessageType.Information, MessageButtons.OKCancel) != MessageResult.Cancel)
            {
                MoveToNextTabPage();
            }
        }

        public void MovePastCreateAccountStepIfActive()
        {
            // Matches the page by its Name. If the first-use tabs were removed or another page is
            // showing, the call does nothing, so repeated calls are harmless.
            if (WizardSteps.TabPages[WizardSteps.SelectedIndex].Name.Equals("CreateAccount"))
            {
                MoveToNextTabPage();
                // Hiding Welcome's back button stops a return to the account page once the
                // connection is in place.
                backToCreateAccountButton.Visible = false;
                backToCreateAccountButton.Enabled = false;
            }
        }
    }
}
