using System;
using System.Windows.Forms;
using Priridex.Properties;
using Priridex.Settings;

namespace Priridex.UI
{
    /// <summary>
    /// Asks for the activation code and stores it with the CMS addresses made from it
    /// </summary>
    public partial class LoginDetails : Form
    {
        public LoginDetails()
        {
            InitializeComponent();

            imgBanner.Image = AppController.RunningAppType == AppType.Captiv8 ? Resources.C8_UI_Banner : Resources.evveLor_UI_Banner;
            lblMsg.Text = lblMsg.Text.Replace("!!APP!!", AppController.RunningAppName);
        }

        private void okayButton_Click(object sender, EventArgs e)
        {
            // An empty code stores nothing, so the caller finds no activation code
            string code = txtActivationCode.Text.Trim();
            if (!String.IsNullOrEmpty(code))
            {
                SettingsManager.Settings.SetProperty(ConfigProperties.ActivationKey, code);
                SettingsManager.Settings.SetProperty(ConfigProperties.InstallURI, "activate/" + code);
                SettingsManager.Settings.SetProperty(ConfigProperties.TemplateURI, "display/" + code);
                SettingsManager.Settings.SetProperty(ConfigProperties.XMLDownloadURI, "actions/" + code);
                SettingsManager.Settings.SetProperty(ConfigProperties.XMLUploadURI, "status/" + code);
            }
            Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
