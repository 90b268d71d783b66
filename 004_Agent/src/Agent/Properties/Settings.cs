using System.Configuration;

namespace Agent.Properties
{
    /// <summary>The agent's user settings, saved per user between runs.</summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("")]
        public string TELVEROHost
        {
            get { return (string)this["TELVEROHost"]; }
            set { this["TELVEROHost"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Session
        {
            get { return (string)this["Session"]; }
            set { this["Session"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Config
        {
            get { return (string)this["Config"]; }
            set { this["Config"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string WatchConfig
        {
            get { return (string)this["WatchConfig"]; }
            set { this["WatchConfig"] = value; }
        }
    }
}
