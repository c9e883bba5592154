// Stand-in for the Zenlavo desktop application, which is not here: it writes the stored proxy
// settings that SelbeZa's ProxySettingsData.LoadDefault and SecureStoreData.LoadEncryptedFromFile read.
// Usage: ZenlavoSettings.exe FOLDER TYPE HOST PORT [USER SECRET]
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using SelbeZa.Proxy;

namespace SelbeZa.Stubs {
    internal static class Program {
        public static void Main(string[] args) {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenlavo", args[0]);
            var type = (ProxyType)Enum.Parse(typeof(ProxyType), args[1], true);
            var authRequired = args.Length >= 6;
            Directory.CreateDirectory(folder);

            // The JSON form of ProxySettingsData's data members; ProxySetting 2 is Manual.
            File.WriteAllText(Path.Combine(folder, "proxysetting.config"),
                $"{{\"ProxyEnabled\":true,\"ProxySetting\":2,\"ProxyType\":{(byte)type},\"ProxyHost\":\"{args[2]}\","
                + $"\"ProxyPort\":{int.Parse(args[3])},\"ProxyAuthRequired\":{(authRequired ? "true" : "false")},"
                + "\"ProxyUseNetworkCredentials\":false,\"IsKerberos\":false}");

            if (authRequired) {
                var store = new SecureStoreData { UserEmail = args[4], LoginSecret = Encoding.UTF8.GetBytes(args[5]) };
                using (var xml = new MemoryStream()) {
                    new XmlSerializer(typeof(SecureStoreData)).Serialize(xml, store);
                    // 16 random bytes of entropy, then the blob protected for the current user.
                    var entropy = new byte[16];
                    using (var random = RandomNumberGenerator.Create()) {
                        random.GetBytes(entropy);
                    }
                    var blob = ProtectedData.Protect(xml.ToArray(), entropy, DataProtectionScope.CurrentUser);
                    using (var file = File.Create(Path.Combine(folder, "Profilessecureproxy"))) {
                        file.Write(entropy, 0, entropy.Length);
                        file.Write(blob, 0, blob.Length);
                    }
                }
            }
            Console.WriteLine("Settings written to " + folder);
        }
    }
}
