using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization;

namespace SelbeZa.Model {
    [DataContract]
    internal class ChainElement {

        /// <summary>
        /// Only display fields are copied, so the result can be serialised without keeping the
        /// certificate object.
        /// </summary>
        public static ChainElement FromX509ChainElement(X509ChainElement element) {
            return new ChainElement {
                Issuer = element.Certificate.IssuerName.Format(false),
                Subject = element.Certificate.SubjectName.Format(false),
                Thumbprint = element.Certificate.Thumbprint,
                NotAfter = element.Certificate.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                NotBefore = element.Certificate.NotBefore.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                SerialNumber = element.Certificate.SerialNumber
            };
        }

        [DataMember]
        public string Issuer { get; private set; }

        [DataMember]
        public string Subject { get; private set; }

        [DataMember]
        public string Thumbprint { get; private set; }

        [DataMember]
        public string NotAfter { get; private set; }

        [DataMember]
        public string NotBefore { get; private set; }

        [DataMember]
        public string SerialNumber { get; private set; }

        /// <summary>
        /// The private constructor forces creation through FromX509ChainElement.
        /// </summary>
        private ChainElement() {
        }
    }
}
