/*
 * A Windows Forms dialog that runs one data sync job. The user picks a transfer method and ticks
 * data types, and the direction is preset through SetDirection. Pressing Sync starts a job through
 * BackgroundJobManager that calls into SyncHelper. SyncHelper raises progress, failure and success
 * events, and each handler moves itself onto the UI thread before updating the label and bar or
 * finishing the job. A receive takes two presses: the first receives and extracts a package and
 * ticks the types it contains, and once SyncHelper.PackageCreated is set the next press imports
 * them. DataTypeOptions holds checkboxes in pairs, each type box followed by its Overwrite box,
 * and the import logic depends on that order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Core;
using Core.SyncLogic;
using ThreadState = System.Threading.ThreadState;

namespace LantaRel
{
    /// <summary>
    /// Holds no sync logic of its own: it reads the sync state from SyncHelper and writes the
    /// user's choices back to it.
    /// </summary>
    public class SyncGUI : Form
    {
        /// <summary>
        /// Direction requested by the caller. It is applied only when the form loads, and the
        /// Direction combo box is disabled by the designer code, so the user cannot change it.
        /// </summary>
        SyncDirection _direction;
        /// <summary>
        /// True from DisableAllControls until EnableAllControls. While it is set,
        /// UpdateSyncButtonState keeps Sync disabled.
        /// </summary>
        bool _syncInProgress;

        #region Constructor

        public SyncGUI()
        {
            InitializeComponent();

            // These events can be raised off the UI thread, so every handler below first checks
            // InvokeRequired and re-invokes itself on the form's thread.
            SyncHelper.SyncProgressUpdate += DisplaySyncProgressUpdate;
            SyncHelper.SyncMessageUpdate += DisplaySyncMessageUpdate;

            // Every failure event goes to SyncJobFailed, which leaves the form open for another
            // try. A sent archive and an imported package close the form, and an extracted package
            // moves a receive into its import step.
            SyncHelper.ArchiveReceiveFailed += SyncJobFailed;
            SyncHelper.ArchiveSendFailed += SyncJobFailed;
            SyncHelper.ArchiveSentSuccessfully += SyncJobSuccess;
            SyncHelper.PackageArchivingFailed += SyncJobFailed;
            SyncHelper.PackageExtractedSuccessfully += PackageExtractedGetActions;
            SyncHelper.PackageCreationFailed += SyncJobFailed;
            SyncHelper.PackageExtractionFailed += SyncJobFailed;
            SyncHelper.PackageImportFailed += SyncJobFailed;
            SyncHelper.PackageImportedSuccessfully += SyncImportSuccess;
        }
        #endregion

        #region Public functions

        /// <summary>
        /// Stores the value only. It takes effect in SynchGUILoad, so call this before the form is
        /// shown.
        /// </summary>
        public void SetDirection(SyncDirection direction)
        {
            _direction = direction;
        }

        #endregion

        #region ControlFramework Callbacks
        private delegate void DisplaySyncMessageUpdateCallback(string message);
        /// <summary>
        /// Invoke is synchronous, so the raising thread waits until the label has changed. A null
        /// or empty message keeps the previous text.
        /// </summary>
        private void DisplaySyncMessageUpdate(string message)
        {
            if (InvokeRequired)
            {
                DisplaySyncMessageUpdateCallback d = DisplaySyncMessageUpdate;
                Invoke(d, new object[] { message });
                return;
            }
            if (!string.IsNullOrEmpty(message))
            {
                SyncProgressLabel.Text = message;
            }
        }

        private delegate void DisplaySyncProgressUpdateCallback(string message, int percentComplete);
        /// <summary>
        /// Clamps the percentage before assigning it, because ProgressBar.Value throws
        /// ArgumentOutOfRangeException outside Minimum..Maximum. With the default 0..100, -5
        /// becomes 0 and 130 becomes 100.
        /// </summary>
        private void DisplaySyncProgressUpdate(string message, int percentComplete)
        {
            if (InvokeRequired)
            {
                DisplaySyncProgressUpdateCallback d = DisplaySyncProgressUpdate;
                Invoke(d, new object[] { message, percentComplete });
                return;
            }
            if (!string.IsNullOrEmpty(message))
            {
                SyncProgressLabel.Text = message;
            }
            if (percentComplete < SynchProgress.Minimum)
            {
                percentComplete = SynchProgress.Minimum;
            }
            if (percentComplete > SynchProgress.Maximum)
            {
                percentComplete = SynchProgress.Maximum;
            }
            SynchProgress.Value = percentComplete;
        }

        private delegate void SyncJobFailedCallback(string message);
        /// <summary>
        /// Releases the job, shows the error if there is one, then re-enables the controls and
        /// resets the progress display. The "Finished" text is cleared again at the end. The form
        /// stays open.
        /// </summary>
        private void SyncJobFailed(string message)
        {
            if (InvokeRequired)
            {
                SyncJobFailedCallback d = SyncJobFailed;
                Invoke(d, new object[] { message });
                return;
            }
            SyncProgressLabel.Text = "Finished";

            BackgroundJobManager.CleanupJob();

            if (!string.IsNullOrEmpty(message))
            {
                GUIHelper.ShowMessage("Sync Error", message, MessageType.Error, MessageButtons.OK);
            }
            EnableAllControls();
            SynchProgress.Value = 0;
            SyncProgressLabel.Text = "";
        }
        
        private delegate void SyncJobSuccessCallback(string message);
        /// <summary>
        /// Same steps as SyncJobFailed, plus Close at the end. Close passes through
        /// SynchGUIFormClosing, which cancels the close while IsProcessing(true) is true and
        /// otherwise calls SyncHelper.Cleanup.
        /// </summary>
        private void SyncJobSuccess(string message)
        {
            if (InvokeRequired)
            {
                SyncJobSuccessCallback d = SyncJobSuccess;
                Invoke(d, new object[] { message });
                return;
            }
            SyncProgressLabel.Text = "Finished";

            BackgroundJobManager.CleanupJob();

            if (!string.IsNullOrEmpty(message))
            {
                GUIHelper.ShowMessage("Synch Job", message, MessageType.Information, MessageButtons.OK);
            }
            EnableAllControls();
            SynchProgress.Value = 0;
            SyncProgressLabel.Text = "";

            Close();
        }

        private delegate void SyncImportSuccessCallback(string message);
        /// <summary>
        /// Import finish. Unlike the send path, CleanupJob runs after the controls are re-enabled,
        /// just before Close.
        /// </summary>
        private void SyncImportSuccess(string message)
        {
            if (InvokeRequired)
            {
                SyncImportSuccessCallback d = SyncImportSuccess;
                Invoke(d, new object[] { message });
                return;
            }
            SyncProgressLabel.Text = "Finished";
            if (!string.IsNullOrEmpty(message))
            {
                GUIHelper.ShowMessage("Synch Job", message, MessageType.Information, MessageButtons.OK);
            }
            EnableAllControls();
            SynchProgress.Value = 0;
            SyncProgressLabel.Text = "";

            BackgroundJobManager.CleanupJob();
            Close();
        }

        private delegate void PackageExtractedGetActionsCallback(string message);
        /// <summary>
        /// First half of a receive. The types found in the extracted package are shown with
        /// preselection on, so their boxes end up ticked. The controls are then re-enabled, and the
        /// next Sync press follows the import branch once PackageCreated is set.
        /// </summary>
        private void PackageExtractedGetActions(string message)
        {
            if (InvokeRequired)
            {
                PackageExtractedGetActionsCallback d = PackageExtractedGetActions;
                Invoke(d, new object[] { message });
                return;
            }

            SyncProgressLabel.Text = "Archive received and extracted";
            DisplayDataTypeOptions(SyncHelper.GetDataTypesFromSelectedPackage(), true);

            if (!string.IsNullOrEmpty(message))
            {
                GUIHelper.ShowMessage("Synch Task", message, MessageType.Information, MessageButtons.OK);
            }
            EnableAllControls();
            SyncProgressLabel.Text = "";
            BackgroundJobManager.CleanupJob();
        }
        #endregion

        #region UI Callbacks

        /// <summary>
        /// While a job runs, Cancel only asks it to stop and disables itself. The job's completion
        /// handler re-enables it through EnableAllControls. With no job running, Cancel closes the
        /// form.
        /// </summary>
        private void CancelButtonClick(object sender, EventArgs e)
        {
            if (BackgroundJobManager.IsProcessing(false))
            {
                CancelSyncButton.Enabled = false;
                BackgroundJobManager.MarkToStop();
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Each list is filled and its handlers attached inside the same emptiness check, so a
        /// second Load adds no duplicate items or subscriptions. Setting SelectedIndex afterwards
        /// fires those handlers, which push the direction and transfer method into SyncHelper.
        /// </summary>
        private void SynchGUILoad(object sender, EventArgs e)
        {
            if (Direction.Items.Count == 0)
            {
                foreach (var direction in SyncHelper.GetSyncDirectionOptions())
                {
                    Direction.Items.Add(direction);
                }

                Direction.SelectedIndexChanged += DirectionSelectedIndexChanged;
                Direction.SelectedIndexChanged += UpdateControls;
            }

            if (TransferMethod.Items.Count == 0)
            {
                foreach (var transferMethod in SyncHelper.AvailableTransferMethods)
                {
                    TransferMethod.Items.Add(transferMethod);
                }

                TransferMethod.SelectedIndexChanged += TransferMethodSelectionChanged;
                TransferMethod.SelectedIndexChanged += UpdateControls;
            }

            if (DataTypeOptions.Controls.Count == 0)
            {
                foreach (var dataType in SyncHelper.GetAllSyncDataTypes())
                {
                    // Each data type gets two boxes in this order. The type box has Text set to
                    // the type name, and the Overwrite box has Name set to the type name. With two
                    // columns in the panel, each pair fills one row. Both boxes start disabled
                    // until DisplayDataTypeOptions enables them.
                    CheckBox newCheckbox =
                        new CheckBox
                            {
                                Text = dataType.ToString(),
                                Margin = new Padding(50, 0, 0, 0),
                                Enabled = false,
                                Tag = dataType
                            };
                    newCheckbox.CheckedChanged += UpdateControls;
                    DataTypeOptions.Controls.Add(newCheckbox);

                    CheckBox overWriteCheckbox = new CheckBox
                        {
                            Name = dataType.ToString(),
                            Text = "Overwrite",
                            Enabled = false,
                            Tag = dataType
                        };

                    // The Settings Overwrite box starts ticked. DisplayDataTypeOptions never
                    // enables it and never unticks it, so Settings is always imported with
                    // Overwrite.
                    if (dataType.Equals(SyncDataType.Settings))
                    {
                        overWriteCheckbox.Checked = true;
                    }
                    DataTypeOptions.Controls.Add(overWriteCheckbox);
                }
            }

            // Compares each item with the stored direction by value. The loop does not stop at a
            // match, and if nothing matches, no item is selected and Sync stays disabled.
            for (int i = 0; i < Direction.Items.Count; i++)
            {
                if (Direction.Items[i].Equals(_direction))
                {
                    Direction.SelectedIndex = i;
                }
            }

            TransferMethod.SelectedIndex = 0;

            SyncProgressLabel.Text = "";
            SynchProgress.Value = 0;
        }

        /// <summary>
        /// Which boxes can be used depends on the direction. The options are redrawn only once a
        /// transfer method is known.
        /// </summary>
        private void DirectionSelectedIndexChanged(object sender, EventArgs e)
        {
            if (Direction.SelectedItem != null)
            {
                SyncHelper.SetSyncDirection((SyncDirection)Direction.SelectedItem);
            }
            if (SyncHelper.IsTransferMethodSet)
            {
                DisplayDataTypeOptions(SyncHelper.GetDataTypeCapabilitiesOfTransferMethod(), false);
            }

        }

        /// <summary>
        /// Redraws the options only when a direction is also selected, because
        /// DisplayDataTypeOptions reads SyncHelper.Direction.
        /// </summary>
        private void TransferMethodSelectionChanged(object sender, EventArgs e)
        {
            if (TransferMethod.SelectedItem != null)
            {
                SyncHelper.SetTransferMethod((SyncTransferMethod)TransferMethod.SelectedItem);
                if (Direction.SelectedItem != null)
                {
                    DisplayDataTypeOptions(SyncHelper.GetDataTypeCapabilitiesOfTransferMethod(), false);
                }
            }
        }

        private void UpdateControls(object sender, EventArgs e)
        {
            UpdateSyncButtonState();
        }

        /// <summary>
        /// Sync needs both combos selected and no job running, plus either a ticked type box or
        /// Receive direction. The Receive case exists because before a package exists every type
        /// box is disabled and unticked. The test uses SyncHelper.Direction, not the combo box.
        /// </summary>
        private void UpdateSyncButtonState()
        {
            if (Direction.SelectedItem != null && TransferMethod.SelectedItem != null)
            {
                if (!_syncInProgress && (DataTypeSelected() ||
                    SyncHelper.Direction.Equals(SyncDirection.Receive)))
                {
                    SyncButton.Enabled = true;
                }
                else
                {
                    SyncButton.Enabled = false;
                }
            }
            else
            {
                SyncButton.Enabled = false;
            }
        }

        /// <summary>
        /// Returns true at the first ticked box whose text is neither "Overwrite" nor "Preload", so
        /// only type boxes count.
        /// </summary>
        private bool DataTypeSelected()
        {
            foreach (var ctrl in DataTypeOptions.Controls)
            {
                if (ctrl != null)
                {
                    CheckBox checkBox = ctrl as CheckBox;
                    if (checkBox != null && (!checkBox.Text.Equals("Overwrite")) 
						&& (!checkBox.Text.Equals("Preload")) && checkBox.Checked)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Controls are disabled first. Each branch that starts a job returns and leaves them
        /// disabled until a SyncHelper event handler re-enables them. Every other path, such as a
        /// cancelled dialog, a job already running or an empty network target, falls through to
        /// EnableAllControls at the end.
        /// </summary>
        private void SyncButtonClick(object sender, EventArgs e)
        {
            DisableAllControls();

            if (SyncHelper.Direction.Equals(SyncDirection.Send) &&
                SyncHelper.TransferMethodType.Equals(SyncTransferMethod.Filesystem))
            {
                // A filesystem send needs a destination folder. Cancelling the picker restores the
                // controls and starts nothing.
                if (ChooseDestinationFolder.ShowDialog() == DialogResult.Cancel)
                {
                    EnableAllControls();
                    return;
                }
                if (!BackgroundJobManager.IsProcessing(true))
                {
                    BackgroundJobManager.StartJob(
                        () => DoSendSynch(ChooseDestinationFolder.SelectedPath),
                        "Sending..");
                    return;
                }
            }
            if (
                SyncHelper.Direction.Equals(SyncDirection.Receive) &&
                SyncHelper.TransferMethodType.Equals(SyncTransferMethod.Filesystem))
            {
                // PackageCreated selects the receive step. If it is false, an archive file is
                // chosen and extracted; if it is true, the extracted package is imported.
                if (!SyncHelper.PackageCreated)
                {
                    if (ChooseSourceArchive.ShowDialog() == DialogResult.Cancel)
                    {
                        EnableAllControls();
                        return;
                    }
                    if (!BackgroundJobManager.IsProcessing(true))
                    {
                        BackgroundJobManager.StartJob(
                            () => DoReceiveAndExtract(ChooseSourceArchive.FileName),
                            "Receiving..");
                        return;
                    }
                }
                else
                {
                    if (!BackgroundJobManager.IsProcessing(true))
                    {
                        BackgroundJobManager.StartJob(DoImport, "Importing..");
                        return;
                    }
                }
            }
            if (SyncHelper.Direction.Equals(SyncDirection.Send) &&
                SyncHelper.TransferMethodType.Equals(SyncTransferMethod.Network))
            {
                if (!BackgroundJobManager.IsProcessing(true))
                {
                    // The dialog is prefilled with the last target. A non-empty address is
                    // remembered in SyncHelper for next time and then used as the send
                    // destination.
                    SyncNetworkDestinationDialog destinationDialog = 
                        new SyncNetworkDestinationDialog(SyncHelper.LastNetworkSyncTarget);
                    destinationDialog.ShowDialog();
                    
                    if (destinationDialog.TargetAddress.Length > 0)
                    {
                        SyncHelper.LastNetworkSyncTarget = destinationDialog.TargetAddress;
                        BackgroundJobManager.StartJob(
                            () => DoSendSynch(destinationDialog.TargetAddress),
                            "Sending..");
                        return;
                    }
                }
            }
            // Covers a receive over any transfer method other than the filesystem. No source path
            // is chosen, so the source is passed as null.
            if (SyncHelper.Direction.Equals(SyncDirection.Receive))
            {
                if (!SyncHelper.PackageCreated)
                {
                    if (!BackgroundJobManager.IsProcessing(true))
                    {
                        BackgroundJobManager.StartJob(() => DoReceiveAndExtract(null), "Receiving..");
                        return;
                    }
                }
                else
                {
                    if (!BackgroundJobManager.IsProcessing(true))
                    {
                        BackgroundJobManager.StartJob(DoImport, "Importing..");
                        return;
                    }
                }
            }
            // Reached only when no job was started.
            EnableAllControls();

        }

        /// <summary>
        /// Passes the ticked types from GetSelectedDataTypes together with the chosen folder or
        /// network address.
        /// </summary>
        void DoSendSynch(string destination)
        {
            SyncHelper.SendSync(GetSelectedDataTypes(), destination);
        }

        static void DoReceiveAndExtract(string source)
        {
            SyncHelper.ReceiveAndExtractSync(source);
        }

        void DoImport()
        {
            SyncHelper.ImportPackage(GetSelectedImportActions());
        }

        /// <summary>
        /// Overwrite boxes also carry a Tag, so the text check is what excludes them. Ticked type
        /// boxes for types A and B with any Overwrite state return [A, B].
        /// </summary>
        List<SyncDataType> GetSelectedDataTypes()
        {
            List<SyncDataType> dataTypes = new List<SyncDataType>();
            foreach (var ctrl in DataTypeOptions.Controls)
            {
                CheckBox checkBox = ctrl as CheckBox;
                if (checkBox != null)
                {
                    if (checkBox.Tag != null && 
                        (!checkBox.Text.Equals("Overwrite")) && checkBox.Checked)
                    {
                        dataTypes.Add((SyncDataType)checkBox.Tag);
                    }
                }
            }
            return dataTypes;
        }

        /// <summary>
        /// Walks the boxes in creation order and pairs each ticked type box with the Overwrite box
        /// that follows it. Ticked gives Overwrite and unticked gives Merge. Example: A ticked and
        /// its Overwrite unticked, then Settings unticked and its Overwrite ticked. A sets found;
        /// its Overwrite box completes the pair and adds (A, Merge). The unticked Settings clears
        /// found, so its Overwrite box adds nothing. Result: [(A, Merge)].
        /// </summary>
        public List<SyncImportAction> GetSelectedImportActions()
        {
            List<SyncImportAction> actions = new List<SyncImportAction>();

            SyncDataType selectedSyncDataType = default(SyncDataType);
            bool foundDataType = false;
            SynchWriteAction writeAction = SynchWriteAction.Overwrite;
            bool writeActionSet = false;
            foreach (var ctrl in DataTypeOptions.Controls)
            {
                CheckBox checkBox = ctrl as CheckBox;
                if (checkBox != null)
                {
                    if (checkBox.Text.Equals("Overwrite"))
                    {
                        writeAction = (checkBox.Checked) ?
                            SynchWriteAction.Overwrite :
                            SynchWriteAction.Merge;
                        writeActionSet = true;
                    }
                    else if (checkBox.Checked)
                    {
                        selectedSyncDataType = (SyncDataType)checkBox.Tag;
                        foundDataType = true;
                        writeActionSet = false;
                    }
                    else
                    {
                        foundDataType = false;
                    }

                    if (foundDataType && writeActionSet)
                    {
                        actions.Add(new SyncImportAction(selectedSyncDataType, writeAction));
                        foundDataType = false;
                        writeActionSet = false;
                    }
                }
            }
            return actions;
        }

        private delegate void DisplayDataTypeOptionsCallback(List<SyncDataType> dataTypes, bool dataTypeChecked);
        /// <summary>
        /// A null list leaves every box unchanged. Otherwise each box is enabled if some listed
        /// type matches it, by Text for a type box and by Name for an Overwrite box. Matches are
        /// allowed only for Send, or for Receive once a package exists. Overwrite boxes never match
        /// for Send, and the Settings Overwrite box never matches. A Receive before extraction
        /// therefore disables and unticks every type box.
        /// </summary>
        void DisplayDataTypeOptions(List<SyncDataType> dataTypes, bool preselectTheDataTypes)
        {
            if (InvokeRequired)
            {
                DisplayDataTypeOptionsCallback d = DisplayDataTypeOptions;
                Invoke(d, new object[] { dataTypes, preselectTheDataTypes });
                return;
            }
            if (dataTypes != null)
            {
                foreach (var ctrl in DataTypeOptions.Controls)
                {
                    CheckBox checkBox = ctrl as CheckBox;
                    if (checkBox != null)
                    {
						string text = checkBox.Text;
						string name = checkBox.Name;

						bool datatypeCountNot0 = false;

						foreach (var dataType in dataTypes)
						{
							bool directionAllowsSelection =
								(SyncHelper.Direction.Equals(SyncDirection.Receive) &&
								SyncHelper.PackageCreated) ||
								SyncHelper.Direction.Equals(SyncDirection.Send);

							bool textIsPreloadAndDataTypeOptionsIsPreload =
								(text.Equals(dataType.ToString()));

							bool nameIsOverwriteAndDataTypeOptionsIsPreload =
								(text.Equals("Overwrite") && name.Equals(dataType.ToString()));

							bool nameIsOverwriteAndDataTypeOptionsIsOverwrite =
								(text.Equals("Overwrite") && name.Equals(
									SyncDataType.Settings.ToString()));

							bool textIsOverwriteAndSyncDirectionSend =
								(text.Equals("Overwrite") &&
									SyncHelper.Direction.Equals(SyncDirection.Send));

							// A match counts only when the direction allows it and the box is
							// neither the Settings Overwrite box nor an Overwrite box during a
							// Send.
							if (directionAllowsSelection &&
								( (!nameIsOverwriteAndDataTypeOptionsIsOverwrite) && (!textIsOverwriteAndSyncDirectionSend)))
							{
								if (textIsPreloadAndDataTypeOptionsIsPreload ||
									nameIsOverwriteAndDataTypeOptionsIsPreload)
								{
									datatypeCountNot0 = true;
								}
							}
						}

						// Enabled boxes are ticked only when preselecting, and only if they are
						// type boxes. Overwrite boxes keep their state so the user decides between
						// Overwrite and Merge.
						if (datatypeCountNot0)
						{
							checkBox.Enabled = true;
							if (preselectTheDataTypes && !text.Equals("Overwrite"))
							{
								checkBox.Checked = true;
							}
						}
						else
						{
							// Every disabled box is unticked except the Settings Overwrite box,
							// which keeps the tick set in SynchGUILoad.
							if (!text.Equals("Overwrite") || (!name.Equals(
								SyncDataType.Settings.ToString())))
							{
								checkBox.Checked = false;
							}
							checkBox.Enabled = false;
						}
					}
                }
            }
        }

        private delegate void DisableAllControlsCallback();
        /// <summary>
        /// Locks the transfer method, every checkbox and Sync. Cancel stays enabled so a running
        /// job can still be stopped.
        /// </summary>
        void DisableAllControls()
        {
            if (InvokeRequired)
            {
                DisableAllControlsCallback d = DisableAllControls;
                Invoke(d, new object[] { });
                return;
            }
            _syncInProgress = true;
            TransferMethod.Enabled = false;
            foreach (var ctrl in DataTypeOptions.Controls)
            {
                CheckBox checkBox = ctrl as CheckBox;
                if (checkBox != null)
                {
                    checkBox.Enabled = false;
                }
            }
            SyncButton.Enabled = false;
        }

        private delegate void EnableAllControlsCallback();
        /// <summary>
        /// Re-enables the transfer method and recomputes Sync, but not the checkboxes. They stay
        /// disabled until DisplayDataTypeOptions runs again, for example after extraction or a
        /// change of transfer method.
        /// </summary>
        void EnableAllControls()
        {
            if (InvokeRequired)
            {
                EnableAllControlsCallback d = EnableAllControls;
                Invoke(d, new object[] { });
                return;
            }
            _syncInProgress = false;
            TransferMethod.Enabled = true;
            UpdateSyncButtonState();

            CancelSyncButton.Enabled = true;
        }
        /// <summary>
        /// Refuses to close while BackgroundJobManager reports a job. Any other close, including
        /// Close from the success handlers, calls SyncHelper.Cleanup.
        /// </summary>
        private void SynchGUIFormClosing(object sender, FormClosingEventArgs e)
        {
            if (BackgroundJobManager.IsProcessing(true))
            {
                e.Cancel = true;
                return;
            }
            SyncHelper.Cleanup();
        }
        #endregion

        #region Dispose and code-behind code

        /// <summary>
        /// Standard designer disposal: disposes the components container, if present, and then the
        /// base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private IContainer components;
        private GroupBox groupBox1;
        /// <summary>
        /// Two equal-width auto-scrolling columns. Each row holds a type box and its Overwrite box.
        /// </summary>
        private TableLayoutPanel DataTypeOptions;
        private ComboBox Direction;
        private Label label1;
        private Label label2;
        private ComboBox TransferMethod;
        private ProgressBar SynchProgress;
        private Button SyncButton;
        private Button CancelSyncButton;
        private Label SyncProgressLabel;
        /// <summary>
        /// Folder picker for filesystem sends and file picker for filesystem receives, limited to
        /// *.ths archives.
        /// </summary>
        FolderBrowserDialog ChooseDestinationFolder;
        OpenFileDialog ChooseSourceArchive;

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.DataTypeOptions = new System.Windows.Forms.TableLayoutPanel();
            this.Direction = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.TransferMethod = new System.Windows.Forms.ComboBox();
            this.SynchProgress = new System.Windows.Forms.ProgressBar();
            this.SyncButton = new System.Windows.Forms.Button();
            this.CancelSyncButton = new System.Windows.Forms.Button();
            this.SyncProgressLabel = new System.Windows.Forms.Label();
            this.ChooseDestinationFolder = new System.Windows.Forms.FolderBrowserDialog();
            this.ChooseSourceArchive = new System.Windows.Forms.OpenFileDialog();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.DataTypeOptions);
            this.groupBox1.Location = new System.Drawing.Point(21, 91);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(404, 247);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Data";
            // 
            // DataTypeOptions
            // 
            this.DataTypeOptions.AutoScroll = true;
            this.DataTypeOptions.ColumnCount = 2;
            this.DataTypeOptions.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.DataTypeOptions.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.DataTypeOptions.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DataTypeOptions.Location = new System.Drawing.Point(3, 18);
            this.DataTypeOptions.Name = "DataTypeOptions";
            this.DataTypeOptions.RowCount = 5;
            this.DataTypeOptions.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.DataTypeOptions.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.DataTypeOptions.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.DataTypeOptions.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.DataTypeOptions.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.DataTypeOptions.Size = new System.Drawing.Size(398, 226);
            this.DataTypeOptions.TabIndex = 0;
            // 
            // Direction
            // 
            this.Direction.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.Direction.Enabled = false;
            this.Direction.FormattingEnabled = true;
            this.Direction.Location = new System.Drawing.Point(163, 24);
            this.Direction.Name = "Direction";
            this.Direction.Size = new System.Drawing.Size(121, 24);
            this.Direction.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(82, 27);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(64, 17);
            this.label1.TabIndex = 1;
            this.label1.Text = "Direction";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(33, 64);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(113, 17);
            this.label2.TabIndex = 2;
            this.label2.Text = "Transfer Method";
            // 
            // TransferMethod
            // 
            this.TransferMethod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.TransferMethod.FormattingEnabled = true;
            this.TransferMethod.Location = new System.Drawing.Point(163, 61);
            this.TransferMethod.Name = "TransferMethod";
            this.TransferMethod.Size = new System.Drawing.Size(121, 24);
            this.TransferMethod.TabIndex = 3;
            // 
            // SynchProgress
            // 
            this.SynchProgress.Location = new System.Drawing.Point(21, 367);
            this.SynchProgress.Name = "SynchProgress";
            this.SynchProgress.Size = new System.Drawing.Size(404, 23);
            this.SynchProgress.TabIndex = 4;
            // 
            // SyncButton
            // 
            this.SyncButton.Enabled = false;
            this.SyncButton.Location = new System.Drawing.Point(358, 401);
            this.SyncButton.Name = "SyncButton";
            this.SyncButton.Size = new System.Drawing.Size(75, 36);
            this.SyncButton.TabIndex = 5;
            this.SyncButton.Text = "Sync";
            this.SyncButton.UseVisualStyleBackColor = true;
            this.SyncButton.Click += new System.EventHandler(this.SyncButtonClick);
            // 
            // CancelSyncButton
            // 
            this.CancelSyncButton.Location = new System.Drawing.Point(277, 401);
            this.CancelSyncButton.Name = "CancelSyncButton";
            this.CancelSyncButton.Size = new System.Drawing.Size(75, 36);
            this.CancelSyncButton.TabIndex = 6;
            this.CancelSyncButton.Text = "Cancel";
            this.CancelSyncButton.UseVisualStyleBackColor = true;
            this.CancelSyncButton.Click += new System.EventHandler(this.CancelButtonClick);
            // 
            // SyncProgressLabel
            // 
            this.SyncProgressLabel.Location = new System.Drawing.Point(24, 343);
            this.SyncProgressLabel.Name = "SyncProgressLabel";
            this.SyncProgressLabel.Size = new System.Drawing.Size(398, 23);
            this.SyncProgressLabel.TabIndex = 7;
            // 
            // ChooseDestinationFolder
            // 
            this.ChooseDestinationFolder.Description = "Choose export location";
            // 
            // ChooseSourceArchive
            // 
            this.ChooseSourceArchive.Filter = "Synch Archives |*.ths";
            this.ChooseSourceArchive.Title = "Choose Synch Archive To Import";
            // 
            // SyncGUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(446, 447);
            this.Controls.Add(this.SyncProgressLabel);
            this.Controls.Add(this.CancelSyncButton);
            this.Controls.Add(this.SyncButton);
            this.Controls.Add(this.SynchProgress);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.TransferMethod);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.Direction);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "SyncGUI";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Sync Data";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SynchGUIFormClosing);
            this.Load += new System.EventHandler(this.SynchGUILoad);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
