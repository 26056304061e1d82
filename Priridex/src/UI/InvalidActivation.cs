/*
 * Shows the refused-activation notice, with the banner and program name chosen by the running
 * program type.
 */
using System;
using System.Windows.Forms;
using Priridex.Properties;

namespace Priridex.UI
{
    /// <summary>
    /// UI to notify the user: invalid activation
    /// </summary>
    public partial class InvalidActivation : Form
    {
        public InvalidActivation()
        {
            InitializeComponent();

            imgBanner.Image = AppController.RunningAppType == AppType.Captiv8 ? Resources.C8_UI_Banner : Resources.evveLor_UI_Banner;
            // Fills the !!APP!! placeholder in the designer text with the program name.
            lblMsg.Text = lblMsg.Text.Replace("!!APP!!", AppController.RunningAppName);
        }

        private void okayButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
