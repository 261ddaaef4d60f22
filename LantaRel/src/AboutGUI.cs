/*
 * Shows an About dialog whose product line and version box are filled in the constructor after the
 * designer layout is built. The licence link has no controller of its own, so it borrows the
 * controller of an open main window to find the page address.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Core;
using LantaRel.Properties;

namespace LantaRel
{
    /// <summary>
    /// About box: program version, the detailed version information Core collects at start-up and
    /// a link to the licence agreement.
    /// </summary>
    public class AboutGUI : Form
    {
        private IContainer components;
        private PictureBox LogoPictureBox;
        private Label ProductLabel;
        private TextBox VersionInformationTextBox;
        private LinkLabel EULALinkLabel;
        private Button OkButton;

        public AboutGUI()
        {
            InitializeComponent();

            // The version comes from the assembly that holds AboutGUI, replacing the plain
            // "Sollavan" text the designer sets.
            ProductLabel.Text = "Sollavan " + typeof(AboutGUI).Assembly.GetName().Version;
            // A multiline TextBox only breaks lines on Environment.NewLine, so the bare "\n"
            // separators in Core's text are converted first.
            VersionInformationTextBox.Text = ApplicationLogic.DetailedVersionInformation.Replace("\n", Environment.NewLine);
        }

        private void EULALinkLabelLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // When no main window is open, the click does nothing.
            MainGUI mainGUI = Application.OpenForms.OfType<MainGUI>().FirstOrDefault();
            if (mainGUI != null)
            {
                NetworkHelper.OpenURLInBrowser(mainGUI.ApplicationController.GetEULAPageUrl());
            }
        }

        private void OkButtonClick(object sender, EventArgs e)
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

        private void InitializeComponent()
        {
            LogoPictureBox = new PictureBox();
            ProductLabel = new Label();
            VersionInformationTextBox = new TextBox();
            EULALinkLabel = new LinkLabel();
            OkButton = new Button();
            ((ISupportInitialize)LogoPictureBox).BeginInit();
            SuspendLayout();
            // 
            // LogoPictureBox
            // 
            LogoPictureBox.Image = Resources.logo_withouttext_128x128;
            LogoPictureBox.Location = new Point(12, 12);
            LogoPictureBox.Name = "LogoPictureBox";
            LogoPictureBox.Size = new Size(128, 128);
            LogoPictureBox.TabStop = false;
            // 
            // ProductLabel
            // 
            ProductLabel.AutoSize = true;
            ProductLabel.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            ProductLabel.Location = new Point(152, 12);
            ProductLabel.Name = "ProductLabel";
            ProductLabel.Text = "Sollavan";
            // 
            // VersionInformationTextBox
            // 
            VersionInformationTextBox.Location = new Point(155, 42);
            VersionInformationTextBox.Multiline = true;
            VersionInformationTextBox.Name = "VersionInformationTextBox";
            VersionInformationTextBox.ReadOnly = true;
            VersionInformationTextBox.ScrollBars = ScrollBars.Vertical;
            VersionInformationTextBox.Size = new Size(330, 180);
            VersionInformationTextBox.TabIndex = 1;
            // 
            // EULALinkLabel
            // 
            EULALinkLabel.AutoSize = true;
            EULALinkLabel.Location = new Point(152, 236);
            EULALinkLabel.Name = "EULALinkLabel";
            EULALinkLabel.TabIndex = 2;
            EULALinkLabel.TabStop = true;
            EULALinkLabel.Text = "End User Licence Agreement";
            EULALinkLabel.LinkClicked += EULALinkLabelLinkClicked;
            // 
            // OkButton
            // 
            OkButton.Location = new Point(410, 230);
            OkButton.Name = "OkButton";
            OkButton.Size = new Size(75, 27);
            OkButton.TabIndex = 0;
            OkButton.Text = "Ok";
            OkButton.UseVisualStyleBackColor = true;
            OkButton.Click += OkButtonClick;
            // 
            // AboutGUI
            // 
            AcceptButton = OkButton;
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(497, 269);
            Controls.Add(LogoPictureBox);
            Controls.Add(ProductLabel);
            Controls.Add(VersionInformationTextBox);
            Controls.Add(EULALinkLabel);
            Controls.Add(OkButton);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AboutGUI";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "About Sollavan";
            ((ISupportInitialize)LogoPictureBox).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
