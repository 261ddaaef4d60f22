using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using APICommon.Common;
using Core;

namespace LantaRel
{
    /// <summary>
    /// Proxy settings. Edits go to a copy of the settings that is saved only on Ok; the caller
    /// applies the proxy when NetworkSettingsChanged is set.
    /// </summary>
    public class NetworkSettingsGUI : Form
    {
        private readonly ApplicationLogic _applicationController;
        private readonly DLL_Settings _tempSettings;

        public bool NetworkSettingsChanged;

        private IContainer components;
        private CheckBox UseProxyCheckBox;
        private Label ProxyAddressLabel;
        private TextBox ProxyAddressTextBox;
        private Label ProxyUsernameLabel;
        private TextBox ProxyUsernameTextBox;
        private Label ProxyPasswordLabel;
        private TextBox ProxyPasswordTextBox;
        private Button OkButton;
        private Button CancelFormButton;

        public NetworkSettingsGUI(ApplicationLogic applicationController)
        {
            InitializeComponent();

            _applicationController = applicationController;
            // Edits go to this copy, so Cancel or closing the window leaves the live settings
            // untouched.
            _tempSettings = ObjectCopier.Clone(_applicationController.GetApplicationSettings());

            UseProxyCheckBox.Checked = _tempSettings.UseProxy;
            ProxyAddressTextBox.Text = _tempSettings.ProxyAddress;
            ProxyUsernameTextBox.Text = _tempSettings.ProxyUsername;
            ProxyPasswordTextBox.Text = _tempSettings.ProxyPassword;
            // Setting Checked to false raises no CheckedChanged when the box is already unchecked,
            // so the fields' enabled state must be set here explicitly.
            UpdateProxyFieldsState();
        }

        private void UseProxyCheckBoxCheckedChanged(object sender, EventArgs e)
        {
            UpdateProxyFieldsState();
        }

        private void UpdateProxyFieldsState()
        {
            ProxyAddressTextBox.Enabled = UseProxyCheckBox.Checked;
            ProxyUsernameTextBox.Enabled = UseProxyCheckBox.Checked;
            ProxyPasswordTextBox.Enabled = UseProxyCheckBox.Checked;
        }

        private void OkButtonClick(object sender, EventArgs e)
        {
            // Address and credentials are saved even when the proxy is off, so they survive
            // unchecking.
            _tempSettings.UseProxy = UseProxyCheckBox.Checked;
            _tempSettings.ProxyAddress = ProxyAddressTextBox.Text.Trim();
            _tempSettings.ProxyUsername = ProxyUsernameTextBox.Text.Trim();
            // The password is stored exactly as typed, spaces included; only the address and
            // username are trimmed.
            _tempSettings.ProxyPassword = ProxyPasswordTextBox.Text;

            _applicationController.SetAndSaveApplicationSettings(_tempSettings);
            // Set only after saving, so if the save throws, the flag stays false.
            NetworkSettingsChanged = true;

            Close();
        }

        private void CancelFormButtonClick(object sender, EventArgs e)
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
            UseProxyCheckBox = new CheckBox();
            ProxyAddressLabel = new Label();
            ProxyAddressTextBox = new TextBox();
            ProxyUsernameLabel = new Label();
            ProxyUsernameTextBox = new TextBox();
            ProxyPasswordLabel = new Label();
            ProxyPasswordTextBox = new TextBox();
            OkButton = new Button();
            CancelFormButton = new Button();
            SuspendLayout();
            // 
            // UseProxyCheckBox
            // 
            UseProxyCheckBox.AutoSize = true;
            UseProxyCheckBox.Location = new Point(15, 15);
            UseProxyCheckBox.Name = "UseProxyCheckBox";
            UseProxyCheckBox.TabIndex = 0;
            UseProxyCheckBox.Text = "Use a proxy server";
            UseProxyCheckBox.CheckedChanged += UseProxyCheckBoxCheckedChanged;
            // 
            // ProxyAddressLabel
            // 
            ProxyAddressLabel.AutoSize = true;
            ProxyAddressLabel.Location = new Point(15, 52);
            ProxyAddressLabel.Name = "ProxyAddressLabel";
            ProxyAddressLabel.Text = "Address:";
            // 
            // ProxyAddressTextBox
            // 
            ProxyAddressTextBox.Location = new Point(110, 49);
            ProxyAddressTextBox.Name = "ProxyAddressTextBox";
            ProxyAddressTextBox.Size = new Size(260, 22);
            ProxyAddressTextBox.TabIndex = 1;
            // 
            // ProxyUsernameLabel
            // 
            ProxyUsernameLabel.AutoSize = true;
            ProxyUsernameLabel.Location = new Point(15, 84);
            ProxyUsernameLabel.Name = "ProxyUsernameLabel";
            ProxyUsernameLabel.Text = "Username:";
            // 
            // ProxyUsernameTextBox
            // 
            ProxyUsernameTextBox.Location = new Point(110, 81);
            ProxyUsernameTextBox.Name = "ProxyUsernameTextBox";
            ProxyUsernameTextBox.Size = new Size(260, 22);
            ProxyUsernameTextBox.TabIndex = 2;
            // 
            // ProxyPasswordLabel
            // 
            ProxyPasswordLabel.AutoSize = true;
            ProxyPasswordLabel.Location = new Point(15, 116);
            ProxyPasswordLabel.Name = "ProxyPasswordLabel";
            ProxyPasswordLabel.Text = "Password:";
            // 
            // ProxyPasswordTextBox
            // 
            ProxyPasswordTextBox.Location = new Point(110, 113);
            ProxyPasswordTextBox.Name = "ProxyPasswordTextBox";
            ProxyPasswordTextBox.Size = new Size(260, 22);
            ProxyPasswordTextBox.TabIndex = 3;
            ProxyPasswordTextBox.UseSystemPasswordChar = true;
            // 
            // OkButton
            // 
            OkButton.Location = new Point(214, 152);
            OkButton.Name = "OkButton";
            OkButton.Size = new Size(75, 27);
            OkButton.TabIndex = 4;
            OkButton.Text = "Ok";
            OkButton.UseVisualStyleBackColor = true;
            OkButton.Click += OkButtonClick;
            // 
            // CancelFormButton
            // 
            CancelFormButton.Location = new Point(295, 152);
            CancelFormButton.Name = "CancelFormButton";
            CancelFormButton.Size = new Size(75, 27);
            CancelFormButton.TabIndex = 5;
            CancelFormButton.Text = "Cancel";
            CancelFormButton.UseVisualStyleBackColor = true;
            CancelFormButton.Click += CancelFormButtonClick;
            // 
            // NetworkSettingsGUI
            // 
            AcceptButton = OkButton;
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = CancelFormButton;
            ClientSize = new Size(385, 192);
            Controls.Add(UseProxyCheckBox);
            Controls.Add(ProxyAddressLabel);
            Controls.Add(ProxyAddressTextBox);
            Controls.Add(ProxyUsernameLabel);
            Controls.Add(ProxyUsernameTextBox);
            Controls.Add(ProxyPasswordLabel);
            Controls.Add(ProxyPasswordTextBox);
            Controls.Add(OkButton);
            Controls.Add(CancelFormButton);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "NetworkSettingsGUI";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Network Settings";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
