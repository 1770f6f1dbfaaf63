/*
 * Tests the HTTP server that Castle Windsor builds from HttpServerInstaller. Start fills a
 * case-insensitive Hashtable of configuration values and wraps it in dictionary adapters for the
 * HTTP and security settings. It then resolves the IHttpServer and starts it on a free loopback
 * port. The HTTPS test makes a certificate with openssl, adds it with its key to the machine My
 * store through certmgr, and checks with curl that the server answers over TLS. Dispose removes
 * the persisted key, the store entry and the certificate and key files for the port in Mono's
 * httplistener folder.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Http;
using Castle.Components.DictionaryAdapter;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Configuration;
using HttpServer;
using JobReceiver;
using Xunit;

namespace Tests
{
    public class HttpServerTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly int port = FreePort();
        private readonly WindsorContainer container = new WindsorContainer();
        private X509Certificate2 certificate;

        public HttpServerTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            container.Dispose();
            Directory.Delete(folder, true);
            // Only the HTTPS test sets certificate, so the other tests leave no key, store entry
            // or binding files behind.
            if (certificate == null)
            {
                return;
            }

            // certmgr keeps the key under a container named by Mono's hash of the certificate
            var keyName = BitConverter.ToString(new Mono.Security.X509.X509Certificate(certificate.RawData).Hash).Replace("-", "");
            using (var key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = keyName, Flags = CspProviderFlags.UseMachineKeyStore }))
            {
                key.PersistKeyInCsp = false;
            }

            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(certificate);
            store.Close();
            // The binding files are named by port alone; port 40123, for example, gives 40123.cer
            // and 40123.pvk.
            var binding = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener", port.ToString());
            File.Delete(binding + ".cer");
            File.Delete(binding + ".pvk");
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string Run(string file, string arguments)
        {
            // Reads standard output and then standard error to their end before waiting. The
            // output is returned for assertions; the error text is dropped.
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private IHttpServer Start(bool secure, string certificateId = null, bool started = true)
        {
            // The table matches keys case-insensitively. The port is stored as a long, and the
            // certificate is looked up by identifier in the Windows store.
            var values = new Hashtable(StringComparer.OrdinalIgnoreCase)
            {
                ["SecureHttp"] = new ConfigurationValue { Local = secure },
                ["SpoolerPort"] = new ConfigurationValue { Local = (long)port },
                ["ListeningOnAddress"] = new ConfigurationValue { Local = "127.0.0.1" },
                ["dsCertificateSource"] = new ConfigurationValue { Local = "windowscertstore" },
                ["dsCertificateStoreIdentifier"] = new ConfigurationValue { Local = certificateId },
            };
            var adapters = new DictionaryAdapterFactory();
            container.Register(Component.For<IHttpConfiguration>().Instance(adapters.GetAdapter<IHttpConfiguration>(values)).Named("http"));
            container.Register(Component.For<ISecurityConfiguration>().Instance(adapters.GetAdapter<ISecurityConfiguration>(values)).Named("security"));
            container.Install(new HttpServerInstaller());
            var server = container.Resolve<IHttpServer>();
            // started is the result the caller expects, so a test can also assert that a start
            // fails.
            Assert.Equal(started, server.Start());
            return server;
        }

        [Fact]
        public async Task ServesHttpsWithTheCertificateOfTheMachineStore()
        {
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -addext subjectAltName=IP:127.0.0.1 -keyout {folder}/key.pem -out {folder}/cert.pem");
            // Packs the key and certificate into a PKCS#12 file with an empty password and
            // SHA1/3DES protection, in the form passed to certmgr below.
            Run("openssl", $"pkcs12 -export -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -inkey {folder}/key.pem -in {folder}/cert.pem -out {folder}/cert.pfx");
            certificate = new X509Certificate2($"{folder}/cert.pem");
            Run("certmgr", $"-add -c -m -p \"\" My {folder}/cert.pfx");

            var server = Start(true, certificate.Thumbprint);

            // curl trusts only cert.pem and prints just the status code. A 404 means the TLS
            // handshake succeeded and the server answered, since no route is mapped at the root.
            Assert.Equal("404", Run("curl", $"-s -o /dev/null -w %{{http_code}} --cacert {folder}/cert.pem https://127.0.0.1:{port}/"));
            await server.Stop();
        }

        [Fact]
        public void ReportsAFailedStartWhenTheCertificateIsNotInTheStore()
        {
            // The identifier names no certificate in the store, so Start must return false.
            Start(true, "CN=nowhere", false);
        }

        public class HeldController : ApiController
        {
            /// <summary>
            /// The fields are static so the test can reach the same signals as the controller
            /// instance that handles the request. Entered reports that the request arrived; Release
            /// lets it finish.
            /// </summary>
            public static readonly TaskCompletionSource<bool> Entered = new TaskCompletionSource<bool>();
            public static readonly TaskCompletionSource<bool> Release = new TaskCompletionSource<bool>();

            [Route("held")]
            public async Task Get()
            {
                Entered.SetResult(true);
                await Release.Task;
            }
        }

        [Fact]
        public async Task AnswersUnavailableWhileStoppingAndFinishesTheRequestsInProgress()
        {
            container.Register(Component.For<HeldController>().LifestyleTransient());
            var server = Start(false);
            var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            var held = client.GetAsync("held");
            await HeldController.Entered.Task;

            // Stop is not awaited, because it should stay incomplete while the held request is
            // still in progress.
            var stopping = server.Stop();

            // A new request made during stopping is refused with 503.
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await client.GetAsync("")).StatusCode);
            Assert.False(stopping.IsCompleted);
            HeldController.Release.SetResult(true);
            // Once released, the held request completes with 200, and only then may stopping
            // finish.
            Assert.Equal(HttpStatusCode.OK, (await held).StatusCode);
            await stopping;
        }
    }
}
