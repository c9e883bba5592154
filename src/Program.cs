using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SelbeZa
{
    class Program
    {
        /// <summary>
        /// These values are combined as flags in the exit code. 2048 leaves room for the low
        /// values, so a log failure can be added to any result.
        /// </summary>
        [Flags]
        public enum ExitReason
        {
            NoIssueWasFound = 0,
            IssuesWereFound = 1,
            Exception = 2,
            UnexpectedExit = 3,
            CouldNotWriteLog = 2048
        }

        private const int DEFAULT_TIMEOUT_MS = 10000;

        private static string LOG_NAME = "SelbeZa.txt";

        private static StreamWriter LogWriter = null;
        private static bool LogLineOpen = false;

        private static Model.CertificateValidationStatus ValidateRemoteCertificate(
            Model.Server server,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors
        )
        {
            // A name override means the certificate is accepted by its CN instead of the host
            // name. The framework's name-mismatch flag is cleared when the CN matches the override
            // and forced on when it does not.
            if (server.NameOverride != null)
            {
                // Check that the subject is the name override
                var cn = certificate.Subject
                    .Split(',')
                    .FirstOrDefault(e => e.StartsWith("CN="))
                    ?.Substring(3);

                if (string.Equals(cn, server.NameOverride, StringComparison.OrdinalIgnoreCase))
                {
                    // Trust name error
                    sslPolicyErrors &= ~SslPolicyErrors.RemoteCertificateNameMismatch;
                }
                else
                {
                    // Invalid name for overridden name
                    sslPolicyErrors |= SslPolicyErrors.RemoteCertificateNameMismatch;
                }
            }

            // The root is pinned only when the platform reported no policy errors. Otherwise the
            // status comes from the highest-priority error flag below.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                // The last chain element is the root. If the chain built no elements, the result
                // is CertificateMissing.
                var rootCert = chain.ChainElements
                    .OfType<X509ChainElement>()
                    .LastOrDefault();

                if (rootCert != null)
                {
                    // Thumbprints are compared without regard to case because they are hex
                    // strings.
                    if (server.RootThumbprints.Contains(
                        rootCert.Certificate.Thumbprint, StringComparer.OrdinalIgnoreCase
                    ))
                    {
                        return Model.CertificateValidationStatus.Success;
                    }
                    else
                    {
                        return Model.CertificateValidationStatus.CertificateMismatch;
                    }
                }
                else
                {
                    return Model.CertificateValidationStatus.CertificateMissing;
                }
            }
            else
            {
                // When several flags are set, they are checked in order: missing certificate
                // first, then name mismatch, then chain errors.
                if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
                {
                    return Model.CertificateValidationStatus.CertificateMissing;
                }
                else if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
                {
                    return Model.CertificateValidationStatus.NameError;
                }
                else if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
                {
                    return Model.CertificateValidationStatus.CertificateChainError;
                }
                else
                {
                    return Model.CertificateValidationStatus.UnexpectedError;
                }
            }
        }

        private static void GetTlsConnectionDetails(
            WebRequest request,
            out string protocolVersion,
            out string cipherAlgorithm,
            out string hashAlgorithm,
            out string keyExchangeAlgorithm
        )
        {
            var submitWriteStream = GetMemberValue(request, "_SubmitWriteStream");

            // Peer down the object to make sure we have the ConnectStream
            while (submitWriteStream != null && submitWriteStream.GetType().FullName != "System.Net.ConnectStream")
            {
                var prop = submitWriteStream.GetType().GetProperty("BaseStream");
                submitWriteStream = prop?.GetValue(submitWriteStream) as Stream;
            }

            // Each GetMemberValue step returns null when given null, so a break anywhere in this
            // chain yields a null connectionInfo instead of throwing.
            var connectionInfo = GetMemberValue(
                GetMemberValue(
                    GetMemberValue(
                        GetMemberValue(
                            GetMemberValue(
                                submitWriteStream,
                                "Connection"
                            ),
                            "NetworkStream"
                        ),
                        "m_Worker"
                    ),
                    "Context"
                ),
                "ConnectionInfo"
            );

            // Extract protocol version
            var protocolInt = GetMemberValue(
                connectionInfo,
                "Protocol"
            ) as int?;

            SslProtocols? protocol = (SslProtocols?)protocolInt;
            protocolVersion = null;

            if (protocol != null)
            {
                if ((protocol & SslProtocols.Ssl2) != SslProtocols.None)
                {
                    protocolVersion = "SSL2.0";
                }
                else if ((protocol & SslProtocols.Ssl3) != SslProtocols.None)
                {
                    protocolVersion = "SSL3.0";
                }
                else if ((protocol & SslProtocols.Tls) != SslProtocols.None)
                {
                    protocolVersion = "TLS1.0";
                }
                else if ((protocol & SslProtocols.Tls11) != SslProtocols.None)
                {
                    protocolVersion = "TLS1.1";
                }
                else if ((protocol & SslProtocols.Tls12) != SslProtocols.None)
                {
                    protocolVersion = "TLS1.2";
                }
                else if ((protocol.Value & SslProtocols.Tls13) != 0)
                {
                    protocolVersion = "TLS1.3";
                }
            }

            // Extract cipher
            var cipherAlg = GetMemberValue(connectionInfo, "DataCipherAlg") as int?;
            CipherAlgorithmType? cipherAlgorithmType = (CipherAlgorithmType?)cipherAlg;
            cipherAlgorithm = cipherAlgorithmType?.ToString();

            // Extract hash type
            var hashAlgo = GetMemberValue(connectionInfo, "DataHashAlg") as int?;
            HashAlgorithmType? hashAlgorithmType = (HashAlgorithmType?)hashAlgo;
            hashAlgorithm = hashAlgorithmType?.ToString();

            // Extract kex
            var kexAlg = GetMemberValue(connectionInfo, "KeyExchangeAlg") as int?;
            ExchangeAlgorithmType? exchangeAlgorithmType = (ExchangeAlgorithmType?)kexAlg;
            keyExchangeAlgorithm = exchangeAlgorithmType?.ToString();


            // An exchange algorithm value that the enum does not name is printed by ToString as
            // its number. This one number is mapped to a readable name; any other unnamed value
            // stays numeric.
            if (keyExchangeAlgorithm == "44550")
            {
                keyExchangeAlgorithm = "ECDH";
            }
            // Extract kex size
            var kexSize = GetMemberValue(connectionInfo, "KeyExchKeySize") as int?;
            // This always appends the size, so keyExchangeAlgorithm is never null afterwards. When
            // both the algorithm and the size are missing, the result is "()".
            keyExchangeAlgorithm += $"({kexSize})";
        }

        private static string GetTlsConnectionDetails(WebRequest request)
        {
            GetTlsConnectionDetails(
                request,
                out string protocolVersion,
                out string cipherAlgorithm,
                out string hashAlgorithm,
                out string keyExchangeAlgorithm
            );

            // Because keyExchangeAlgorithm always ends up non-null, this branch is always taken
            // when the overload above returns normally.
            if (protocolVersion != null
                || cipherAlgorithm != null
                || hashAlgorithm != null
                || keyExchangeAlgorithm != null
            )
            {
                // The parts are joined in protocol-kex-hash-cipher order, e.g.
                // "TLS1.2-ECDH(256)-Sha384-Aes256".
                var details = protocolVersion ?? "Unknown";

                if (keyExchangeAlgorithm != null)
                {
                    details += "-" + keyExchangeAlgorithm;
                }

                if (hashAlgorithm != null)
                {
                    details += "-" + hashAlgorithm;
                }

                if (cipherAlgorithm != null)
                {
                    details += "-" + cipherAlgorithm;
                }

                return details;
            }
            else
            {
                return null;
            }
        }

        private static Model.TestResult PerformTestOnServer(
            Model.Server server,
            Model.ProxyConfiguration proxyConfiguration
        )
        {
            // ForceRequest makes the test run even for hosts the proxy would bypass. Otherwise a
            // bypassed host produces no result at all, and the caller skips it.
            if (proxyConfiguration.ForceRequest || !proxyConfiguration.Instance.IsBypassed(server.TestUri))
            {
                List<Model.ChainElement> chainElements = null;
                var webExceptionStatus = WebExceptionStatus.Success;
                // This stays UnableToVerify when the callback never runs, for example when the
                // connection or the proxy fails before any certificate is seen.
                var certificateValidationStatus = Model.CertificateValidationStatus.UnableToVerify;
                string tlsDetails = null;

                try
                {
                    var request = WebRequest.CreateHttp(server.TestUri);

                    // Redirects are not followed, so the certificate checked is always the test
                    // URI's own.
                    request.AllowAutoRedirect = false;

                    request.Proxy = proxyConfiguration.Instance;

                    request.Timeout = DEFAULT_TIMEOUT_MS;
                    request.ReadWriteTimeout = DEFAULT_TIMEOUT_MS;
                    request.ContinueTimeout = DEFAULT_TIMEOUT_MS;

                    request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                    // The callback always returns true, so the handshake goes on whatever the
                    // outcome. This lets the TLS details and the HTTP status still be collected.
                    // The validation result is carried out through the captured locals instead.
                    request.ServerCertificateValidationCallback = (
                        unused,
                        certificate,
                        chain,
                        sslPolicyErrors
                    ) =>
                    {
                        certificateValidationStatus = ValidateRemoteCertificate(
                            server,
                            certificate,
                            chain,
                            sslPolicyErrors
                        );

                        // The chain is captured as plain model objects while the callback still
                        // has it.
                        chainElements = chain?.ChainElements.OfType<X509ChainElement>()
                            .Select(e => Model.ChainElement.FromX509ChainElement(e))
                            .ToList();

                        // Even if we get some issues (like unable to get revocation status == NoNetworkAccess)
                        // we just want to extract TLS details

                        try
                        {
                            // This is called from inside the callback, so it reads the request's
                            // live connection state during the handshake.
                            tlsDetails = GetTlsConnectionDetails(request);
                        }
                        catch (Exception ex)
                        {
                            WriteLog(
                                $"Error while trying to determine TLS connection details:\r\n\r\n{ex}\r\n",
                                ConsoleColor.DarkYellow
                            );
                        }

                        return true;
                    };

                    // The response is only fetched to drive the handshake and is closed unused. A
                    // failed request only sets webExceptionStatus. Any certificate data captured
                    // before the failure is kept.
                    request.GetResponse().Dispose();
                }
                catch (ProtocolViolationException)
                {
                    webExceptionStatus = WebExceptionStatus.ServerProtocolViolation;
                }
                catch (WebException ex)
                {
                    ex.Response?.Dispose();
                    webExceptionStatus = ex.Status;
                }
                catch (Exception)
                {
                    webExceptionStatus = WebExceptionStatus.UnknownError;
                }

                return new Model.TestResult(
                    server,
                    proxyConfiguration,
                    webExceptionStatus,
                    certificateValidationStatus,
                    chainElements,
                    tlsDetails
                );
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Lines written to the file get a timestamp only at their start. doNotEndLine keeps the
        /// line open, so the next call continues it without a second timestamp. The console gets
        /// the same text without timestamps.
        /// </summary>
        private static void WriteLog(string message = "", ConsoleColor color = ConsoleColor.Gray, bool doNotEndLine = false)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                // A blank or whitespace-only message writes just a newline to the file and closes
                // any open line.
                if (!LogLineOpen)
                {
                    LogWriter?.Write($"[{DateTime.Now:yyyy.MM.dd. HH:mm:ss.fff}]: ");
                }

                if (doNotEndLine)
                {
                    LogWriter?.Write(message);
                    LogLineOpen = true;
                }
                else
                {
                    LogWriter?.WriteLine(message);
                    LogLineOpen = false;
                }
            }
            else
            {
                LogWriter?.WriteLine();
                LogLineOpen = false;
            }

            Console.ForegroundColor = color;
            if (doNotEndLine)
            {
                Console.Write(message);
            }
            else
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Without --auto, this waits for a key before exiting. With --auto, the exit reason is
        /// logged first so unattended runs record it. Closing the writer here flushes the log
        /// before the process ends.
        /// </summary>
        public static void Exit(ExitReason reason)
        {
            try
            {
                var isAuto = Environment.GetCommandLineArgs()
                    .Contains("--auto", StringComparer.InvariantCultureIgnoreCase);

                if (isAuto)
                {
                    WriteLog(string.Format("Exit code: {0}", reason));
                }

                LogWriter?.Close();
                LogWriter = null;

                if (!isAuto)
                {
                    Console.ReadKey();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception inside Exit method!\r\n\r\n{ex}");
            }

            // The exit code is the flag combination cast to int, e.g. IssuesWereFound |
            // CouldNotWriteLog gives 2049.
            Environment.Exit((int)reason);
        }

        public static void Main(string[] args)
        {
            // This code stands only if the process ends without reaching Exit.
            Environment.ExitCode = (int)ExitReason.UnexpectedExit;

            try
            {
                MainImpl(args);
            }
            catch (Exception ex)
            {
                try
                {
                    WriteLog(
                        $"The following unexpected error happened while running the tool:\r\n\r\n{ex}",
                        ConsoleColor.Red
                    );
                }
                catch (Exception logEx)
                {
                    Console.WriteLine($"Could not write log while handling exception!\r\n\r\n{logEx}");
                }

                Exit(ExitReason.Exception);
            }
        }

        public static void MainImpl(string[] args)
        {
            // With no --log= argument, the log goes next to the working directory. The file is
            // opened in append mode, so runs add to it.
            var logFilePath = args.FirstOrDefault(x => x.StartsWith("--log="))?.Substring("--log=".Length)
                ?? Path.GetFullPath(LOG_NAME);

            // Server names are matched exactly and with case, against Host.
            var servers = args.FirstOrDefault(x => x.StartsWith("--servers="))?.Substring("--servers=".Length).Split(',');

            // Test mode checks only the first two servers.
            var testMode = args.Contains("--testMode");

            try
            {
                // AutoFlush keeps the text log in step with the stream, so the JSON written
                // straight to BaseStream later comes after all prior text.
                LogWriter = new StreamWriter(logFilePath, true, Encoding.UTF8);
                LogWriter.AutoFlush = true;
            }
            catch (Exception ex)
            {
                WriteLog("Cannot open log file, will only log results to console", ConsoleColor.Red);
                WriteLog("Log file path: " + logFilePath, ConsoleColor.Red);
                WriteLog("Error: " + ex.Message, ConsoleColor.Red);
            }

            var headerText = $"SelbeZa {Assembly.GetExecutingAssembly().GetName().Version}";
            var headerSep = new string('-', headerText.Length);

            WriteLog(headerSep);
            WriteLog(headerText);
            WriteLog(headerSep);
            WriteLog();
            WriteLog($"Local time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            WriteLog($"UTC time: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}");
            WriteLog();

#pragma warning disable CA1307 // Specify StringComparison
            var testableServers = Model.Server.ReadServers().ToList();
#pragma warning restore CA1307 // Specify StringComparison

            WriteLog($"Will check connectivity with {testableServers.Count} servers");
            WriteLog();

            var proxyConfigurations = new List<Model.ProxyConfiguration>();
            WriteLog("The following proxy configurations will be used for connectivity tests:");

            // The no-proxy configuration forces a request for every server, because a plain
            // WebProxy bypasses everything.
            var nullProxyConfig = new Model.ProxyConfiguration(
                "No proxy",
                new WebProxy(),
                true
            );

            proxyConfigurations.Add(nullProxyConfig);

            WriteLog(" - All tests will be attempted without a proxy server");

            Model.ProxyConfiguration defaultProxyConfig = null;
            Model.ProxyConfiguration zenlavoProxyConfig = null;
            bool? isHttpProxy = null;

            {
                var defaultProxy = WebRequest.GetSystemWebProxy();

                // The system proxy is added only when it would actually be used for at least one
                // server. Its configuration then does not force requests.
                if (testableServers.Any(e => !defaultProxy.IsBypassed(e.TestUri)))
                {
                    defaultProxyConfig = new Model.ProxyConfiguration(
                        "Default IE proxy",
                        defaultProxy,
                        false
                    );

                    proxyConfigurations.Add(defaultProxyConfig);

                    WriteLog(" - The default IE proxy seems to be configured and will be added to testable proxy configurations");
                }
                else
                {
                    WriteLog(" - The default IE proxy is either not configured or is bypassed for all testable URIs");
                }
            }

            {
                var proxyData = Proxy.ProxySettingsData.LoadDefault();

                // Non-HTTP proxies only set isHttpProxy to false. That alone makes the exit reason
                // report issues.
                if (proxyData?.IsActive == true)
                {
                    isHttpProxy = proxyData.ProxyType == Proxy.ProxyType.Http;
                    if (isHttpProxy == true)
                    {
                        WriteLog(" - Zenlavo is configured to use an HTTP proxy, which will be added to testable proxy configurations");

                        var proxyObj = new WebProxy(proxyData.ProxyHost, proxyData.ProxyPort);

                        // Default credentials are the baseline. They are replaced only when the
                        // stored settings require authentication.
                        proxyObj.UseDefaultCredentials = true;

                        if (proxyData.ProxyAuthRequired)
                        {
                            if (proxyData.ProxyUseNetworkCredentials)
                            {
                                proxyObj.Credentials = CredentialCache.DefaultNetworkCredentials;
                            }
                            else if (proxyData.IsKerberos)
                            {
                                var credCache = new CredentialCache();

                                // Adding the credential for this host, port and scheme limits
                                // these credentials to Kerberos on the proxy.
                                credCache.Add(
                                    proxyData.ProxyHost,
                                    proxyData.ProxyPort,
                                    "Kerberos",
                                    CredentialCache.DefaultNetworkCredentials
                                );

                                proxyObj.Credentials = credCache;
                            }
                            else
                            {
                                proxyObj.Credentials = proxyData.GetAssociatedCredentials()?.GetNetworkCredential();
                            }
                        }

                        zenlavoProxyConfig = new Model.ProxyConfiguration(
                            "Zenlavo proxy",
                            proxyObj,
                            false
                        );

                        proxyConfigurations.Add(zenlavoProxyConfig);
                    }
                    else
                    {
                        WriteLog($" - Zenlavo is configured to use a {proxyData.ProxyType} proxy, which cannot be tested using this application", ConsoleColor.Yellow);
                    }
                }
                else
                {
                    WriteLog(" - No proxy configuration was found for the Zenlavo desktop application");
                }
            }

            WriteLog();

            var testResults = new List<Model.TestResult>();

            var toTest = testMode ? testableServers.Take(2) : testableServers;

            foreach (var server in toTest)
            {
                if (servers == null || servers.Contains(server.Host))
                {
                    WriteLog(server.Host + ": ", ConsoleColor.White);

                    foreach (var proxyConfiguration in proxyConfigurations)
                    {
                        try
                        {
                            var result = PerformTestOnServer(server, proxyConfiguration);
                            if (result == null)
                            {
                                // A null result means the proxy bypasses this host, so nothing is
                                // logged for this configuration.
                                continue;
                            }
                            testResults.Add(result);


                            WriteLog(" - " + proxyConfiguration.Name + ": ", ConsoleColor.White, true);

                            if (result.CertificateValidationStatus == Model.CertificateValidationStatus.Success)
                            {
                                WriteLog(
                                    $"{result.CertificateValidationStatus}",
                                    ConsoleColor.Green
                                );
                            }
                            else
                            {
                                WriteLog(
                                    $"{result.CertificateValidationStatus}",
                                    ConsoleColor.Red
                                );

                                WriteLog($"    Request returned {result.WebExceptionStatus}");

                                if (result.CertificateChain != null)
                                {
                                    WriteLog("    Certificate chain contains:");

                                    foreach (var chainElement in result.CertificateChain)
                                    {
                                        // Subject parts are split on the first '='. Repeated keys,
                                        // such as several OU entries, are merged with ", ". The
                                        // name shown falls back from CN to OU to O.
                                        var subjectComponents = chainElement.Subject
                                            .Split(',')
                                            .Select(e => e.Split(new char[] { '=' }, 2))
                                            .Where(e => e.Length == 2)
                                            .GroupBy(e => e[0].Trim(), StringComparer.OrdinalIgnoreCase)
                                            .ToDictionary(
                                                x => x.Key,
                                                g => string.Join(", ", g.Select(x => x[1].Trim()))
                                            );

                                        if (!subjectComponents.TryGetValue("CN", out var serverName))
                                        {
                                            if (!subjectComponents.TryGetValue("OU", out serverName))
                                            {
                                                if (!subjectComponents.TryGetValue("O", out serverName))
                                                {
                                                    serverName = "<unknown>";
                                                }
                                            }
                                        }

                                        WriteLog(
                                            $"      - " + serverName,
                                            ConsoleColor.Gray
                                        );
                                        WriteLog(
                                            "          Subject: " + chainElement.Subject,
                                            ConsoleColor.DarkGray
                                        );
                                        WriteLog(
                                            "          Thumbprint: " + chainElement.Thumbprint,
                                            ConsoleColor.DarkGray
                                        );
                                    }
                                }
                                else
                                {
                                    WriteLog("    No certificate chain was extracted");
                                }
                            }

                            if (result.TlsDetails != null)
                            {
                                WriteLog($"    TLS was negotiated using {result.TlsDetails}");
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog(
                                $"    Exception while handling result:\r\n\r\n{ex}\r\n",
                                ConsoleColor.Gray
                            );
                        }
                    }
                    WriteLog();
                }
            }

            // The summary keeps the order in which the configurations were added. A configuration
            // with no results does not appear in it.
            var testSummary = testResults
                .GroupBy(e => e.ProxyConfiguration)
                .OrderBy(e => proxyConfigurations.IndexOf(e.Key))
                .ToDictionary(
                    x => x.Key,
                    x => (
                        errorCount: x.Count(e => e.CertificateValidationStatus != Model.CertificateValidationStatus.Success),
                        results: x.ToArray()
                    )
                );

            WriteLog("All tests were performed, with the following results:");

            foreach (var kvp in testSummary)
            {
                var errorCount = kvp.Value.errorCount;

                if (errorCount > 0)
                {
                    WriteLog(
                        $" - Detected {errorCount} errors while using the '{kvp.Key.Name}' configuration",
                        ConsoleColor.Red
                    );
                }
                else
                {
                    WriteLog(
                        " - No errors were detected while using the '" + kvp.Key.Name + "' configuration",
                        ConsoleColor.Gray
                    );
                }
            }

            WriteLog();

            if (LogWriter != null)
            {
                WriteLog("Writing results to log file " + logFilePath);

                // The JSON is written straight to the underlying stream. The ownsStream argument
                // of false leaves the file open for the lines that follow.
                LogWriter.WriteLine();

                using (var logJsonWriter = JsonReaderWriterFactory.CreateJsonWriter(
                    LogWriter.BaseStream,
                    Encoding.UTF8,
                    false,
                    true,
                    "  "
                ))
                {
                    new DataContractJsonSerializer(typeof(Model.TestResult[]))
                        .WriteObject(logJsonWriter, testResults.ToArray());
                }

                LogWriter.WriteLine();

                WriteLog("Log saved, press any key to exit");
            }
            else
            {
                WriteLog("Log could not be saved, press any key to exit");
            }

            // The verdict uses the last configuration the app would really use: the product proxy,
            // then the system proxy, then no proxy, skipping a proxy that bypassed every server
            // tested. The no-proxy entry always has results unless no server was tested, in which
            // case the lookup below throws.
            var lastProxyToCheck = proxyConfigurations
                .LastOrDefault(e => (e == zenlavoProxyConfig || e == defaultProxyConfig) && testSummary.ContainsKey(e))
                ?? nullProxyConfig;

            // Issues are reported when the chosen configuration had any non-Success result, or
            // when the product's proxy type could not be tested.
            Exit(
                (isHttpProxy == false || testSummary[lastProxyToCheck].errorCount > 0 ? ExitReason.IssuesWereFound : ExitReason.NoIssueWasFound)
                    | (LogWriter == null ? ExitReason.CouldNotWriteLog : ExitReason.NoIssueWasFound)
            );
        }

        /// <summary>
        /// Public members are tried before non-public ones, and fields before properties at each
        /// level. A field that holds null falls through to a property only when the member found is
        /// a property, so it returns null.
        /// </summary>
        internal static object GetMemberValue(object obj, string name)
        {
            if (obj == null)
            {
                return null;
            }

            var t = obj.GetType();
            MemberInfo memberInfo = null;

            foreach (var access in new[]
            {
            BindingFlags.Public,
            BindingFlags.NonPublic
        })
            {
                memberInfo = memberInfo ?? t.GetField(name, BindingFlags.Instance | access);
                memberInfo = memberInfo ?? t.GetProperty(name, BindingFlags.Instance | access);
            }

            var value = (memberInfo as FieldInfo)?.GetValue(obj);

            if (value == null)
            {
                if (!(memberInfo is PropertyInfo pinf))
                {
                    return null;
                }

                value = pinf.GetValue(obj);
            }

            return value;
        }
    }
}
