using System;
using System.Text;
using System.Security.Cryptography;
using System.Net;
using System.Security;
using System.Xml.Serialization;
using System.IO;

namespace SelbeZa.Proxy {

    public class SecureStoreData {

        /// <summary>
        /// File layout is 16 bytes of entropy followed by the protected blob. For example, a
        /// 200-byte file gives 16 bytes of entropy and 184 bytes of protected data.
        /// </summary>
        private static byte[] UnprotectBytes(byte[] data) {
            // Input of 16 bytes or fewer leaves no protected data, so it is rejected.
            if (data.Length <= ENTROPY_LENGTH) {
                throw new ArgumentException("Total data length does not exceed required entropy length");
            } else {
                // Take out the entropy
                var entropy = new byte[ENTROPY_LENGTH];
                Array.Copy(data, entropy, entropy.Length);
                var protectedData = new byte[data.Length - entropy.Length];
                Array.Copy(data, entropy.Length, protectedData, 0, protectedData.Length);

                // CurrentUser scope means only the same Windows account that protected the data
                // can decrypt it; otherwise a CryptographicException is thrown.
                return ProtectedData.Unprotect(protectedData, entropy, DataProtectionScope.CurrentUser);
            }
        }

        private const int ENTROPY_LENGTH = 16;

        public static SecureStoreData LoadEncryptedFromFile(string path) {
            // The decrypted bytes are read as the XML form of this class.
            using (var inputStream = new MemoryStream(UnprotectBytes(File.ReadAllBytes(path)))) {
                var deserialiser = new XmlSerializer(typeof(SecureStoreData));
                return (SecureStoreData)deserialiser.Deserialize(inputStream);
            }
        }

        public string UserEmail { get; set; }
        public byte[] LoginSecret { get; set; }

        public NetworkCredential GetNetworkCredential() {
            var secureSecret = new SecureString();
            // This conversion does not protect the password in any way. That must be done on file system level
            // with OS level protection
            foreach (char chr in Encoding.UTF8.GetChars(LoginSecret)) {
                secureSecret.AppendChar(chr);
            }
            secureSecret.MakeReadOnly();

            return new NetworkCredential(UserEmail, secureSecret);
        }
    }
}
