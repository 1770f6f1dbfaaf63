/*
 * Runs the spooler service in process against a spooler.config written to a fresh temporary folder
 * that becomes the current directory, and talks to it over loopback. Start writes the config,
 * builds, initializes and starts the spooler, then runs job recovery; Stop issues the
 * communication stop before the service stop and waits up to ten seconds for both tasks. Delivery
 * tests send jobs over the LPR and legacy-client ports and poll the job store resolved from the
 * spooler's container. Other tests install the configuration alone into a Windsor container to
 * check defaults, persisted values, locations and the restart trigger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Castle.Windsor;
using Common;
using Configuration;
using Contracts;
using Ionic.Zlib;
using JobStores;
using Newtonsoft.Json;
using NLog;
using NLog.Targets;
using SpoolerInterface;
using Xunit;

// The spooler reads spooler.config from the current folder, which these tests set.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    ///     The service as Updater drives it: a Spooler built from the installers, started, receiving jobs over
    ///     loopback and stopped; spooler.config in a folder of the test's own.
    /// </summary>
    public class SpoolerTests : IDisposable
    {
        /// <summary>
        /// These must match SQLPRPrt and legacyClientPort in the config string below.
        /// </summary>
        private const int lprPort = 15515;
        private const int legacyPort = 19100;
        private const string config = "\"SecureHttp\": false, \"SpoolerPort\": 18080, \"listeningOnAddress\": \"127.0.0.1\", \"isServer\": true, " +
            "\"SQLPRPrt\": 15515, \"listeningForJobsOnAddress\": \"127.0.0.1\", \"legacyClientEnabled\": true, \"legacyClientPort\": 19100, " +
            "\"lprEncoding\": \"utf-8\", \"removeInvalidCharactersFromJobTitle\": true, \"parseUserFromTitle\": \"\"";
        /// <summary>
        /// A short PJL-prefixed PostScript job; every delivery test compares the stored bytes with
        /// it exactly.
        /// </summary>
        private static readonly byte[] data = Encoding.ASCII.GetBytes("\x1b%-12345X@PJL\r\n%!PS\n%%Page: 1 1\nshowpage\n");
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string previousFolder = Environment.CurrentDirectory;
        /// <summary>
        /// Null whenever no service is running, so Dispose stops it only when a test left it
        /// started.
        /// </summary>
        private Spooler.Spooler spooler;

        public SpoolerTests()
        {
            Directory.CreateDirectory(folder);
            // Set before any spooler or container is built, since both read spooler.config from
            // here and the JobStore folder ends up under it.
            Environment.CurrentDirectory = folder;
        }

        public void Dispose()
        {
            if (spooler != null)
            {
                Stop();
            }
            // Restored before deletion so later tests do not run inside a removed folder.
            Environment.CurrentDirectory = previousFolder;
            Directory.Delete(folder, true);
        }

        private void Start(string extraConfig = "")
        {
            File.WriteAllText("spooler.config", "{" + config + extraConfig + "}");
            spooler = new Spooler.Spooler();
            Assert.True(spooler.Initialize());
            Assert.True(spooler.Start(null));
            // Recovery runs only after Start, the point at which the recovery test expects its
            // earlier job to be logged.
            spooler.RunJobRecovery();
        }

        private void Stop()
        {
            var communication = new RemoteTask();
            // Each call completes its RemoteTask later rather than blocking, so both tasks are
            // awaited together below.
            spooler.StopCommunication(communication);
            var stopping = new RemoteTask();
            spooler.Stop(stopping);
            // Cleared before waiting so Dispose does not stop the service a second time if the
            // wait assertion fails.
            spooler = null;
            Assert.True(Task.WhenAll(communication.Task, stopping.Task).Wait(10000));
        }

        private JobInfo WaitForStoredJob(string title)
        {
            var jobStore = spooler.Container.Resolve<IJobStore>();
            // Reception stores jobs asynchronously, so the store is polled up to 200 times at 50
            // ms, about ten seconds, before giving up.
            for (int i = 0; i < 200; i++)
            {
                JobInfo stored = jobStore.GetStoredJobs().FirstOrDefault(job => job.Title == title);
                if (stored != null)
                {
                    return stored;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException($"Job [{title}] was not stored.");
        }

        private static byte Send(NetworkStream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
            // LPR acknowledges each command or file with a single byte, 0 meaning accepted; the -1
            // that ReadByte returns at end of stream would come back as 255.
            return (byte)stream.ReadByte();
        }

        private static byte Send(NetworkStream stream, string text) => Send(stream, Encoding.ASCII.GetBytes(text));

        private void SendLprJob(long dataFileSize)
        {
            // Control lines give host, user, title, source name and the data file to print; the
            // tests look the job up by this title and check the user.
            string control = "Hhost\nPalice\nTreport\nNreport.ps\nldfA001host\n";
            using (var lpr = new TcpClient("127.0.0.1", lprPort))
            {
                NetworkStream stream = lpr.GetStream();
                // Command 2 receives a job for the named queue, here secure.
                Assert.Equal(0, Send(stream, "\x02secure\n"));
                // Subcommand 2 announces the control file with its exact byte length; the NUL sent
                // after its content ends the transfer.
                Assert.Equal(0, Send(stream, $"\x02{control.Length} cfA001host\n"));
                Assert.Equal(0, Send(stream, control + "\0"));
                // The caller's size is passed through unchanged, so another test can announce far
                // more bytes than are actually sent.
                Assert.Equal(0, Send(stream, $"\x03{dataFileSize} dfA001host\n"));
                // A NUL follows the data, which is the end-of-file marker when the announced size
                // is correct.
                Assert.Equal(0, Send(stream, data.Concat(new byte[] { 0 }).ToArray()));
            }
        }

        private void AssertStored(JobInfo job)
        {
            Assert.Equal(data.Length, job.Size);
            // The job's bytes are expected under its id with a .prn extension in the JobStore
            // folder beside the config.
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(folder, "JobStore", job.Id + ".prn")));
        }

        [Fact]
        public void StartsServesHttpAndStops()
        {
            Start();
            using (var client = new HttpClient())
            {
                // Any HTTP answer, here 404 for the root path, proves the listener is up on port
                // 18080.
                Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("http://127.0.0.1:18080/").Result.StatusCode);
            }

            Stop();

            // After Stop the LPR port must refuse connections, so constructing a client throws.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", lprPort));
        }

        [Fact]
        public void ConfigurationTakesDefaultsOverridableLocalValuesAndWritesTheSpoolerIdBack()
        {
            // receivingFolder is set here yet the default receiving is expected below, so that key
            // is not taken from this file, while waitForDataTimeout and username are.
            File.WriteAllText("spooler.config", "{ \"waitForDataTimeout\": 5, \"receivingFolder\": \"elsewhere\", \"username\": \"DOMAIN\\user\" }");
            var container = new WindsorContainer();
            container.Install(new ConfigurationInstaller());
            var receiveConfiguration = container.Resolve<IReceiveConfiguration>();

            Assert.Equal(65536, receiveConfiguration.BufferSize);
            Assert.Equal(5, receiveConfiguration.WaitForDataTimeout);
            Assert.Equal("receiving", container.Resolve<IJobStoreConfiguration>().ReceivingFolder);
            // With no lprEncoding in this file, reading the property is expected to throw
            // ArgumentException rather than fall back to a default.
            Assert.Throws<ArgumentException>(() => receiveConfiguration.LprEncoding);
            Guid spoolerId = receiveConfiguration.SpoolerId;

            // A second container reads the same file, so getting the same SpoolerId shows it was
            // generated once and written back.
            var restarted = new WindsorContainer();
            restarted.Install(new ConfigurationInstaller());
            Assert.Equal(spoolerId, restarted.Resolve<IReceiveConfiguration>().SpoolerId);
            Assert.Equal("DOMAIN\\user", restarted.Resolve<IReceiveConfiguration>().Username);
            Assert.False(container.Resolve<IHttpConfiguration>().IgnoreCertificateChainError);
            Assert.Equal(SecurityProtocolType.Tls12, container.Resolve<IHttpConfiguration>().HttpSecurityProtocols);
            Assert.Empty(new ConfigurationProvider().GetRedactedConfiguration());
        }

        [Fact]
        public void LocationUpdateMakesTheCurrentSystemEntryTheCurrentLocation()
        {
            File.WriteAllText("spooler.config", "{}");
            // Before the update, the only known location has an empty id and is the current one.
            File.WriteAllText("locations.config", "{ \"Locations\": { \"\": { \"Addresses\": [] } }, \"CurrentLocationId\": \"\" }");
            var container = new WindsorContainer();
            container.Install(new ConfigurationInstaller());
            var locations = container.Resolve<ILocationConfiguration>();

            // A system entry flagged current through its attributes is what makes the update move
            // the current location.
            locations.Update(new List<NetworkEntry> { new NetworkEntry { Id = "dhcp", Type = NetworkEntryType.System, Ips = new string[0], Attributes = new Dictionary<string, string> { ["current"] = "true" } } });

            Assert.Equal(Guid.Empty.ToString(), locations.Current.Id);
        }

        [Fact]
        public void RestartTriggerFires()
        {
            using (var fired = new ManualResetEventSlim())
            using (var trigger = new FileTrigger())
            {
                // The callback only sets the event, and the trigger watches the test folder
                // instead of the service's own.
                Assert.True(trigger.Initialize(_ => fired.Set(), folder));
                string triggerFile = Path.Combine(folder, FileTrigger.TriggerFilenames[FileTriggerId.RestartService]);
                File.WriteAllText(triggerFile, "");

                Assert.True(fired.Wait(10000));
                // The trigger is expected to delete the file it fired on.
                Assert.False(File.Exists(triggerFile));
            }
        }

        [Fact]
        public void LprJobIsStoredWithItsJobInfo()
        {
            Start();
            SendLprJob(data.Length);

            JobInfo job = WaitForStoredJob("report");
            Stop();

            Assert.Equal("alice", job.ReceivedUserName);
            Assert.Equal("secure", job.QueueName);
            AssertStored(job);
        }

        [Fact]
        public void LprDataFileOfUncountedSizeEndsAtTheEmptyFileMarker()
        {
            Start();
            // The announced size is far larger than the data sent, yet the job must still end
            // after the data and be stored with its real length.
            SendLprJob(125899906843000);

            JobInfo job = WaitForStoredJob("report");
            Stop();

            AssertStored(job);
        }

        [Fact]
        public void LegacyClientJobIsStored()
        {
            Start();
            // The data travels zlib-compressed, matching the ZIP compression header sent below.
            byte[] compressed = ZlibStream.CompressBuffer(data);
            using (var client = new TcpClient("127.0.0.1", legacyPort))
            {
                NetworkStream stream = client.GetStream();
                var reply = new StreamReader(stream, Encoding.ASCII);
                // Each header is one ASCII line, and the Data header gives the count of compressed
                // bytes that follow it directly.
                byte[] messages = Encoding.ASCII.GetBytes("%%%SafeQ-For:bob\n%%%SafeQ-Title:legacy\n%%%SafeQ-Compression:ZIP\n" +
                    $"%%%SafeQ-Data:{compressed.Length}\n");
                stream.Write(messages, 0, messages.Length);
                stream.Write(compressed, 0, compressed.Length);
                // The reply to this request carries the uncompressed length, so it must equal
                // data.Length rather than compressed.Length.
                messages = Encoding.ASCII.GetBytes("%%%SafeQ-Get-JobSize:\n");
                stream.Write(messages, 0, messages.Length);
                Assert.Equal($"%%%SafeQ-JobSize:{data.Length}", reply.ReadLine());
                // A zero-length data block closes the data, and the Done status completes the job.
                messages = Encoding.ASCII.GetBytes("%%%SafeQ-Data:0\n%%%SafeQ-JobStatus:Done\n");
                stream.Write(messages, 0, messages.Length);
            }

            JobInfo job = WaitForStoredJob("legacy");
            Stop();

            Assert.Equal("bob", job.SafeQUserName);
            AssertStored(job);
        }

        [Fact]
        public void ReceptionPausesWhileDiskSpaceIsUnderTheMinimum()
        {
            // Both thresholds are 10^12 bytes, so reception is expected to pause almost at once.
            Start(", \"minimumDiskSpaceRequired\": 1000000000000, \"minimumDiskSpaceRequiredToResumeReception\": 1000000000000");
            bool refused = false;
            // Connections may be accepted until the disk check first runs, so the test retries up
            // to 100 times, about five seconds, until one is refused.
            for (int i = 0; i < 100 && !refused; i++)
            {
                try
                {
                    // Closed at once so accepted connections are not held open while the loop
                    // retries.
                    new TcpClient("127.0.0.1", lprPort).Close();
                    Thread.Sleep(50);
                }
                catch (SocketException)
                {
                    refused = true;
                }
            }
            Stop();

            Assert.True(refused);
        }

        [Fact]
        public void RecoveryFindsAJobStoredByAnEarlierRun()
        {
            // A .prn data file and a .json job info file are written as the pair that recovery is
            // expected to find in JobStore.
            var job = new JobInfo(Guid.NewGuid(), "earlier", data.Length, "secure", "carol", Guid.NewGuid(), DateTime.UtcNow, "host");
            Directory.CreateDirectory(Path.Combine(folder, "JobStore"));
            File.WriteAllBytes(Path.Combine(folder, "JobStore", job.Id + ".prn"), data);
            File.WriteAllText(Path.Combine(folder, "JobStore", job.Id + ".json"), JsonConvert.SerializeObject(job));
            var log = new MemoryTarget { Name = "recovery", Layout = "${message}" };
            // Assigning the configuration back to itself makes NLog apply the newly added rule and
            // target.
            LogManager.Configuration.AddRuleForAllLevels(log);
            LogManager.Configuration = LogManager.Configuration;

            Start();
            Stop();

            // Removed after Stop, before asserting, so a failed assertion does not leave the
            // target capturing later tests' logs.
            LogManager.Configuration.RemoveTarget(log.Name);
            Assert.Contains(log.Logs, line => line.Contains($"Recovering job [{job.Id}]"));
        }
    }
}
