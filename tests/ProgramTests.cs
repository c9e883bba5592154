using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelbeZa.Tests {
    /// <summary>
    /// Runs the built SelbeZa.exe as a user would, against the stand-ins from stubs/.
    /// </summary>
    public class ProgramTests : IDisposable {
        private const string One = "one.selbeza.localhost:8441";
        private const string Two = "two.selbeza.localhost:8442";
        private const string Three = "three.selbeza.localhost:8443";

        private static readonly string Root = FindRoot(AppContext.BaseDirectory);
        private static readonly string Bin = AppContext.BaseDirectory;

        /// <summary>
        /// xUnit builds one instance per test, so each test has its own directory, and Dispose
        /// removes it.
        /// </summary>
        private readonly string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "selbeza-" + Guid.NewGuid())).FullName;

        public void Dispose() {
            Directory.Delete(work, true);
        }

        private static string FindRoot(string dir) {
            // TrimEnd matters because the base directory ends in a separator, and GetDirectoryName
            // would otherwise return the same directory and recurse forever. If no ancestor holds
            // stubs/nginx.conf, the walk reaches a null parent and Path.Combine throws.
            return File.Exists(Path.Combine(dir, "stubs", "nginx.conf")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        private static Process Start(string file, string args, Action<ProcessStartInfo> setup = null) {
            // Stdout is redirected only when a setup is given, so the server processes write to
            // the console. Their pipes never fill because nothing needs to read them.
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = setup != null };
            // The caller's proxy variables, in both cases, are cleared so traffic only goes where
            // a test asks. Run sets back only the lower-case names.
            foreach (var name in new[] { "http_proxy", "https_proxy", "no_proxy", "all_proxy" }) {
                info.Environment.Remove(name);
                info.Environment.Remove(name.ToUpperInvariant());
            }
            setup?.Invoke(info);
            return Process.Start(info);
        }

        /// <summary>
        /// A stand-in process that is killed when disposed; waits until its port answers.
        /// </summary>
        private sealed class StandIn : IDisposable {
            private readonly Process process;

            public StandIn(string file, string args, int port) {
                process = Start(file, args);
                // Polls up to 100 times, 100 ms apart, so about 10 s plus connect time before
                // giving up.
                for (var i = 0; i < 100; i++) {
                    try {
                        new TcpClient("127.0.0.1", port).Close();
                        return;
                    } catch (SocketException) {
                        Thread.Sleep(100);
                    }
                }
                throw new TimeoutException(file + " does not listen on " + port);
            }

            public void Dispose() {
                // Waiting for exit frees the port before the next server binds it.
                process.Kill();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// The stand-in servers from stubs/nginx.conf; each replacement serves a test certificate
        /// (file name without .pem/.key) under a stub certificate's name.
        /// </summary>
        private StandIn Servers(params (string source, string name)[] replacements) {
            // Each call gets a new directory because one test starts several servers in turn. The
            // stub files are copied first and then overwritten by the replacements.
            var dir = Directory.CreateDirectory(Path.Combine(work, "nginx" + Guid.NewGuid())).FullName;
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "stubs"))) {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            foreach (var (source, name) in replacements) {
                foreach (var ext in new[] { ".pem", ".key" }) {
                    File.Copy(source + ext, Path.Combine(dir, name + ext), true);
                }
            }
            // With "daemon off; master_process off", nginx stays a single foreground process that
            // Kill stops. The -p prefix makes the relative paths in nginx.conf resolve to this
            // copy.
            return new StandIn("nginx", $"-e stderr -p {dir} -c nginx.conf -g \"daemon off; master_process off;\"", 8443);
        }

        private static StandIn Proxy(string conf, int port) {
            return new StandIn("tinyproxy", $"-d -c {Path.Combine(Root, "stubs", conf)}", port);
        }

        private void WriteSettings(string args) {
            // Settings go under the same XDG_DATA_HOME that Run gives SelbeZa.exe.
            using (var writer = Start("mono", $"{Path.Combine(Bin, "ZenlavoSettings.exe")} {args}", e => e.Environment["XDG_DATA_HOME"] = work)) {
                // The output is drained before WaitForExit so a full pipe cannot block the child.
                writer.StandardOutput.ReadToEnd();
                writer.WaitForExit();
                Assert.Equal(0, writer.ExitCode);
            }
        }

        private (int code, string output) Run(string args, string proxy = null, Action<ProcessStartInfo> setup = null) {
            using (var run = Start("mono", $"{Path.Combine(Bin, "SelbeZa.exe")} --auto {args} --log={Path.Combine(work, "log.txt")}", e => {
                e.Environment["XDG_DATA_HOME"] = work;
                if (proxy != null) {
                    e.Environment["http_proxy"] = e.Environment["https_proxy"] = proxy;
                }
                setup?.Invoke(e);
            })) {
                var output = run.StandardOutput.ReadToEnd();
                run.WaitForExit();
                return (run.ExitCode, output);
            }
        }

        private static string Verdict(string output, string host, string configuration) {
            // This throws if the host never appears in the output. It also assumes the first line
            // naming the host starts that host's block.
            var block = output.Substring(output.IndexOf(host + ": "));
            var line = block.Split('\n').First(e => e.StartsWith(" - " + configuration + ": "));
            // The offset 5 covers the " - " prefix and the ": " separator. For example, " - No
            // proxy: Success" gives 8 + 5 = 13, leaving "Success".
            return line.Substring(configuration.Length + 5).Trim();
        }

        private static void AssertAllSucceed(string output, string configuration) {
            foreach (var host in new[] { One, Two, Three }) {
                Assert.Equal("Success", Verdict(output, host, configuration));
            }
        }

        [Fact]
        public void ChecksAllServersAndAppendsTheResultsToTheLog() {
            using (Servers()) {
                // A Thai user's calendar must not change the dates written.
                var (code, output) = Run("", null, e => e.Environment["LC_ALL"] = "th_TH.UTF-8");
                Assert.Equal(0, code);
                AssertAllSucceed(output, "No proxy");
                Assert.Contains("Exit code: NoIssueWasFound", output);

                var log = File.ReadAllText(Path.Combine(work, "log.txt"));
                var start = log.IndexOf('[', log.IndexOf("Writing results to log file"));
                // The slice runs from the first '[' after the marker to the last "\n]". The +2
                // keeps the closing bracket.
                var json = log.Substring(start, log.LastIndexOf("\n]") + 2 - start);
                // The JSON reader maps each array entry to an element and numbers to text, which
                // is why the status compares to "0".
                var results = XElement.Load(JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json), XmlDictionaryReaderQuotas.Max));
                Assert.Equal(new[] { One, Two, Three }, results.Elements().Select(e => e.Element("Server").Element("Host").Value));
                Assert.All(results.Elements(), e => Assert.Equal("0", e.Element("CertificateValidationStatus").Value));
                // A Buddhist-era year would be 543 ahead, so this fails if the Thai locale leaks
                // into the timestamps.
                Assert.All(results.Elements(), e => Assert.StartsWith(DateTime.UtcNow.Year + "-", e.Element("TimestampUtc").Value));
                Assert.Contains("\"NotBefore\": \"2026-", json);
            }
        }

        [Fact]
        public void ServerSelection() {
            using (Servers()) {
                var (code, output) = Run("--servers=" + Two);
                Assert.Equal(0, code);
                Assert.Equal("Success", Verdict(output, Two, "No proxy"));
                Assert.DoesNotContain(One + ":", output);
                Assert.DoesNotContain(Three + ":", output);

                (code, output) = Run("--testMode");
                Assert.Equal(0, code);
                Assert.Equal("Success", Verdict(output, One, "No proxy"));
                Assert.Equal("Success", Verdict(output, Two, "No proxy"));
                Assert.DoesNotContain(Three + ":", output);

                // No server tested leaves the verdict's configuration without results.
                (code, output) = Run("--servers=unknown.selbeza.localhost:8441");
                Assert.Equal(2, code);
                Assert.Contains("unexpected error", output);
                Assert.Contains("Exit code: Exception", output);
            }
        }

        [Fact]
        public void CertificateVerdicts() {
            var data = Path.Combine(Root, "tests", "data");
            var stub = Path.Combine(Root, "stubs");
            var cases = new[] {
                // A certificate for one.selbeza.localhost only, on two's port.
                (Path.Combine(data, "second"), "one-two", Two, "NameError"),
                (Path.Combine(stub, "one-two"), "override", Three, "NameError"),
                (Path.Combine(data, "selfsigned"), "one-two", One, "CertificateChainError"),
                // A name mismatch outranks chain errors.
                (Path.Combine(data, "selfsigned"), "override", Three, "NameError"),
                (Path.Combine(data, "second"), "one-two", One, "CertificateMismatch"),
            };
            foreach (var (source, name, host, verdict) in cases) {
                using (Servers((source, name))) {
                    var (code, output) = Run("--servers=" + host);
                    // Across these tests, exit code 0 means no issue, 1 means an issue and 2 means
                    // an exception.
                    Assert.Equal(1, code);
                    Assert.Equal(verdict, Verdict(output, host, "No proxy"));
                    Assert.Contains("Certificate chain contains:", output);
                }
            }

            // The servers are stopped here, so the connection is refused.
            var (refusedCode, refused) = Run("--servers=" + One);
            Assert.Equal(1, refusedCode);
            Assert.Equal("UnableToVerify", Verdict(refused, One, "No proxy"));
            Assert.Contains("No certificate chain was extracted", refused);
        }

        [Fact]
        public void ALogThatCannotBeOpenedStillChecks() {
            using (Servers()) {
                var (_, output) = Run("--testMode --log=" + Path.Combine(work, "missing", "log.txt"));
                Assert.Contains("Cannot open log file", output);
                Assert.Equal("Success", Verdict(output, One, "No proxy"));
                Assert.Contains("Log could not be saved", output);
                Assert.Contains("Exit code: CouldNotWriteLog", output);
            }
        }

        [Fact]
        public void SystemProxy() {
            using (Servers())
            using (Proxy("tinyproxy-system.conf", 8881)) {
                var (code, output) = Run("", "http://127.0.0.1:8881");
                Assert.Contains("The default IE proxy seems to be configured", output);
                AssertAllSucceed(output, "Default IE proxy");
                Assert.Equal(0, code);

                // A system proxy that bypasses every server tested leaves the verdict to no proxy.
                (code, output) = Run("--servers=" + One, "http://127.0.0.1:8881", e => e.Environment["no_proxy"] = "*one.selbeza.localhost*");
                Assert.DoesNotContain(" - Default IE proxy:", output);
                Assert.Equal("Success", Verdict(output, One, "No proxy"));
                Assert.Equal(0, code);
            }
        }

        [Fact]
        public void StoredHttpProxyWithStoredCredentials() {
            using (Servers())
            using (Proxy("tinyproxy-zenlavo.conf", 8882)) {
                WriteSettings("Profile Http 127.0.0.1 8882 selbeza s3cret");
                var (code, output) = Run("");
                AssertAllSucceed(output, "Zenlavo proxy");
                Assert.Equal(0, code);

                WriteSettings("Profile Http 127.0.0.1 8882 selbeza wrong");
                (code, output) = Run("--servers=" + One);
                Assert.Equal("UnableToVerify", Verdict(output, One, "Zenlavo proxy"));
                Assert.Equal(1, code);
            }
        }

        [Fact]
        public void StoredProxyOfAnotherTypeIsAnIssue() {
            using (Servers()) {
                WriteSettings("Profile Socks5 127.0.0.1 1080");
                var (code, output) = Run("");
                Assert.Contains("Zenlavo is configured to use a Socks5 proxy, which cannot be tested using this application", output);
                AssertAllSucceed(output, "No proxy");
                Assert.Equal(1, code);
            }
        }

        [Fact]
        public void NewestReadableSettingsWin() {
            WriteSettings("Old Http 127.0.0.1 8882");
            WriteSettings("New Socks4 127.0.0.1 1080");
            var zenlavo = Path.Combine(work, "Zenlavo");
            // Old is made older than New. Broken is written last and is newest, but it cannot be
            // parsed.
            File.SetLastWriteTime(Path.Combine(zenlavo, "Old", "proxysetting.config"), DateTime.Now.AddHours(-2));
            File.SetLastWriteTime(Path.Combine(zenlavo, "New", "proxysetting.config"), DateTime.Now.AddHours(-1));
            Directory.CreateDirectory(Path.Combine(zenlavo, "Broken"));
            File.WriteAllText(Path.Combine(zenlavo, "Broken", "proxysetting.config"), "{ not json");

            // No server matches, so only the settings message matters.
            var (_, output) = Run("--servers=none");
            Assert.Contains("Zenlavo is configured to use a Socks4 proxy", output);
        }

        [Fact]
        public void CredentialsFileWithoutProtectedDataIsRefused() {
            WriteSettings("Profile Http 127.0.0.1 8882 selbeza s3cret");
            var secret = Path.Combine(work, "Zenlavo", "Profile", "Profilessecureproxy");
            // Only the first 16 bytes are kept, which is too short to carry protected data.
            File.WriteAllBytes(secret, File.ReadAllBytes(secret).Take(16).ToArray());

            var (code, output) = Run("--servers=none");
            Assert.Contains("System.ArgumentException: Total data length does not exceed required entropy length", output);
            Assert.Equal(2, code);
        }
    }
}
