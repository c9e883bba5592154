using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Runtime.Serialization;

namespace SelbeZa.Model {
    [DataContract]
    internal class TestResult {

        [DataMember]
        public Server Server { get; private set; }

        /// <summary>
        /// Not serialised directly; it is written and read through TimestampUtcStr.
        /// </summary>
        public DateTime TimestampUtc { get; private set; }

        [DataMember(Name = "TimestampUtc")]
        public string TimestampUtcStr {
            get {
                // Precision is whole seconds, so fractional seconds are lost when the result is
                // serialised.
                return this.TimestampUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            private set {
                // Used when deserialising; the string is parsed with the same fixed pattern it is
                // written with.
                this.TimestampUtc = DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            }
        }

        [DataMember]
        public ProxyConfiguration ProxyConfiguration { get; private set; }

        [DataMember]
        public WebExceptionStatus WebExceptionStatus { get; private set; }

        [DataMember]
        public CertificateValidationStatus CertificateValidationStatus { get; private set; }

        [DataMember]
        public ReadOnlyCollection<ChainElement> CertificateChain { get; private set; }

        [DataMember]
        public string TlsDetails { get; private set; }

        public TestResult(Server server, ProxyConfiguration proxyConfiguration, WebExceptionStatus webExceptionStatus, CertificateValidationStatus certificateValidationStatus, List<ChainElement> chainElements, string tlsDetails) {
            this.Server = server;
            this.ProxyConfiguration = proxyConfiguration;
            this.WebExceptionStatus = webExceptionStatus;
            this.CertificateValidationStatus = certificateValidationStatus;
            // A null chain list stays null instead of becoming an empty collection.
            this.CertificateChain = chainElements?.AsReadOnly();
            // Taken at construction, so it marks when the result was recorded, not when the
            // request started.
            this.TimestampUtc = DateTime.UtcNow;
            this.TlsDetails = tlsDetails;
        }
    }

    /// <summary>
    /// The serialisers in use write these values as their underlying numbers, so reordering members
    /// changes the meaning of saved results.
    /// </summary>
    internal enum CertificateValidationStatus {
        Success,
        UnableToVerify,
        CertificateMissing,
        NameError,
        CertificateChainError,
        CertificateMismatch,
        UnexpectedError,
    }
}
