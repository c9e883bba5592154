using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization;

namespace SelbeZa.Model {
    [DataContract]
    internal class ProxyConfiguration {

        [DataMember]
        public string Name { get; private set; }

        /// <summary>
        /// Instance and ForceRequest are not data members, so only Name appears in serialised
        /// output.
        /// </summary>
        public IWebProxy Instance { get; }

        public bool ForceRequest { get; }

        public ProxyConfiguration(string name, IWebProxy instance, bool forceRequest = false) {
            this.Name = name;
            this.Instance = instance;
            this.ForceRequest = forceRequest;
        }
    }
}
