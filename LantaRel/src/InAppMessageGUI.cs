/*
 * Shows a web-hosted message in an embedded browser and lets the user dismiss it or follow one of
 * its action buttons, reporting read or action-taken back to ApplicationLogic. The constructor
 * points the browser at the message address with the app instance id added as the appid query
 * parameter. When a page finishes loading, DocumentCompleted either builds the action buttons or
 * swaps in a local error page. _messageDisplayed is the shared gate: only ShowActionButtons sets
 * it true, and both the Ok and action handlers check it before reporting, so a message whose page
 * never loaded stays unread.
 */
#region

using System; 
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using APICommon.InAppMessaging;
using Core;

#endregion

namespace LantaRel
{
    /// <summary>
    /// Dialog that shows a web-hosted message and records read or action-taken only after the page
    /// has loaded.
    /// </summary>
    public class InAppMessageGUI : Form
    {
        private readonly InAppMessage _message;
        private readonly ApplicationLogic _appLogic;
        /// <summary>
        /// Set true only by ShowActionButtons and set false for error pages, and both report calls
        /// to ApplicationLogic check it.
        /// </summary>
        private bool _messageDisplayed;

        private IContainer components;
        private Button OkButton;
        private WebBrowser InAppMessageBrowser;
        private TableLayoutPanel tableLayoutPanel1;
        private FlowLayoutPanel ActionButtonLayoutPanel;



        public InAppMessageGUI(ApplicationLogic appLogic, InAppMessage message)
        {
            // Must run first so the browser control exists before its Url is assigned below.
            InitializeComponent();

            _message = message;
            _appLogic = appLogic;

            try
            {
                // A malformed address makes the Uri constructor throw; the error page is shown
                // instead and the message is never marked read.
                InAppMessageBrowser.Url = new Uri(_message.MessageURL + "?appid=" + _appLogic.GetAppInstanceID());
                // Mono's WebBrowser has no page engine on Unix: it loads no page and raises no
                // DocumentCompleted, so there the message counts as shown once the dialog is.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    Shown += (sender, e) => ShowActionButtons();
                }
            }
            catch (Exception)
            {
                _messageDisplayed = false;
                SetDocumentError();
            }
        }


              
        private void OkButtonClick(object sender, EventArgs e)
        {
            // Closing before the page loaded leaves the message unread, so it can be offered
            // again.
            if(_messageDisplayed)
                _appLogic.MarkInAppMessageRead(_message);

            Close();
        }


        /// <summary>
        /// Runs for the real page and for the local error page alike, since assigning DocumentText
        /// loads a document too; the checks below tell them apart.
        /// </summary>
        private void InAppMessageBrowserDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // The local error page set by SetDocumentError is not the message itself.
            if (InAppMessageBrowser.Document != null && InAppMessageBrowser.Document.Title.Equals("Message Not Found"))
            {
                _messageDisplayed = false;
                return;
            }
            // A page titled exactly "404 Not Found" counts as missing, and no action buttons are
            // built for it.
            if (InAppMessageBrowser.Document != null && !InAppMessageBrowser.Document.Title.Equals("404 Not Found"))
            {
                ShowActionButtons();
            }
            else
            {
                // A null Document also lands here; the error page then raises this handler again
                // and stops at the first check, so this does not repeat.
                SetDocumentError();
            }
        }


        /// <summary>
        /// Builds one button per ActionButtons entry in list order; with right-to-left flow the
        /// first entry ends up rightmost, next to Ok.
        /// </summary>
        private void ShowActionButtons()
        {
            // Clearing first stops duplicate buttons when DocumentCompleted fires more than
            // once.
            ActionButtonLayoutPanel.Controls.Clear();

            foreach (var action in _message.ActionButtons)
            {
                // Tag carries the target string that ActionButtonClick reads back, and GrowOnly
                // lets a long label widen its button.
                var btn = new Button {Text = action.Text, Tag = action.Target, BackColor = SystemColors.ControlLight, ForeColor = SystemColors.ControlText, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly};
                btn.Click += ActionButtonClick;
                ActionButtonLayoutPanel.Controls.Add(btn);
            }

            // Set only after the buttons exist, so an exception while building them leaves the
            // message unread.
            _messageDisplayed = true;
        }


        private void ActionButtonClick(object sender, EventArgs e)
        {
            var btn = sender as Button;

            if (btn != null)
            {
                // Tag holds the target stored when the button was built.
                string target = btn.Tag as string;

                NetworkHelper.OpenURLInBrowser(target, ApplicationLogic.ApplicationInstanceId);

                // The link opens either way, but the action is recorded and the dialog closed only
                // for a loaded message.
                if (_messageDisplayed)
                {
                    _appLogic.MarkInAppMessageActionTaken(_message, target);
                    Close();
                }
            }
        }


        /// <summary>
        /// The title here must match the string DocumentCompleted checks; if one changes without
        /// the other, the error page would count as a displayed message.
        /// </summary>
        private void SetDocumentError()
        {
            InAppMessageBrowser.DocumentText =
                "<html><head><title>Message Not Found</title></head>" +
                "<body style=\"background-color: black; color: white; font-family: Calibri;\">" +
                "<h1>Message not found, there may be a problem with your internet connection or the Sollavan website</h1></body></html>";
        }


        /// <summary>
        /// The base Form disposes the child controls; this step only releases the designer
        /// container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Lays out a two-row table: the browser fills the first row across both columns, and the
        /// 50-pixel second row holds the action buttons on the left and Ok on the right.
        /// </summary>
        private void InitializeComponent()
        {
            OkButton = new Button();
            InAppMessageBrowser = new WebBrowser();
            tableLayoutPanel1 = new TableLayoutPanel();
            ActionButtonLayoutPanel = new FlowLayoutPanel();
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // OkButton
            // 
            OkButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            OkButton.BackColor = SystemColors.ControlLight;
            OkButton.Location = new Point(633, 429);
            OkButton.Name = "OkButton";
            OkButton.Size = new Size(52, 25);
            OkButton.TabIndex = 0;
            OkButton.Text = "Ok";
            OkButton.UseVisualStyleBackColor = false;
            OkButton.Click += OkButtonClick;
            // 
            // InAppMessageBrowser
            // 
            InAppMessageBrowser.AllowWebBrowserDrop = false;
            tableLayoutPanel1.SetColumnSpan(InAppMessageBrowser, 2);
            InAppMessageBrowser.Dock = DockStyle.Fill;
            InAppMessageBrowser.IsWebBrowserContextMenuEnabled = false;
            InAppMessageBrowser.Location = new Point(3, 3);
            InAppMessageBrowser.MinimumSize = new Size(20, 20);
            InAppMessageBrowser.Name = "InAppMessageBrowser";
            InAppMessageBrowser.ScriptErrorsSuppressed = true;
            InAppMessageBrowser.Size = new Size(682, 401);
            InAppMessageBrowser.TabIndex = 1;
            InAppMessageBrowser.DocumentCompleted += InAppMessageBrowserDocumentCompleted;
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 2;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 85.17442f));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14.82558f));
            tableLayoutPanel1.Controls.Add(InAppMessageBrowser, 0, 0);
            tableLayoutPanel1.Controls.Add(OkButton, 1, 1);
            tableLayoutPanel1.Controls.Add(ActionButtonLayoutPanel, 0, 1);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(0, 0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 2;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
            tableLayoutPanel1.Size = new Size(688, 457);
            tableLayoutPanel1.TabIndex = 2;
            // 
            // ActionButtonLayoutPanel
            // 
            ActionButtonLayoutPanel.AutoSize = true;
            ActionButtonLayoutPanel.Dock = DockStyle.Right;
            ActionButtonLayoutPanel.FlowDirection = FlowDirection.RightToLeft;
            ActionButtonLayoutPanel.Location = new Point(582, 410);
            ActionButtonLayoutPanel.Name = "ActionButtonLayoutPanel";
            ActionButtonLayoutPanel.Size = new Size(0, 44);
            ActionButtonLayoutPanel.TabIndex = 2;
            // 
            // InAppMessageGUI
            // 
            AutoScaleDimensions = new SizeF(8f, 16f);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(22, 22, 22);
            ClientSize = new Size(688, 457);
            Controls.Add(tableLayoutPanel1);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "InAppMessageGUI";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Sollavan Message";
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
