using System;
using System.Drawing;
using System.Windows.Forms;
using LantaRel.Properties;

namespace LantaRel
{
    /// <summary>
    /// Borderless topmost window shown while the program loads, with a status line under the
    /// background picture. Only one exists at a time; every call is safe when none is open.
    /// </summary>
    public class SplashScreen : Form
    {
        private static SplashScreen _screen;

        private Label StatusLabel;

        private SplashScreen()
        {
            InitializeComponent();
        }

        public static void ShowScreen()
        {
            if (_screen != null && !_screen.IsDisposed) return;

            _screen = new SplashScreen();
            _screen.Show();
            // Let the window be mapped and painted before the main window's constructor keeps
            // the UI thread busy.
            Application.DoEvents();
        }

        public static void UpdateStatus(string status)
        {
            SplashScreen screen = _screen;
            if (screen == null || screen.IsDisposed) return;

            if (screen.InvokeRequired)
            {
                screen.BeginInvoke(new Action<string>(UpdateStatus), status);
                return;
            }

            screen.StatusLabel.Text = status;
            // Repaint now: during start-up the UI thread is busy and would not paint until later.
            screen.StatusLabel.Refresh();
        }

        public static void CloseScreen()
        {
            SplashScreen screen = _screen;
            _screen = null;
            if (screen == null || screen.IsDisposed) return;

            if (screen.InvokeRequired)
            {
                screen.BeginInvoke(new Action(screen.Close));
            }
            else
            {
                screen.Close();
            }
        }

        private void InitializeComponent()
        {
            StatusLabel = new Label();
            SuspendLayout();
            // 
            // StatusLabel
            // 
            StatusLabel.BackColor = Color.Transparent;
            StatusLabel.Dock = DockStyle.Bottom;
            StatusLabel.ForeColor = Color.White;
            StatusLabel.Name = "StatusLabel";
            StatusLabel.Padding = new Padding(8, 0, 8, 6);
            StatusLabel.Size = new Size(400, 28);
            StatusLabel.Text = "Starting..";
            StatusLabel.TextAlign = ContentAlignment.BottomLeft;
            // 
            // SplashScreen
            // 
            Bitmap background = Resources.SplashBackground;
            BackColor = Color.FromArgb(22, 22, 22);
            BackgroundImage = background;
            BackgroundImageLayout = ImageLayout.Stretch;
            ClientSize = background != null ? background.Size : new Size(400, 250);
            Controls.Add(StatusLabel);
            FormBorderStyle = FormBorderStyle.None;
            Name = "SplashScreen";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Sollavan";
            TopMost = true;
            ResumeLayout(false);
        }
    }
}
