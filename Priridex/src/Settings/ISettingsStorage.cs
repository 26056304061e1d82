/*
 * Contract for reading and writing ConfigProperties values as strings, ints or encrypted strings,
 * plus resetting to and creating defaults.
 */
namespace Priridex.Settings
{
    public interface ISettingsStorage
    {
        void SetProperty(ConfigProperties id, string newValue);
        void SetProperty(ConfigProperties id, int newValue);
        void SetEncryptedProperty(ConfigProperties id, string newValue);
        string GetString(ConfigProperties id);
        int GetInt(ConfigProperties id);
        string GetEncryptedString(ConfigProperties id);
        void ResetToDefault();
        void CreateDefault();
    }
}
