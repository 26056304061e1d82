namespace Priridex.Properties
{
    using System.CodeDom.Compiler;
    using System.Configuration;
    using System.Diagnostics;
    
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(Synchronized(new Settings())));
        
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }
        
        [ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute("08/07/2012 11:34:00")]
        public global::System.DateTime LastAppLaunch
        {
            get
            {
                return ((global::System.DateTime)(this["LastAppLaunch"]));
            }
        }
        
        [ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute("PririDex")]
        public string PriridexMarker
        {
            get
            {
                return ((string)(this["PriridexMarker"]));
            }
        }
        
        [ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute("1024")]
        public int OptFileHeaderSize
        {
            get
            {
                return ((int)(this["OptFileHeaderSize"]));
            }
        }
        
        [ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute("16")]
        public int EncryptionLength
        {
            get
            {
                return ((int)(this["EncryptionLength"]));
            }
        }
        
        [ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute("EVVELOR_Application_MUTEX")]
        public string AppMutexName
        {
            get
            {
                return ((string)(this["AppMutexName"]));
            }
        }
        
        [ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute("SOFTWARE\\\\Priridex\\\\i-Vue")]
        public string AppRegKeyName
        {
            get
            {
                return ((string)(this["AppRegKeyName"]));
            }
        }
        
        [ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute("evveLorUpdater.exe")]
        public string UpdaterAppFileName
        {
            get
            {
                return ((string)(this["UpdaterAppFileName"]));
            }
        }
        
        [ApplicationScopedSettingAttribute()]
        [DebuggerNonUserCodeAttribute()]
        [DefaultSettingValueAttribute("EVVELOR_Updater_MUTEX")]
        public string UpdaterAppMutexName
        {
            get
            {
                return ((string)(this["UpdaterAppMutexName"]));
            }
        }
    }
}
