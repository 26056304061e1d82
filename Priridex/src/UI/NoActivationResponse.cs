/*
 * Shows a fixed dialog saying no activation response arrived. It fills the banner and the app name
 * in the message from the running app type. The Close button shuts the dialog.
 */
using System;
using System.Windows.Forms;
using Priridex.Controller;
using Priridex.Properties;

namespace Priridex.UI
{
    /// <summary>
    /// UI to notify the user if we can't get a response from the webserver
    /// </summary>
    public partial class NoActivationResponse : Form
    {
        public NoActivationResponse()
        {
            InitializeComponent();

            // For any other app type, the banner stays empty and the !!APP!! placeholder stays in
            // the message.
            if (AppController.RunningAppType == AppType.Captiv8)
            {
                imgBanner.Image = Resources.C8_UI_Banner;
                lblMsg.Text = lblMsg.Text.Replace("!!APP!!", "CAPTIV8");
            }
            else if (AppController.RunningAppType == AppType.evveLor)
            {
                imgBanner.Image = Resources.evveLor_UI_Banner;
                lblMsg.Text = lblMsg.Text.Replace("!!APP!!", "i-Vue");
            }
        }

        private void okayButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
