/*
 * Drives the InstallCommander command-line entry point in process, one verb per test, and checks
 * its exit code and console text. Run swaps Console.Out for a StringWriter around each
 * Program.Main call so the test can read what the command printed, and its finally block restores
 * the real writer even when Main throws. Each test instance gets its own temporary folder, created
 * by a field initializer and deleted recursively by Dispose, which xUnit calls after every test.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using InstallCommander;
using Xunit;

namespace Tests
{
    public class InstallCommanderTests : IDisposable
    {
        // A self-signed certificate without private key, made for this test only.
        private const string TestCertificate =
            "MIIBezCCASWgAwIBAgIUM3wiqtM+tDNHBYzzhDqpkIDNFZQwDQYJKoZIhvcNAQELBQAwEjEQMA4GA1UEAwwHaWMtdGVzdDAeFw0yNjEyMTgxMDQ4MzhaFw0zNjEy" +
            "MTUxMDQ4MzhaMBIxEDAOBgNVBAMMB2ljLXRlc3QwXDANBgkqhkiG9w0BAQEFAANLADBIAkEAq2RuAJEsyyZ6vJREKYMI/qnjJWg46vt0e1Ri4yE4HolBi01V07yK" +
            "tyyunS0OpHhma33QxNwjixyEcxBUkDlg+wIDAQABo1MwUTAdBgNVHQ4EFgQUcKRAjGa9jUkmmHuyCWYZJ9Oy3MAwHwYDVR0jBBgwFoAUcKRAjGa9jUkmmHuyCWYZ" +
            "J9Oy3MAwDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAANBAJgCW8mBhhYLc08wRwl4XdKjVqYn6sGndG0Er505Cy5F/0toJB86nje6dIOSPK1QTF1Avelf" +
            "anKKQDC0rPmaK5I=";

        /// <summary>
        /// Built once per test, since xUnit creates a new instance for every test, and the GUID
        /// name keeps folders from separate runs apart.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose() => Directory.Delete(folder, true);

        private static (int exitCode, string output) Run(params string[] args)
        {
            var output = new StringWriter();
            // Kept so the finally block can put the real console back; without it, later tests and
            // the runner would keep writing into this test's StringWriter.
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                return (Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void CompareVersionsPrintsTheComparison()
        {
            // The expected -1 means 1.2.0 ranks below 1.10.0, so the parts are compared as
            // numbers; an ordinal string comparison would put "1.10.0" first and yield 1.
            Assert.Equal((0, "-1" + Environment.NewLine), Run("compareversions", "1.2.0", "1.10.0"));
        }

        [Fact]
        public void ParseFailureExitsWithOne()
        {
            // An unknown verb must make Main return 1; an exception would escape Run and fail the
            // test instead.
            Assert.Equal(1, Run("frobnicate").exitCode);
        }

        [Fact]
        public void UpdateConfigWritesTheServiceKeysAndKeepsTheRest()
        {
            string config = Path.Combine(folder, "spooler.config");
            // The backslash is escaped for JSON, so the stored value is C:\JobStore, which
            // readconfig must print back unchanged.
            File.WriteAllText(config, "{ \"jobStorePath\": \"C:\\JobStore\", \"brand\": \"TorleTec\" }");

            // Nine positional values follow the config path; the assertions below expect brand
            // replaced, jobStorePath kept, and the discovery, address and update keys written.
            Assert.Equal(0, Run("updateconfig", config, "Letter", "1", "server", "true", "none", "a,b", "1", "KM", "0").exitCode);
            var (exitCode, output) = Run("readconfig", config);

            Assert.Equal(0, exitCode);
            Assert.Contains(@"jobStorePath=C:\JobStore", output);
            Assert.Contains("brand=KM", output);
            Assert.Contains("serverDiscoveryEnabled=False", output);
            // The comma-separated argument a,b comes back as a JSON array in its serialized form.
            Assert.Contains("serverSpoolerAddresses=[\"a\",\"b\"]", output);
            Assert.Contains("automaticUpdatesEnabled=True", output);
        }

        [Fact]
        public void CertificatesAreCountedAndRemovedByThumbprint()
        {
            // The certificate goes into the machine-wide personal store, so this test needs rights
            // to write LocalMachine\My.
            var certificate = new X509Certificate2(Convert.FromBase64String(TestCertificate));
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            try
            {
                // Only the count after the final colon is checked, so the wording printed before
                // it can change freely.
                Assert.EndsWith(": 1" + Environment.NewLine, Run("countcerts", certificate.Thumbprint).output);
                Assert.Equal(0, Run("removecerts", certificate.Thumbprint).exitCode);
                Assert.EndsWith(": 0" + Environment.NewLine, Run("countcerts", certificate.Thumbprint).output);
            }
            finally
            {
                // Runs whether or not an assertion failed, so the test certificate is not left
                // installed.
                store.Remove(certificate);
                store.Close();
            }
        }

        [Fact]
        public void RemoveDirectoriesDeletesOnlyMatchingOnes()
        {
            Directory.CreateDirectory(Path.Combine(folder, "Spooler 6.0.1", "data"));
            Directory.CreateDirectory(Path.Combine(folder, "Keep"));

            // The wildcard is in the last path segment; the matching directory must be removed
            // together with its data subfolder.
            Assert.Equal(0, Run("removedirectories", Path.Combine(folder, "Spooler *")).exitCode);

            // Comparing the full listing proves that Keep survived and nothing else was left
            // behind.
            Assert.Equal(new[] { Path.Combine(folder, "Keep") }, Directory.GetDirectories(folder));
        }
    }
}
