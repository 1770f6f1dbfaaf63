/*
 * Exercises the Evnefen messaging library end to end over loopback TCP. Every test takes its
 * servers and clients from the one Evnefen instance that the xUnit collection fixture injects. A
 * test picks free addresses, starts a server, connects a client or a cluster, and then checks
 * requests, one-way messages, session ends, encryption, host-name checks or failover. Handlers are
 * registered on that shared instance's Services. Tests that need certificates make them with
 * makecert and certmgr or with Mono.Security and put them in the machine stores. Their finally
 * blocks remove those certificates and the persisted keys again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Evnefen;
using NLog;
using NLog.Targets;
using Xunit;

namespace Tests
{
    /// <summary>One Evnefen for all these tests: its disposal cleans up NetMQ for the whole process.</summary>
    public class EvnefenFixture : IDisposable
    {
        /// <summary>
        /// xUnit builds this fixture once for the collection and disposes it after the collection's
        /// last test, so each test class gets this same instance.
        /// </summary>
        public readonly Evnefen.Evnefen Evnefen = new Evnefen.Evnefen(new ConnectionSettings("tests", "test"));

        public void Dispose() => Evnefen.Dispose();
    }

    /// <summary>
    /// The name ties the fixture to classes marked [Collection("Evnefen")]. xUnit injects it
    /// through their constructors and runs the tests of one collection one at a time, not in
    /// parallel.
    /// </summary>
    [CollectionDefinition("Evnefen")]
    public class EvnefenCollection : ICollectionFixture<EvnefenFixture> { }

    [Collection("Evnefen")]
    public class EvnefenTests
    {
        /// <summary>
        /// Upper bound for connecting, for requests and for waiting on handler signals, so a step
        /// that never completes fails the test instead of hanging it.
        /// </summary>
        static readonly TimeSpan timeout = TimeSpan.FromSeconds(10);
        readonly Evnefen.Evnefen evnefen;

        public EvnefenTests(EvnefenFixture fixture) => evnefen = fixture.Evnefen;

        static string FreeAddress()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"tcp://127.0.0.1:{port}";
        }

        static void Run(string folder, string tool, string arguments)
        {
            var start = new ProcessStartInfo(tool, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                // Standard output is redirected, so it is read to its end before WaitForExit; the
                // tool cannot then stall on a full pipe.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, $"{tool} {arguments} failed");
            }
        }

        /// <summary>
        /// Sends one "hi" request to the named service through a fresh server and client on a free
        /// address. The optional settings go to both sides. The finally disconnects the client and
        /// stops the server even when an assertion throws, so the port is given up for later tests.
        /// </summary>
        async Task<Request<string>> Ask(string service, ConnectionSettings settings = null)
        {
            var address = FreeAddress();
            var server = evnefen.CreateServer(address, settings: settings);
            Assert.True(server.Start());
            var client = evnefen.CreateClient(address, settings: settings);
            try
            {
                Assert.True(await client.Connect(timeout));
                return await client.TryRequest<string, string>(service, "hi", timeout);
            }
            finally
            {
                client.Disconnect();
                server.Stop();
            }
        }

        [Fact]
        public async Task ClientGetsReplyAndUnregisteredServiceFails()
        {
            // The echo handler appends "!", so the "hi" sent by Ask must come back as "hi!".
            evnefen.Services.Register<string, string>("echo", text => text + "!");

            var reply = await Ask("echo");
            Assert.Equal(RequestResult.Succeeded, reply.Result);
            Assert.Equal("hi!", reply.Reply);

            // No handler is registered under this name. The request still gets an answer: the
            // result is Failed and carries the server's error text, rather than timing out.
            var failed = await Ask("nobody");
            Assert.Equal(RequestResult.Failed, failed.Result);
            Assert.Contains("no handler found for address [nobody]", failed.Error);
        }

        /// <summary>
        /// A request given up on, once while waiting for its reply and once while it is still being sent,
        /// leaves no pending entry: its late reply is answered as one to an unknown request.
        /// </summary>
        [Fact]
        public async Task RequestGivenUpOnLeavesNoPendingEntry()
        {
            var address = FreeAddress();
            var replying = new TaskCompletionSource<bool>();
            // The handler awaits replying before it returns. Both requests below therefore time
            // out on the client before any reply exists.
            evnefen.Services.Register<string, string>("late", async text => { await replying.Task; return "late"; });
            var server = evnefen.CreateServer(address);
            Assert.True(server.Start());
            var client = evnefen.CreateClient(address);
            // The MemoryTarget keeps the formatted message of every level. Assigning the
            // configuration to itself makes NLog apply the added rule.
            var log = new MemoryTarget { Name = "late", Layout = "${message}" };
            LogManager.Configuration.AddRuleForAllLevels(log);
            LogManager.Configuration = LogManager.Configuration;
            try
            {
                Assert.True(await client.Connect(timeout));
                // The handler is held past the 1 second timeout, so a sent request with no reply
                // ends as CouldNotReply.
                Assert.Equal(RequestResult.CouldNotReply, (await client.TryRequest<string, string>("late", "waited", TimeSpan.FromSeconds(1))).Result);
                // Serializing this large request outlasts its 1 ms timeout, which has passed while the request is still being sent.
                Assert.Equal(RequestResult.CouldNotSend, (await client.TryRequest<string, string>("late", new string('x', 16 << 20), TimeSpan.FromMilliseconds(1))).Result);
                // Releasing the handler lets both held requests reply late. The one-second delay
                // gives those replies time to reach the client and be logged.
                replying.SetResult(true);
                await Task.Delay(1000);
            }
            finally
            {
                // The target is removed before the assertion so that later tests do not log into
                // it.
                LogManager.Configuration.RemoveTarget(log.Name);
                client.Disconnect();
                server.Stop();
            }
            // Each of the two given-up requests gets one late reply. Each late reply must be
            // logged as unknown, with the client's address in brackets, so exactly two lines
            // match.
            Assert.Equal(2, log.Logs.Count(line => line.Contains($"[{address}] A reply to an unknown request id")));
        }

        [Fact]
        public async Task OneWayMessageReachesHandler()
        {
            var address = FreeAddress();
            var received = new TaskCompletionSource<int>();
            // Register with a single type argument sets a one-way handler with no reply.
            // TrySetResult hands the received number to the test.
            evnefen.Services.Register<int>("count", number => received.TrySetResult(number));
            var server = evnefen.CreateServer(address);
            Assert.True(server.Start());
            var client = evnefen.CreateClient(address);
            try
            {
                Assert.True(await client.Connect(timeout));
                Assert.True(await client.TrySend("count", 42));
                // WhenAny returns the delay task if the handler never ran. Assert.Same then fails
                // instead of awaiting forever.
                Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(timeout)));
                Assert.Equal(42, await received.Task);
            }
            finally
            {
                client.Disconnect();
                server.Stop();
            }
        }

        [Fact]
        public async Task OneWayMessageWithoutServiceEndsTheSession()
        {
            var address = FreeAddress();
            var connected = new TaskCompletionSource<bool>();
            // The callback completes connected. Waiting for it after Connect makes sure the server
            // holds the session before the message is sent.
            var server = evnefen.CreateServer(address, _ => connected.TrySetResult(true));
            Assert.True(server.Start());
            var client = evnefen.CreateClient(address);
            try
            {
                Assert.True(await client.Connect(timeout));
                Assert.Same(connected.Task, await Task.WhenAny(connected.Task, Task.Delay(timeout)));
                // A null service name can match no handler. The server is then expected to end the
                // client's session instead of replying.
                Assert.True(await client.TrySend<int>(null, 42));
                // Polls at most 100 times, 100 ms apart, so about 10 seconds. The session is
                // looked up by "tests", the first argument of the fixture's ConnectionSettings.
                for (var waited = 0; server.IsConnected("tests") && waited < 100; waited++)
                    await Task.Delay(100);
                Assert.False(server.IsConnected("tests"));
            }
            finally
            {
                client.Disconnect();
                server.Stop();
            }
        }

        /// <summary>
        /// Security reads the certificate and its key from the machine's My store and trusts the issuer
        /// of the peer's certificate through the machine's Trust store; under Mono certmgr keeps the key.
        /// </summary>
        [Fact]
        public async Task EncryptedSessionAnswersRequest()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            // A self-signed (-r) authority certificate with a fresh GUID in its name, so that runs
            // don't collide in the machine stores. Its key is kept in ca.pvk.
            Run(folder, "makecert", $"-r -n \"CN=Evnefen Test CA {Guid.NewGuid()}\" -cy authority -sv ca.pvk ca.cer");
            // A localhost end-entity certificate signed by that authority, exported together with
            // its key as peer.pfx under the password "secret".
            Run(folder, "makecert", "-n \"CN=localhost\" -ic ca.cer -iv ca.pvk -cy end -sv peer.pvk -p12 peer.pfx secret peer.cer");
            var issuer = new X509Certificate2(Path.Combine(folder, "ca.cer"));
            var pfx = new X509Certificate2Collection();
            pfx.Import(Path.Combine(folder, "peer.pfx"), "secret", X509KeyStorageFlags.DefaultKeySet);
            // The pfx can hold more than one certificate, so the one with subject CN=localhost is
            // picked. Its thumbprint is what the security settings look up.
            var certificate = pfx.Cast<X509Certificate2>().Single(c => c.Subject == "CN=localhost");
            evnefen.Services.Register<string, string>("secret", text => text + "?");
            try
            {
                // The authority goes into the machine Trust store so that the peer certificate it
                // signed is accepted. peer.pfx goes into My along with its key.
                Run(folder, "certmgr", "-add -c -m Trust ca.cer");
                Run(folder, "certmgr", "-add -c -m -p secret My peer.pfx");
                var security = new SecuritySettings(certificate.Thumbprint, StoreName.My, false, Encryption.Aes256);
                // Ask passes these settings to both the server and the client, so both ends use
                // the same certificate from My and AES-256.
                var reply = await Ask("secret", new ConnectionSettings("secure", "test", security));
                Assert.Equal(RequestResult.Succeeded, reply.Result);
                Assert.Equal("hi?", reply.Reply);
            }
            finally
            {
                // Removes the peer certificate from My, and the issuer from My and from Root.
                foreach (var (name, stored) in new[] { (StoreName.My, certificate), (StoreName.My, issuer), (StoreName.Root, issuer) })
                    using (var store = new X509Store(name, StoreLocation.LocalMachine))
                    {
                        store.Open(OpenFlags.ReadWrite);
                        store.Remove(stored);
                    }
                // certmgr keeps the key under a container named by Mono's hash of the certificate
                var keyName = BitConverter.ToString(new Mono.Security.X509.X509Certificate(certificate.RawData).Hash).Replace("-", "");
                // When PersistKeyInCsp is cleared, disposing the provider deletes the key from the
                // machine container.
                using (var key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = keyName, Flags = CspProviderFlags.UseMachineKeyStore }))
                    key.PersistKeyInCsp = false;
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// The client checks the server's name on addresses other than localhost and 127.0.0.1, so the server
        /// listens on 127.0.0.2. Its trusted self-signed certificate names a longer host that begins with that
        /// address, first in its subject, then in its alternative names: the client refuses it both times.
        /// </summary>
        [Fact]
        public async Task HostCheckRefusesALongerNameBeginningWithTheHost()
        {
            // Applies one change to both the machine My store, where the server looks up the
            // certificate by thumbprint, and Root, which makes the self-signed certificate
            // trusted.
            void InStores(Action<X509Store> change)
            {
                foreach (var name in new[] { StoreName.My, StoreName.Root })
                    using (var store = new X509Store(name, StoreLocation.LocalMachine))
                    {
                        store.Open(OpenFlags.ReadWrite);
                        change(store);
                    }
            }
            // On the first pass the long name appears only in the subject CN. On the second it is
            // also a DNS alternative name.
            foreach (var alternativeNames in new[] { null, new[] { "127.0.0.2.test" } })
            {
                var key = new RSACryptoServiceProvider(2048);
                // Self-signed: the issuer and subject are the same name, and the certificate is
                // signed with its own key. It is valid from a day before now to a day after.
                var builder = new Mono.Security.X509.X509CertificateBuilder(3) { SerialNumber = Guid.NewGuid().ToByteArray(), IssuerName = "CN=127.0.0.2.test", SubjectName = "CN=127.0.0.2.test",
                    NotBefore = DateTime.UtcNow.AddDays(-1), NotAfter = DateTime.UtcNow.AddDays(1), SubjectPublicKey = key };
                if (alternativeNames != null)
                    builder.Extensions.Add(new Mono.Security.X509.Extensions.SubjectAltNameExtension(null, alternativeNames, null, null));
                var certificate = new X509Certificate2(builder.Sign(key));
                // Mono finds a stored certificate's key in the machine container named by its hash of the certificate
                var keyName = BitConverter.ToString(new Mono.Security.X509.X509Certificate(certificate.RawData).Hash).Replace("-", "");
                // Copies the new private key into that persisted machine container, so that the
                // stored certificate has a usable key.
                var storedKey = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = keyName, Flags = CspProviderFlags.UseMachineKeyStore });
                storedKey.ImportParameters(key.ExportParameters(true));
                storedKey.PersistKeyInCsp = true;
                var address = FreeAddress().Replace("127.0.0.1", "127.0.0.2");
                var settings = new ConnectionSettings("host", "test", new SecuritySettings(certificate.Thumbprint, StoreName.My, true));
                var server = evnefen.CreateServer(address, settings: settings);
                var client = evnefen.CreateClient(address, settings: settings);
                try
                {
                    InStores(store => store.Add(certificate));
                    Assert.True(server.Start());
                    Assert.False(await client.Connect(timeout));
                }
                finally
                {
                    client.Disconnect();
                    server.Stop();
                    InStores(store => store.Remove(certificate));
                    storedKey.PersistKeyInCsp = false;
                }
            }
        }

        [Fact]
        public async Task ClusterFailsOverAndReportsNewAddress()
        {
            // Two free addresses, listed to the cluster with first before second.
            string first = FreeAddress(), second = FreeAddress();
            evnefen.Services.Register<string, string>("where", _ => "here");
            var clientConnected = new TaskCompletionSource<bool>();
            var firstServer = evnefen.CreateServer(first, _ => clientConnected.TrySetResult(true));
            var secondServer = evnefen.CreateServer(second);
            Assert.True(firstServer.Start());
            Assert.True(secondServer.Start());
            var changed = new TaskCompletionSource<string>();
            // The attempt and goodbye timeouts are kept short so the failover below can finish
            // within timeout.
            var settings = new ConnectionSettings("cluster", "test", connectionAttemptTimeout: TimeSpan.FromSeconds(2), goodbyeTimeout: TimeSpan.FromMilliseconds(200));
            // The callback receives the cluster's server address. Only second completes changed,
            // so the first connection to first does not complete it.
            var cluster = evnefen.CreateClientCluster(new[] { first, second }, address => { if (address == second) changed.TrySetResult(address); }, false, settings: settings);
            try
            {
                Assert.True(await cluster.Connect(timeout));
                Assert.Equal(first, cluster.ServerAddress);
                // Waits until the first server has seen the client, so that stopping it cuts a
                // live session.
                Assert.Same(clientConnected.Task, await Task.WhenAny(clientConnected.Task, Task.Delay(timeout)));
                firstServer.Stop();
                Assert.Same(changed.Task, await Task.WhenAny(changed.Task, Task.Delay(timeout)));
                Assert.Equal(second, cluster.ServerAddress);
                // After failover, a request through the cluster is answered by the second server
                // using the shared "where" handler.
                Assert.Equal("here", (await cluster.TryRequest<string, string>("where", "", timeout)).Reply);
            }
            finally
            {
                cluster.Disconnect();
                secondServer.Stop();
            }
        }

        [Fact]
        public async Task ClusterStopsSearchingWhenDisconnected()
        {
            string first = FreeAddress(), second = FreeAddress();
            var changed = false;
            // Neither address has a server yet, so Connect gives up within 300 ms.
            var settings = new ConnectionSettings("stopping", "test", connectionAttemptTimeout: TimeSpan.FromMilliseconds(200));
            var cluster = evnefen.CreateClientCluster(new[] { first, second }, _ => changed = true, false, settings: settings);
            Assert.False(await cluster.Connect(TimeSpan.FromMilliseconds(300)));
            // A server appears at second only after Connect has given up. Over the next second the
            // cluster must not connect to it, so the callback never sets changed.
            var server = evnefen.CreateServer(second);
            Assert.True(server.Start());
            await Task.Delay(1000);
            server.Stop();
            Assert.False(changed);
        }
    }
}
