using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SelbeZa.Model {

    [DataContract]
    internal class Server {

        private static readonly string EMBEDDED_LIST_NAME = "SelbeZa.Resources.Servers.csv";

        public static IEnumerable<Server> ReadServers() {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(EMBEDDED_LIST_NAME)) {
                using (var reader = new StreamReader(stream)) {
                    string line = null;
                    while ((line = reader.ReadLine()) != null) {
                        // Blank lines and lines starting with # are skipped. Every other line
                        // needs exactly three semicolon-separated fields: host, comma-separated
                        // root thumbprints, and an optional name override.
                        if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith("#")) {
                            var pieces = line.Split(';');
                            if (pieces.Length == 3) {
                                yield return new Server(pieces[0], pieces[1].Split(','), pieces[2]);
                            } else {
                                // Entries are yielded lazily, so this surfaces during enumeration,
                                // after earlier servers have already been returned.
                                throw new InvalidDataException("Invalid entry in server list");
                            }
                        }
                    }
                }
            }
        }

        [DataMember]
        public string Host { get; private set; }

        public string[] RootThumbprints { get; }

        public string NameOverride { get; }

        public Uri TestUri { get; }

        private Server(string host, string[] rootThumbprints, string nameOverride = null) {
            this.Host = host;
            this.RootThumbprints = rootThumbprints;
            // A blank override is stored as null so callers only need a null check.
            this.NameOverride = string.IsNullOrWhiteSpace(nameOverride) ? null : nameOverride;
            this.TestUri = new Uri("https://" + host + "?connectivityTest=true");
        }
    }
}
