using System;
using System.Drawing;
using System.Windows.Forms;
using NorbeRen.Properties;

namespace NORBEZA.Omega
{
    /// <summary>
    /// Borderless start-up form shown until the launcher page has loaded.
    /// </summary>
    public class Splash : Form
    {
        private bool _readyToClose;

        public Splash()
        {
            var logo = Resources.Logo_NoBlur;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            BackColor = Color.Black;
            BackgroundImage = logo;
            BackgroundImageLayout = ImageLayout.Zoom;
            ClientSize = logo != null ? logo.Size : new Size(480, 270);
            Icon = Resources.favicon;
            Text = "Game Launcher";
        }

        /// <summary>
        /// Closes the splash; called before it is shown, it closes as soon as it shows.
        /// </summary>
        public void MarkReadyToClose()
        {
            _readyToClose = true;
            if (IsHandleCreated && Visible)
            {
                Close();
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_readyToClose)
            {
                Close();
            }
        }
    }
}
