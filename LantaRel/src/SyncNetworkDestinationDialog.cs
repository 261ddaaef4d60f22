/*
 * Prompts for a sync target IP address and exposes it through TargetAddress after the dialog
 * closes. The constructor builds the controls and can prefill the last target. Every text edit
 * re-runs IsTargetValid to enable or disable Ok. Ok, or Enter on a valid address, both go through
 * CommitTarget, which stores the text and closes. Cancel closes without storing, so TargetAddress
 * keeps its initial empty value.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Net;

namespace LantaRel
{
    public class SyncNetworkDestinationDialog : Form
    {
        private IContainer components;
        private TextBox TargetAddressInput;
        private Label label1;
        private Button OkButton;
        private Button CancelTargetButton;

        public string TargetAddress { get { return _targetAddress;}}
        private string _targetAddress = "";
        public SyncNetworkDestinationDialog(string lastTarget)
        {
            // Runs before the prefill so the TextChanged handler is already attached, which lets
            // Ok become enabled when lastTarget is valid.
            InitializeComponent();
            if (!String.IsNullOrEmpty(lastTarget))
            {
                TargetAddressInput.Text = lastTarget;
            }
        }

        private void CancelTargetButtonClick(object sender, EventArgs e)
        {
            this.Close();
        }

        private void OkButtonClick(object sender, EventArgs e)
        {
            CommitTarget();
        }

        private void CommitTarget()
        {
            _targetAddress = TargetAddressInput.Text;
            this.Close();
        }

        private void TargetAddressInputTextChanged(object sender, EventArgs e)
        {
            OkButton.Enabled = IsTargetValid(TargetAddressInput.Text);
        }

        private static bool IsTargetValid(string target)
        {
            var parts = target.Split('.');
            if (parts.Length == 4)
            {
                IPAddress address;
                if (IPAddress.TryParse(target, out address))
                {
                    switch (address.AddressFamily)
                    {
                        case System.Net.Sockets.AddressFamily.InterNetwork:
                            return true;
                        case System.Net.Sockets.AddressFamily.InterNetworkV6:
                            return true;
                    }
                }
            }
            return false;
        }

        private void TargetAddressInputKeyPress(object sender, KeyPressEventArgs e)
        {
            // 13 is the carriage return sent by Enter; when the address is invalid, Enter does
            // nothing.
            if (e.KeyChar == 13)
            {
                if (IsTargetValid(TargetAddressInput.Text))
                {
                    CommitTarget();
                }
            }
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
            this.TargetAddressInput = new TextBox();
            this.label1 = new Label();
            this.OkButton = new Button();
            this.CancelTargetButton = new Button();
            this.SuspendLayout();
            // 
            // TargetAddressInput
            // 
            this.TargetAddressInput.Location = new Point(15, 40);
            this.TargetAddressInput.Name = "TargetAddressInput";
            this.TargetAddressInput.Size = new Size(255, 22);
            this.TargetAddressInput.TabIndex = 0;
            this.TargetAddressInput.TextChanged += new EventHandler(this.TargetAddressInputTextChanged);
            this.TargetAddressInput.KeyPress += new KeyPressEventHandler(this.TargetAddressInputKeyPress);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 20);
            this.label1.Name = "label1";
            this.label1.Size = new Size(132, 17);
            this.label1.TabIndex = 1;
            this.label1.Text = "Target (IP Address)";
            // 
            // OkButton
            // 
            this.OkButton.Enabled = false;
            this.OkButton.Location = new Point(195, 81);
            this.OkButton.Name = "OkButton";
            this.OkButton.Size = new Size(75, 27);
            this.OkButton.TabIndex = 2;
            this.OkButton.Text = "Ok";
            this.OkButton.UseVisualStyleBackColor = true;
            this.OkButton.Click += new EventHandler(this.OkButtonClick);
            // 
            // CancelTargetButton
            // 
            this.CancelTargetButton.Location = new Point(114, 81);
            this.CancelTargetButton.Name = "CancelTargetButton";
            this.CancelTargetButton.Size = new Size(75, 27);
            this.CancelTargetButton.TabIndex = 3;
            this.CancelTargetButton.Text = "Cancel";
            this.CancelTargetButton.UseVisualStyleBackColor = true;
            this.CancelTargetButton.Click += new EventHandler(this.CancelTargetButtonClick);
            // 
            // SyncNetworkDestinationDialog
            // 
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(282, 119);
            this.Controls.Add(this.CancelTargetButton);
            this.Controls.Add(this.OkButton);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.TargetAddressInput);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SyncNetworkDestinationDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Choose Target";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
