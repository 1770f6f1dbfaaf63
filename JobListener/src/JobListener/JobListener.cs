/*
 * Accepts TCP connections for LPR and, when enabled, for the legacy client, handing each
 * connection to a handler from the matching factory. Start opens the listeners and launches one
 * accept loop per listener. Each accepted socket goes to ProcessConnection, which starts the
 * handler, passes its JobProcessing to the caller's callback, and tracks the Receiving task in the
 * saving set. Stop completes the shared stopSignal so the loops exit, stops the listeners, and
 * returns a task over the receives still in flight. A change to the port setting restarts
 * everything, and in server mode accepting pauses while the job store has no free disk space.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Common;
using Configuration;
using JobReceiver;
using JobStores;
using Logging;
using NLog;

namespace JobListener
{
    public class JobListener : IJobListener
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used as a concurrent set of Receiving tasks still in progress; the byte value is
        /// ignored. Stop waits on these keys.
        /// </summary>
        private readonly ConcurrentDictionary<Task<long?>, byte> saving = new ConcurrentDictionary<Task<long?>, byte>();

        private TcpListener lprListener;
        private TcpListener legacyClientListener;
        private readonly IReceiveConfiguration receiveConfiguration;

        private readonly ILprHandlerFactory lprHandlerFactory;
        private readonly ILegacyClientHandlerFactory legacyClientHandlerFactory;
        /// <summary>
        /// Recreated on every Start and completed by Stop; both accept loops race their waits
        /// against its task.
        /// </summary>
        private TaskCompletionSource<bool> stopSignal;
        /// <summary>
        /// Kept so a port change can restart the listeners with the same callback.
        /// </summary>
        private Func<JobProcessing, Task<bool>> processJob;
        private const string lpr = "Line Printer Daemon";
        private const string legacyClient = "Legacy Client";
        private readonly IJobStore jobStore;
        private readonly ICommonConfiguration commonConfiguration;


        public JobListener(IReceiveConfiguration receiveConfiguration, ILprHandlerFactory lprHandlerFactory,
            ILegacyClientHandlerFactory legacyClientHandlerFactory, IJobStore jobStore, ICommonConfiguration commonConfiguration)
        {
            this.receiveConfiguration = receiveConfiguration;
            this.lprHandlerFactory = lprHandlerFactory;
            this.legacyClientHandlerFactory = legacyClientHandlerFactory;
            this.receiveConfiguration.ConfigurationChanged += ConfigurationChanged;
            this.jobStore = jobStore;
            this.commonConfiguration = commonConfiguration;
        }

        private void ConfigurationChanged(string[] changedValues)
        {
            string portName = receiveConfiguration.GetKey("Port");

            // Only a change to the key that GetKey returns for "Port" restarts the listeners.
            // Stop's returned task is not awaited here, so receives already in progress keep
            // running while the new listeners open.
            if (changedValues.Contains(portName))
            {
                Stop();
                Start(processJob);
            }
        }

        public bool Start(Func<JobProcessing, Task<bool>> processJob)
        {
            stopSignal = new TaskCompletionSource<bool>();
            this.processJob = processJob;

            lprListener = InitializeListener(receiveConfiguration.Port, lpr, receiveConfiguration.ListeningForJobsOnAddress);
            bool lprEnabled = lprListener != null;

            // Cleared first so that a listener from an earlier Start is not reused once the legacy
            // client has been disabled.
            legacyClientListener = null;
            if (receiveConfiguration.LegacyClientEnabled)
            {
                legacyClientListener = InitializeListener(receiveConfiguration.LegacyClientPort, legacyClient, receiveConfiguration.ListeningForJobsOnAddress);
            }
            bool legacyClientEnabled = legacyClientListener != null;

            if (lprEnabled)
            {
                // Run is async void, so the task from StartNew completes as soon as Run reaches
                // its first pending await; the loop itself goes on afterwards.
                Task.Factory.StartNew(() => Run(lprListener, lprHandlerFactory.Create, lprHandlerFactory.Release, lpr), TaskCreationOptions.LongRunning);
            }

            if (legacyClientEnabled)
            {
                Task.Factory.StartNew(() => Run(legacyClientListener, legacyClientHandlerFactory.Create, legacyClientHandlerFactory.Release, legacyClient), TaskCreationOptions.LongRunning);
            }

            // Non-short-circuit OR; true when at least one listener was started.
            return lprEnabled | legacyClientEnabled;
        }

        private TcpListener InitializeListener(int port, string protocol, string interfaceAddress)
        {
            try
            {
                IPAddress address;

                if (receiveConfiguration.IsServer)
                {
                    address = (interfaceAddress == "0.0.0.0") ? IPAddress.Any : IPAddress.Parse(interfaceAddress);
                }
                else
                {
                    address = IPAddress.Loopback;
                }
                logger.Info($"[{AppDomain.CurrentDomain.FriendlyName}] Starting {protocol} server on address [{address}:{port}].");
                TcpListener listener = new TcpListener(address, port);
                listener.Start();
                return listener;
            }
            catch (FormatException e)
            {
                // Each of the three handlers logs and rethrows, so a parse or bind failure
                // propagates out of Start (or out of ConfigurationChanged on restart).
                logger.Error(e, "Cannot parse " + interfaceAddress + " to IP address.");
                throw;
            }
            catch (ArgumentNullException e)
            {
                logger.Error(e, "IP address for listening is not set. Value is null");
                throw;
            }
            catch (SocketException e)
            {
                logger.Error(e, $"Cannot listen for {protocol} jobs, socket cannot be accessed probably because port [{port}] is blocked by another service.");
                throw;
            }
        }

        /// <summary>
        /// Each iteration first waits until disk space is available and then waits for a
        /// connection. Each wait is passed to stopSignal.Task.Before, and a true result ends the
        /// loop. An exception is logged and the loop keeps accepting.
        /// </summary>
        private async void Run(TcpListener listener, Func<IHandler> createHandler, Action<IHandler> releaseHandler, string protocol)
        {
            logger.Info("Listening for " + protocol + " jobs.");
            while (true)
            {
                Socket acceptedSocket = null;
                try
                {
                    var noFreeSpaceWhenHandlingJobs = WaitIfNoFreeDiskSpaceAvailable(listener);
                    if (await stopSignal.Task.Before(noFreeSpaceWhenHandlingJobs).ConfigureAwait(false))
                    {
                        break;
                    }

                    var acceptingSocket = listener.AcceptSocketAsync();
                    if (await stopSignal.Task.Before(acceptingSocket).ConfigureAwait(false))
                    {
                        break;
                    }

                    // Yields the accepted socket, or rethrows the accept failure into the catch
                    // below.
                    acceptedSocket = await acceptingSocket.ConfigureAwait(false);
                    // Not awaited: ProcessConnection is async void, so the loop goes back to
                    // accepting while this job is received concurrently.
                    ProcessConnection(acceptedSocket, createHandler, releaseHandler, protocol);
                }
                catch (Exception e)
                {
                    // Covers a failure after the socket was obtained; once ProcessConnection has
                    // the socket, it disposes the socket itself.
                    acceptedSocket?.Dispose();
                    logger.ErrorWithDump(e, "Failed to accept socket.", receiveConfiguration.DumpMemoryOnCrash);
                }

                acceptedSocket = null;
            }

            logger.Info($"[{AppDomain.CurrentDomain.FriendlyName}] Stopped listening for {protocol} jobs.");
        }

        /// <summary>
        /// Completes at once on a non-server (per commonConfiguration) or when space is available.
        /// Otherwise it stops the listener so no new connections are taken, polls the job store
        /// every 30 seconds until space returns, and then restarts the listener.
        /// </summary>
        private async Task WaitIfNoFreeDiskSpaceAvailable(TcpListener listener)
        {
            if (!commonConfiguration.IsServer)
            {
                return;
            }

            if (jobStore.HasAvailableDiskSpace())
            {
                return;
            }

            StopListening(listener);

            while (!jobStore.HasAvailableDiskSpace())
            {
                await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
            }

            StartListening(listener);
        }

        private static void StopListening(TcpListener listener)
        {
            try
            {
                logger.Info($"Stop listnening on {listener.LocalEndpoint} for incomming jobs.");
                listener.Stop();
            }
            catch (SocketException e)
            {
                logger.Error(e, $"Failed to stop listening on {listener.LocalEndpoint}");
                throw;
            }
        }

        private static void StartListening(TcpListener listener)
        {
            try
            {
                logger.Info($"Start listnening on {listener.LocalEndpoint} for incomming jobs.");
                listener.Start();
            }
            catch (SocketException e)
            {
                logger.Error(e, $"Failed to start listening on {listener.LocalEndpoint}");
                throw;
            }
        }

        /// <summary>
        /// A new handler is created per connection, and the finally block always releases it. The
        /// stream and socket stay open until Receiving completes or fails, then both are disposed.
        /// </summary>
        private async void ProcessConnection(Socket acceptedSocket, Func<IHandler> createHandler, Action<IHandler> releaseHandler, string protocol)
        {
            NetworkStream stream = null;
            var handler = createHandler();
            try
            {
                Guid jobId = Guid.NewGuid();
                // The whole receive runs inside an ActivityScope built from this connection's
                // fresh job id.
                using (new ActivityScope(jobId))
                {
                    stream = new NetworkStream(acceptedSocket);
                    string senderAddress = GetSenderAddressFromSocket(acceptedSocket);

                    JobProcessing processing = handler.Start(stream, jobId, senderAddress);

                    // The callback's Task<bool> is not awaited; only Receiving decides when the
                    // connection is closed.
                    processJob(processing);
                    AddTaskToPending(processing.Receiving, jobId, protocol);

                    await processing.Receiving.ConfigureAwait(false);
                    // Reached only when Receiving succeeds. A faulted Receiving jumps to the catch
                    // and stays in saving, so the WhenAll returned by a later Stop reports that
                    // fault.
                    RemoveTaskFromPending(processing.Receiving, jobId, protocol);
                }
            }
            catch (Exception e)
            {
                logger.ErrorWithDump(e, "Failed to accept job through " + protocol + ".", receiveConfiguration.DumpMemoryOnCrash);
            }
            finally
            {
                stream?.Dispose();
                acceptedSocket?.Dispose();

                releaseHandler(handler);
            }
        }

        private static string GetSenderAddressFromSocket(Socket acceptedSocket)
        {
            logger.Debug("Getting job sender IP address from incoming socket.");
            var endPoint = acceptedSocket.RemoteEndPoint as IPEndPoint;

            var senderAddress = endPoint?.Address;
            if (senderAddress == null)
            {
                logger.Warn("Could not obtain any IP address from incomming socket, remote endpoint is not IP based.");
                return null;
            }

            string senderAddressAsString;
            if (IPAddress.IsLoopback(senderAddress))
            {
                logger.Debug("Job sender's IP address could not be established because of used loopback connection, using local machine's NetBIOS name instead.");
                senderAddressAsString = Environment.MachineName;
            }
            else
            {
                senderAddressAsString = senderAddress.ToString();
            }

            logger.Info("Job sender address is [" + senderAddressAsString + "].");
            return senderAddressAsString;
        }

        private void AddTaskToPending(Task<long?> runningTask, Guid jobId, string protocol)
        {
            // Each connection's Receiving task is a distinct key, so TryAdd adds it; the return
            // value is not checked.
            saving.TryAdd(runningTask, 0);
            logger.Debug(string.Format("New {0} connection received, jobId=[{1}].", protocol, jobId));
        }

        private void RemoveTaskFromPending(Task<long?> runningTask, Guid jobId, string protocol)
        {
            saving.TryRemove(runningTask, out _);
            logger.Debug(string.Format("{0} connection processing finished, jobId=[{1}].", protocol, jobId));
        }

        /// <summary>
        /// TrySetResult lets Stop be called repeatedly, and the null check makes it a no-op on the
        /// signal before the first Start. The legacy listener is stopped only while the setting is
        /// still enabled. Errors from stopping are logged and swallowed. The returned task waits on
        /// a snapshot of the receives pending at this moment.
        /// </summary>
        public Task Stop()
        {
            try
            {
                stopSignal?.TrySetResult(true);
                lprListener?.Stop();
                if (receiveConfiguration.LegacyClientEnabled)
                {
                    legacyClientListener?.Stop();
                }
            }
            catch (Exception e)
            {
                logger.ErrorWithDump(e, "Failed to stop listening on port", receiveConfiguration.DumpMemoryOnCrash);
            }
            return Task.WhenAll(saving.Keys);
        }
    }

    public class LprException : Exception
    {
        public LprException(string message) : base(message)

        {
        }

        public LprException(string message, Exception innerException) : base(message, innerException)

        {
        }
    }
}
