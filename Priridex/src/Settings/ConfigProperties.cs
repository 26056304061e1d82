/*
 * Names the stored settings. A Description attribute labels each one String, Int or Encrypted,
 * matching the string, int and encrypted accessors of ISettingsStorage.
 */
using System.ComponentModel;

namespace Priridex.Settings
{
    public enum ConfigProperties
    {
        /// <summary>
        /// No member sets an explicit value, so values run from 0 in declaration order; inserting
        /// or reordering a member renumbers every member after it.
        /// </summary>
        [Description("String")]MacUID,
        [Description("Int")]ActionRequestPeriod,
        [Description("Int")]ActionRequestDither,
        [Description("Int")]NoReplyRequestPeriod,
        [Description("Int")]InvalidRequestPeriod,
        [Description("Int")]ErrorRequestPeriod,
        [Description("Int")]MinRequestPeriod,
        [Description("String")]evveLorDisplayDomain,
        [Description("String")]Captiv8Domain,
        [Description("String")]PrimaryURI,
        [Description("String")]evveLorContentDomain,
        [Description("String")]ContentServerURI,
        [Description("Int")]CmsAccessTimeout,
        [Description("String")]evveLorNoWebCommsURI,
        [Description("String")]Captiv8NoWebCommsURI,
        [Description("Int")]MaxCommsRetries,
        [Description("Int")]DownloadProgressTimeout,
        /// <summary>
        /// TagOptFile reads this as a string and uses it as the media tag key. TagFile rejects it
        /// when it is shorter than the configured encryption length.
        /// </summary>
        [Description("String")]EncryptionID,  
        [Description("Int")]LoggingLevel,
        [Description("String")]UpdateExecutable,
        [Description("String")]UpdateTime,
        [Description("Int")]UpdateCheckPeriod,
        [Description("Int")]ExpiredLoginPeriod,
        [Description("Int")]UnlockerEnabled,
        [Description("Int")]BrowserMaxHours,
        [Description("Int")]BrowserRestartFrom,
        [Description("Int")]BrowserRestartTo,
        [Description("String")]InstallURI,
        [Description("String")]UnInstallURI,
        [Description("String")]TemplateURI,
        [Description("String")]MediaServerURI,
        [Description("String")]MediaLocation,
        [Description("String")]evveLorSplashURI,
        [Description("String")]Captiv8SplashURI,
        [Description("String")]ApplicationVersion,
        [Description("String")]TemplateLocation,
        /// <summary>
        /// Marked Encrypted, as is LicenseExpiryDate; every other member is String or Int.
        /// </summary>
        [Description("Encrypted")]TamperTimeStamp,
        [Description("String")]ActivationKey,
        [Description("String")]EncryptionKey,
        [Description("String")]InstallStatus,
        [Description("String")]XMLUploadURI,
        [Description("String")]XMLDownloadURI,
        [Description("String")]WindowBorder,
        [Description("String")]AppType,
        [Description("String")]InstallType,
        [Description("Encrypted")]LicenseExpiryDate,
        [Description("String")]Captiv8StartPage,
        [Description("String")]Captiv8MinimalSplashLocation,
        [Description("String")]ActionListSchemaURI
    }
}
