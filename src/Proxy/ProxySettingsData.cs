using System;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;

namespace SelbeZa.Proxy {
    internal enum ProxySettingTypes {
        None = 0,
        Autodetect = 1,
        Manual = 2
    }

    public enum ProxyType : byte {
        None = 0,
        Http = 1,
        Socks4 = 2,
        Socks4a = 3,
        Socks5 = 4,
        Socks5h = 5
    }

    [DataContract]
    internal class ProxySettingsData {

        private static readonly string CONFIG_FILE_NAME = "proxysetting.config";
        private static readonly string CREDENTIAL_FILE_NAME = "Profilessecureproxy";

        /// <summary>
        /// Locates and loads the configuration
        /// </summary>
        public static ProxySettingsData LoadDefault() {
            // Only the Zenlavo folder under local application data is searched, including every
            // subfolder; if that folder is missing the result is null rather than an exception.
            var localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenlavo");
            if (Directory.Exists(localAppData)) {
                var configFiles = Directory.GetFiles(localAppData, CONFIG_FILE_NAME, SearchOption.AllDirectories);
                if (configFiles.Length == 1) {
                    return LoadFromFile(configFiles[0]);
                } else if (configFiles.Length > 1) {
                    // When several config files exist, the most recently written one wins. Files
                    // that fail to load come back as null and are skipped, so the next newest is
                    // tried. If all of them fail, the result is null.
                    return configFiles
                        .OrderByDescending(e => File.GetLastWriteTime(e))
                        .Select(e => LoadFromFile(e))
                        .FirstOrDefault(e => e != null);
                } else {
                    return null;
                }
            } else {
                return null;
            }
        }

        public static ProxySettingsData LoadFromFile(string path) {
            // Any failure, such as a missing file, access denied or malformed JSON, is swallowed
            // and returned as null, so callers must check for null.
            try {
                using (var stream = File.OpenRead(path)) {
                    var deserialiser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ProxySettingsData));
                    var result = (ProxySettingsData)deserialiser.ReadObject(stream);
                    // SourcePath is not a data member, so it is set after reading.
                    // GetAssociatedCredentials needs it to find the credential file next to this
                    // config.
                    result.SourcePath = path;
                    return result;
                }
            } catch {
                return null;
            }
        }

        [DataMember(Name = "ProxyEnabled")]
        public bool ProxyEnabled { get; set; }

        [DataMember(Name = "ProxySetting")]
        public ProxySettingTypes ProxySetting { get; set; }

        [DataMember(Name = "ProxyType")]
        public ProxyType ProxyType { get; set; }

        [DataMember(Name = "ProxyHost")]
        public string ProxyHost { get; set; }

        [DataMember(Name = "ProxyPort")]
        public int ProxyPort { get; set; }

        [DataMember(Name = "ProxyAuthRequired")]
        public bool ProxyAuthRequired { get; set; }

        [DataMember(Name = "ProxyUseNetworkCredentials")]
        public bool ProxyUseNetworkCredentials { get; set; }

        /// <summary>
        /// Whether to use Kerberos authentication (falling back to NTLM)
        /// </summary>
        [DataMember(Name = "IsKerberos")]
        public bool IsKerberos { get; set; }

        /// <summary>
        /// True only when authentication is required and the system network credentials are not
        /// used, meaning a stored user and secret apply.
        /// </summary>
        public bool IsCustomPasswordProtected => ProxyAuthRequired && !ProxyUseNetworkCredentials;

        public string SourcePath { get; set; }


        /// <summary>
        /// Whether a proxy setup should be used
        /// </summary>
        public bool IsActive => ProxyEnabled && ProxySetting != ProxySettingTypes.None && ProxyType != ProxyType.None;

        public ProxySettingsData() {
        }

        public SecureStoreData GetAssociatedCredentials() {
            if (SourcePath != null) {
                // The credential file is expected in the same folder as the config file that was
                // loaded.
                var secretPath = Path.Combine(Path.GetDirectoryName(SourcePath), CREDENTIAL_FILE_NAME);
                // Errors from decrypting or parsing the credential file are not caught here and
                // reach the caller.
                return File.Exists(secretPath) ? SecureStoreData.LoadEncryptedFromFile(secretPath) : null;
            } else {
                return null;
            }
        }
    }
}
