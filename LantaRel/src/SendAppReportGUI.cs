/*
 * Gathers a problem description and a contact email, checks them through ApplicationLogic and
 * starts a background send of the application report. The dialog subscribes to
 * SendAppReportFinishedEvent when it is built and unsubscribes in FormClosing. Between Send and
 * that event, ToggleControls(false) locks the inputs. The finished handler moves itself onto the
 * UI thread, shows the outcome, closes on success and unlocks the controls.
 */
#region

using System; 
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using APICommon;
using APICommon.Common;
using Core;

#endregion

namespace LantaRel
{
    /// <summary>
    /// Collects a problem description and contact email, then sends the application report in the
    /// background.
    /// </summary>
    public class SendAppReportGUI : Form
    {
        /// <summary>
        /// Supplies the stored email, the input check, the report send and the finished event this
        /// dialog listens to.
        /// </summary>
        private readonly ApplicationLogic _applicationController;

        private IContainer components;
        private TableLayoutPanel tableLayoutPanel1;
        private Button SendButton;
        private Button CancelSendButton;
        private Label label1;
        private Label label2;
        private TextBox EmailTextBox;
        private TextBox ProblemDescriptionTextBox;
        private Label label3;

        public SendAppReportGUI(ApplicationLogic applicationController)
        {
            InitializeComponent();

            _applicationController = applicationController;

            // The stored address is filled in so the user only has to confirm it.
            EmailTextBox.Text = _applicationController.GetUsersEmailAddress();

            // Unsubscribed in the FormClosing handler so the controller stops calling into a
            // closed dialog.
            _applicationController.SendAppReportFinishedEvent += HandleSendAppReportFinishedEvent;
        }

        /// <summary>
        /// Close raises FormClosing, which removes the event subscription; ToggleControls disables
        /// this button while a send is in progress.
        /// </summary>
        private void CancelButtonClick(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The input check runs before the background-job check, so an incomplete form shows the
        /// warning even while another job is running.
        /// </summary>
        private void SendButtonClick(object sender, EventArgs e)
        {
            // When the check fails, nothing is sent and the controls stay editable.
            if (!_applicationController.SufficientApplicationReportContextInfo(EmailTextBox.Text,
                                                                               ProblemDescriptionTextBox.Text))
            {
                GUIHelper.ShowMessage("Sollavan application report",
                                      "Please provide a problem description and an email address so we can contact you",
                                      MessageType.Warning, MessageButtons.OK);
                return;
            }


            // Sending starts only when the background job manager reports no job running;
            // otherwise the click does nothing.
            if (!BackgroundJobManager.IsProcessing(true))
            {
                // Disabling first blocks a second click from sending twice; the finished handler
                // enables them again.
                ToggleControls(false);
                // The outcome comes back later through SendAppReportFinishedEvent, which
                // HandleSendAppReportFinishedEvent handles.
                _applicationController.SendApplicationReportAsync(
                        EmailTextBox.Text,
                        ProblemDescriptionTextBox.Text);
            }
        }


        /// <summary>
        /// Invoke blocks the calling thread until the re-entered call finishes on the UI thread,
        /// where InvokeRequired is false and the else branch does the work.
        /// </summary>
        private void HandleSendAppReportFinishedEvent(SendCrashReportResult sendResult)
        {
            // The event can arrive on a worker thread, so it is re-run on the UI thread before
            // touching controls.
            if (InvokeRequired)
            {
                var d = new HandleSendAppReportFinishedEventCallback(HandleSendAppReportFinishedEvent);
                Invoke(d, new object[] {sendResult});
            }
            else
            {
                            if (sendResult.Successful)
            {
                GUIHelper.ShowMessage("Sollavan application report",
                                      "Application data has been collected and a report sent to Sollavan support, thank you." + 
                                      "\n\nSomeone will investigate it as quickly as possible.",
                                      MessageType.Information, MessageButtons.OK);
                // Close raises FormClosing, which unsubscribes this handler; execution still
                // continues to the ToggleControls call below.
                Close();
            }
            else
            {
                // On failure the dialog stays open with the entered text kept, so the user can
                // retry.
                GUIHelper.ShowMessage("Sollavan application report",
                                      "Failed sending application report\n" + sendResult.Message, MessageType.Error, MessageButtons.OK);
            }

            // Runs after both outcomes; after a failure it restores the Send label and makes the
            // text boxes editable again.
            ToggleControls(true);
            }
        }


                /// <summary>
                /// The only switch between the idle and sending states. Passing false shows
                /// "Sending..", disables both buttons and makes the text boxes read-only. Read-only
                /// rather than disabled keeps the entered text selectable.
                /// </summary>
                private void ToggleControls(bool enabled)
                {
                    SendButton.Text = enabled ? "Send" : "Sending..";
                    CancelSendButton.Enabled = enabled;
                    SendButton.Enabled = enabled;
                    EmailTextBox.ReadOnly = !enabled;
                    ProblemDescriptionTextBox.ReadOnly = !enabled;
                }


        /// <summary>
        /// Every Close call passes through here, whether from Cancel, a successful send or the
        /// window's close box, so the subscription never outlives the dialog.
        /// </summary>
        private void SendAppReportGUIFormClosing(object sender, FormClosingEventArgs e)
        {
            _applicationController.SendAppReportFinishedEvent -= HandleSendAppReportFinishedEvent;
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Builds a six-row table: notice text, description label, a description box that takes the
        /// spare height, email label, email box, then Cancel and Send. FormClosing is wired here.
        /// </summary>
        private void InitializeComponent()
        {
            tableLayoutPanel1 = new TableLayoutPanel();
            SendButton = new Button();
            CancelSendButton = new Button();
            label1 = new Label();
            label2 = new Label();
            EmailTextBox = new TextBox();
            ProblemDescriptionTextBox = new TextBox();
            label3 = new Label();
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 2;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
            tableLayoutPanel1.Controls.Add(SendButton, 1, 5);
            tableLayoutPanel1.Controls.Add(CancelSendButton, 0, 5);
            tableLayoutPanel1.Controls.Add(label1, 0, 1);
            tableLayoutPanel1.Controls.Add(label2, 0, 3);
            tableLayoutPanel1.Controls.Add(EmailTextBox, 0, 4);
            tableLayoutPanel1.Controls.Add(ProblemDescriptionTextBox, 0, 2);
            tableLayoutPanel1.Controls.Add(label3, 0, 0);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(0, 0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 6;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tableLayoutPanel1.Size = new Size(484, 316);
            tableLayoutPanel1.TabIndex = 0;
            // 
            // SendButton
            // 
            SendButton.Anchor = AnchorStyles.Right;
            SendButton.Location = new Point(406, 289);
            SendButton.Name = "SendButton";
            SendButton.Size = new Size(75, 23);
            SendButton.TabIndex = 0;
            SendButton.Text = "Send";
            SendButton.UseVisualStyleBackColor = true;
            SendButton.Click += SendButtonClick;
            // 
            // CancelSendButton
            // 
            CancelSendButton.Anchor = AnchorStyles.Right;
            CancelSendButton.Location = new Point(306, 289);
            CancelSendButton.Name = "CancelSendButton";
            CancelSendButton.Size = new Size(75, 23);
            CancelSendButton.TabIndex = 1;
            CancelSendButton.Text = "Cancel";
            CancelSendButton.UseVisualStyleBackColor = true;
            CancelSendButton.Click += CancelButtonClick;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(3, 40);
            label1.Name = "label1";
            label1.Size = new Size(107, 13);
            label1.TabIndex = 2;
            label1.Text = "Describe the problem";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(3, 236);
            label2.Name = "label2";
            label2.Size = new Size(77, 13);
            label2.TabIndex = 3;
            label2.Text = "Contact (email)";
            // 
            // EmailTextBox
            // 
            EmailTextBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            tableLayoutPanel1.SetColumnSpan(EmailTextBox, 2);
            EmailTextBox.Location = new Point(3, 261);
            EmailTextBox.Name = "EmailTextBox";
            EmailTextBox.Size = new Size(478, 20);
            EmailTextBox.TabIndex = 4;
            // 
            // ProblemDescriptionTextBox
            // 
            tableLayoutPanel1.SetColumnSpan(ProblemDescriptionTextBox, 2);
            ProblemDescriptionTextBox.Dock = DockStyle.Fill;
            ProblemDescriptionTextBox.Location = new Point(3, 63);
            ProblemDescriptionTextBox.Multiline = true;
            ProblemDescriptionTextBox.Name = "ProblemDescriptionTextBox";
            ProblemDescriptionTextBox.Size = new Size(478, 170);
            ProblemDescriptionTextBox.TabIndex = 5;
            // 
            // label3
            // 
            label3.AutoSize = true;
            tableLayoutPanel1.SetColumnSpan(label3, 2);
            label3.Dock = DockStyle.Fill;
            label3.Font = new Font("Microsoft Sans Serif", 7f, FontStyle.Regular, GraphicsUnit.Point, 0);
            label3.Location = new Point(3, 0);
            label3.Name = "label3";
            label3.Size = new Size(478, 40);
            label3.TabIndex = 6;
            label3.Text = "This will send an application report to support containing logs and information about the state of Sollavan to help diagnose a problem you are experiencing.";
            // 
            // SendAppReportGUI
            // 
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(484, 316);
            Controls.Add(tableLayoutPanel1);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SendAppReportGUI";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Send Application Report";
            FormClosing += SendAppReportGUIFormClosing;
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>
        /// Matches the signature of HandleSendAppReportFinishedEvent so the handler can be passed
        /// to Invoke.
        /// </summary>
        private delegate void HandleSendAppReportFinishedEventCallback(SendCrashReportResult sendResult);
    }
}
