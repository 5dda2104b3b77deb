using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace EasyPaste
{
    /// <summary>
    /// Network database, proxy, update and language settings, kept in a JSON file beside Data.json.
    /// </summary>
    public class ConnectionSettings
    {
        private const string SettingsFilePath = "Settings.json";

        public string DatabasePath { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool UseDomainAuth { get; set; }
        public bool ProxyEnabled { get; set; }
        public string ProxyAddress { get; set; }
        public string UpdateUrl { get; set; }
        public bool AutoUpdate { get; set; }
        public string Language { get; set; }
        /// <summary>
        /// Hotkeys of RemoteData templates by tree path, since RemoteData.json is replaced on every
        /// refresh.
        /// </summary>
        public Dictionary<string, Keys> RemoteHotkeys { get; set; } = new Dictionary<string, Keys>();

        public static ConnectionSettings Load()
        {
            if (File.Exists(SettingsFilePath))
            {
                return JsonConvert.DeserializeObject<ConnectionSettings>(File.ReadAllText(SettingsFilePath));
            }
            return new ConnectionSettings();
        }

        public void Save()
        {
            File.WriteAllText(SettingsFilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
