/*
 * Shows a fixed-size dialog with RTF release notes in a read-only box and the previous version in
 * a bold label. The constructor fills both after InitializeComponent has created the controls. Ok
 * simply closes the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LantaRel
{
    public class WhatsNewGUI : Form
    {
        private IContainer components;
        private Button OkButton;
        private RichTextBox WhatsNewTextBox;
        private Label label1;
        private Label PreviousVersionLabel;

        public WhatsNewGUI(string whatsNewText, string previousVersion)
        {
            InitializeComponent();
            // A null or empty version leaves the label blank rather than showing the designer's
            // "?" placeholder.
            PreviousVersionLabel.Text = previousVersion;
            // The caller must pass RTF markup; setting Rtf to plain text raises an
            // ArgumentException.
            WhatsNewTextBox.Rtf = whatsNewText;
        }

        private void OkButton_Click(object sender, EventArgs e)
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
            this.OkButton = new Button();
            this.WhatsNewTextBox = new RichTextBox();
            this.label1 = new Label();
            this.PreviousVersionLabel = new Label();
            this.SuspendLayout();
            // 
            // OkButton
            // 
            this.OkButton.Location = new Point(601, 398);
            this.OkButton.Name = "OkButton";
            this.OkButton.Size = new Size(75, 47);
            this.OkButton.TabIndex = 0;
            this.OkButton.Text = "Ok";
            this.OkButton.UseVisualStyleBackColor = true;
            this.OkButton.Click += new EventHandler(this.OkButton_Click);
            // 
            // WhatsNewTextBox
            // 
            this.WhatsNewTextBox.Location = new Point(28, 23);
            this.WhatsNewTextBox.Name = "WhatsNewTextBox";
            this.WhatsNewTextBox.ReadOnly = true;
            this.WhatsNewTextBox.Size = new Size(633, 352);
            this.WhatsNewTextBox.TabIndex = 1;
            this.WhatsNewTextBox.Text = "";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(52, 406);
            this.label1.Name = "label1";
            this.label1.Size = new Size(117, 17);
            this.label1.TabIndex = 2;
            this.label1.Text = "Previous version:";
            // 
            // PreviousVersionLabel
            // 
            this.PreviousVersionLabel.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.PreviousVersionLabel.Location = new Point(175, 406);
            this.PreviousVersionLabel.Name = "PreviousVersionLabel";
            this.PreviousVersionLabel.Size = new Size(100, 23);
            this.PreviousVersionLabel.TabIndex = 3;
            this.PreviousVersionLabel.Text = "?";
            // 
            // WhatsNewGUI
            // 
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(688, 457);
            this.Controls.Add(this.PreviousVersionLabel);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.WhatsNewTextBox);
            this.Controls.Add(this.OkButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WhatsNewGUI";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "What's New";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
