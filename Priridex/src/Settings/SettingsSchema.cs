namespace Priridex.Settings
{
    /// <summary>
    /// One key-value pair of the settings file.
    /// </summary>
    public class SettingsSchema
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
