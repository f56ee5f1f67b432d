/*
 * Stores the agent's login, branch and device connection settings as indented UTF-8 JSON in a
 * shared data folder. Load returns defaults whenever the file is absent or cannot be read, and
 * Save writes a temporary file first, so the existing file is replaced only after the new content
 * is fully written.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace QuariRel.Core.Config
{
    public sealed class AgentSettings
    {
        public string ApiBaseUrl { get; set; } = "https://api.agent.example/api/";
        public string TenantHost { get; set; } = "app.agent.example";
        public string Username { get; set; } = string.Empty;
        public string PasswordProtected { get; set; } = string.Empty;
        public string RefreshTokenProtected { get; set; } = string.Empty;
        public string BranchId { get; set; } = string.Empty;
        public string BranchName { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string DeviceSerial { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string DeviceConnection { get; set; } = "tcp";
        public string DeviceIp { get; set; } = string.Empty;
        public int DevicePort { get; set; } = 7500;
        public int DeviceBaudRate { get; set; } = 115200;
        public string DeviceComPort { get; set; } = string.Empty;
        public string LastComPort { get; set; } = string.Empty;
        public LocalConnection Override { get; set; } = new LocalConnection();

        /// <summary>
        /// Excluded from the JSON; true only when both Username and PasswordProtected are
        /// non-empty.
        /// </summary>
        [JsonIgnore]
        public bool HasLogin
        {
            get { return Username.Length > 0 && PasswordProtected.Length > 0; }
        }

        /// <summary>
        /// Creates the folder under the common application data path on every access;
        /// CreateDirectory does nothing if the folder already exists.
        /// </summary>
        public static string DataDirectory
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuariRel");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(DataDirectory, "ayarlar.json"); }
        }

        public static AgentSettings Load()
        {
            try
            {
                // A file that contains only null deserializes to null, which ?? turns into
                // defaults.
                if (File.Exists(FilePath))
                    return JsonConvert.DeserializeObject<AgentSettings>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new AgentSettings();
            }
            catch (Exception)
            {
            }
            // Reached when the file is missing or when reading or parsing threw, because the catch
            // swallows every exception.
            return new AgentSettings();
        }

        public void Save()
        {
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(this, Formatting.Indented), Encoding.UTF8);
            // A leftover .tmp from an interrupted save has just been overwritten above.
            // File.Replace with no backup path swaps in the new file, while the first save has no
            // target and moves the temp file instead.
            if (File.Exists(FilePath))
            {
                File.Replace(temp, FilePath, null);
                return;
            }
            File.Move(temp, FilePath);
        }
    }
}
