/*
 * Runs a local Evnefen server on the loopback address at DesktopInterfacePort. Desktop interface
 * instances connect to it, and the tracker records them by NT4 account name. Each outgoing call
 * turns a username into an account name through the tracker and wraps the payload with
 * ActivityScope.Wrap. It then uses TrySend when only success is reported, or TryRequest when a
 * reply is awaited. Requests that wait on the user have no timeout, and the rest are limited by
 * ConnectionLostTimeout. UiHasConnected lets a caller block until the first interface connects.
 * The name map routes window notifications to the username that first asked.
 */
namespace RemoteProxies
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Configuration;
    using Contracts;
    using Logging;
    using NLog;
    using Evnefen;

    internal class UiProxy : IUiProxy
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Loopback, so only processes on the same machine can connect.
        /// </summary>
        private const string ipAddress = "127.0.0.1";

        private readonly IConfiguration configuration;
        private readonly IServer server;
        private readonly string address;

        private readonly IDesktopInterfaceTracker connectedDesktopInterfaces;

        /// <summary>
        /// Set by the first connection and then set to null, so later waits return at once until
        /// Stop creates a new event.
        /// </summary>
        public ManualResetEventSlim UiHasConnected { get; private set; }

        /// <summary>
        /// Maps a name that came back from the interface, or a stored name, to the username the
        /// caller used. NotifyUser(WindowNotification) reads it.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> safeQDomainUserNameMap = new ConcurrentDictionary<string, string>();

        public UiProxy(IConfiguration configuration, IEvnefen evnefen, IDesktopInterfaceTracker connectedDesktopInterfaces)
        {
            this.configuration = configuration;
            this.connectedDesktopInterfaces = connectedDesktopInterfaces;
            this.UiHasConnected = new ManualResetEventSlim(false);
            this.address = evnefen.FormatServerAddress(ipAddress, configuration.DesktopInterfacePort, Protocol.tcp);
            // The connect and disconnect callbacks get the NT4 account name of the interface.
            this.server = evnefen.CreateServer(this.address, this.UiConnected, this.UiDisconnected);
        }

        private void UiConnected(string nt4AccountName)
        {
            logger.Debug("New Desktop Interface [" + nt4AccountName + "] connected.");
            this.connectedDesktopInterfaces.Add(nt4AccountName);
            // Releases anyone blocked in WaitForUi. Because the field is then set to null, only
            // the first connection signals.
            this.UiHasConnected?.Set();
            this.UiHasConnected = null;
        }

        private void UiDisconnected(string nt4AccountName)
        {
            logger.Debug("Desktop Interface [" + nt4AccountName + "] disconnected.");
            this.connectedDesktopInterfaces.Remove(nt4AccountName);
        }

        public bool StartAndWaitForUi()
        {
            // If the server fails to start, the method returns false without waiting.
            if (!this.Start())
            {
                return false;    
            }
            
            // Blocks until an interface connects, which can be forever.
            this.WaitForUi();
            return true;
        }

        public bool Start()
        {
            logger.Debug("Starting to listen for connecting Desktop Interface instances on address [" + this.address + "].");
            if (!this.server.Start())
            {
                return false;
            }

            return true;
        }

        public void WaitForUi()
        {
            logger.Debug("Waiting for first Desktop Interface to connect.");
            // Null once an interface has connected, so the call returns at once.
            this.UiHasConnected?.Wait();
        }

        public void Stop()
        {
            this.server.Stop();
            // A new event that is not set, so a later StartAndWaitForUi waits for a fresh
            // connection.
            this.UiHasConnected = new ManualResetEventSlim(false);
            logger.Debug("Stopped listening for connecting Desktop Interface instances on address [" + this.address + "].");
        }

        public bool UserHasConnectedDesktopInterface(string nt4AccountName)
        {
            return this.connectedDesktopInterfaces.Contains(nt4AccountName);
        }

        public async Task<string> GetUserName(string username, AuthenticationType authenticationType)
        {
            logger.Debug("Getting user credentials from authentication dialog.");
            // noTimeout means the request waits as long as the dialog stays open.
            var response = await this.TryRequestWithActivity<AuthenticationType, string>(username, "UiService.GetAuthenticatedUserName", authenticationType, noTimeout: true).ConfigureAwait(false);

            // Any result other than success gives null here, while the billing and printer
            // requests throw.
            if (response.Result != RequestResult.Succeeded)
            {
                return null;
            }

            // For example, if username "u" gets reply "r", a later window notification for "r" is
            // sent to "u".
            this.safeQDomainUserNameMap[response.Reply] = username;
            return response.Reply;
        }

        public void SaveStoredUserName(string username, string storedUsername)
        {
            // Fills the same map for a name stored earlier, in the same direction: stored name to
            // username.
            this.safeQDomainUserNameMap[storedUsername] = username;
        }
        
        public async Task<string> GetAuthenticationToken(HttpAuthenticationConfiguration httpAuthenticationConfiguration)
        {
            logger.Debug("Getting http authentication token.");
            // Goes to the tracker's first username, not to a caller-chosen user.
            var response = await this.TryRequestWithActivity<HttpAuthenticationConfiguration, string>(this.connectedDesktopInterfaces.FirstUsername(), "UiService.GetAuthenticationToken", httpAuthenticationConfiguration, noTimeout: true).ConfigureAwait(false);

            return response.Result != RequestResult.Succeeded ? null : response.Reply;
        }

        public async Task<long?> GetBillingCodeId(string username, JobInfo jobInfo)
        {
            logger.Debug("Getting billing code for user [" + jobInfo.SafeQUserName + "] and job [" + jobInfo.Title + "].");
            var response = await this.TryRequestWithActivity<JobInfo, long?>(username, "UiService.GetBillingCodeId", jobInfo, noTimeout: true).ConfigureAwait(false);

            if (response.Result != RequestResult.Succeeded)
            {
                // A failed request is turned into an exception, not a null, because a null reply
                // is a valid value here.
                throw new ApplicationException("Failed to get billing code from Desktop Interface.");
            }

            return response.Reply;
        }

        public async Task NotifyProcessingStart(string username, KeyValuePair<Guid, string> jobGuidTitlePair)
        {
            logger.Debug("Sending message to add a job to display list.");

            // A failed send is only logged, and the caller is not told.
            if (!await this.TrySendWithActivity(username, "UiService.NotifyProcessingStart", jobGuidTitlePair).ConfigureAwait(false))
            {
                logger.Warn("Could not send a message to add a job to display list.");
            }
        }

        public async Task NotifyProcessingEnd(string username, KeyValuePair<Guid, string> jobGuidTitlePair)
        {
            logger.Debug("Sending message to remove job from display list.");

            if (!await this.TrySendWithActivity(username, "UiService.NotifyProcessingEnd", jobGuidTitlePair).ConfigureAwait(false))
            {
                logger.Warn("Could not send a message to remove a job from display list.");
            }
        }

        public async Task NotifyUser(string title, string message, string username = null, NotificationType type = NotificationType.Info)
        {
            var notification = new TrayNotification(title, message, username, type);
            // Server mode drops all notifications before anything is sent.
            if (this.configuration.IsServer)
            {
                logger.Debug($"Ignoring notification [{notification}], because running in Server mode.");
                return;
            }

            logger.Debug($"Showing notification [{notification}].");

            // The branch uses the notification's UserName. When it is empty, the notification goes
            // to every connected interface, one after another, and send results are ignored.
            if (!string.IsNullOrEmpty(notification.UserName))
            {
                await this.TrySendWithActivity(username, "UiService.ShowTrayNotification", notification).ConfigureAwait(false);
            }
            else
            {
                foreach (string nt4AccountName in this.connectedDesktopInterfaces.GetAll())
                {
                    await this.TrySendWithActivityForNt4AccountName(nt4AccountName, "UiService.ShowTrayNotification", notification).ConfigureAwait(false);
                }
            }
        }

        public async Task NotifyUser(WindowNotification windowNotification)
        {
            if (this.configuration.IsServer)
            {
                logger.Debug($"Ignoring notification [{windowNotification}], because running in Server mode.");
                return;
            }
            
            logger.Debug($"Showing notification [{windowNotification}].");
            
            // A name that is not in the map is used as it is.
            string username = this.safeQDomainUserNameMap.ContainsKey(windowNotification.Username)
                ? this.safeQDomainUserNameMap[windowNotification.Username]
                : windowNotification.Username;
            await this.TrySendWithActivity(username, "UiService.ShowWindowNotification", windowNotification).ConfigureAwait(false);
        }

        public async Task<Printer> GetOfflinePrinter(string username, List<Printer> printers)
        {
            logger.Debug("Requesting user to select printer for offline print.");
            var response = await this.TryRequestWithActivity<List<Printer>, Printer>(username, "UiService.GetOfflinePrinter", printers, noTimeout: true).ConfigureAwait(false);

            if (response.Result != RequestResult.Succeeded)
            {
                throw new ApplicationException("Failed to obtain user selection of offline printer.");
            }

            return response.Reply;
        }

        public async Task UpdateUi(string path)
        {
            logger.Debug("Requesting Desktop Interface to update and run from ([" + path + "]).");
            // Sends one after another, and a failure is logged without stopping the loop.
            foreach (string nt4AccountName in this.connectedDesktopInterfaces.GetAll())
            {
                if (!await this.TrySendWithActivityForNt4AccountName(nt4AccountName, "UiService.Update", path).ConfigureAwait(false))
                {
                    logger.Error("Failed to update Desktop Interface [" + nt4AccountName + "].");
                }
            }
        }

        public async Task<string> GetCurrentUserName(string username, string template)
        {
            // No noTimeout here, so the request is limited by ConnectionLostTimeout.
            var response = await this.TryRequestWithActivity<string, string>(username, "UiService.GetCurrentUserName", template).ConfigureAwait(false);

            if (response.Result != RequestResult.Succeeded)
            {
                throw new ApplicationException("Failed to obtain username in required format.");
            }

            return response.Reply;
        }

        private async Task<bool> TrySendWithActivity<TRequest>(string username, string service, TRequest request)
        {
            // The tracker turns the username into the account name the server routes by.
            string nt4AccountName = this.connectedDesktopInterfaces.GetDesktopInterfaceNt4AccountName(username);
            return await this.TrySendWithActivityForNt4AccountName(nt4AccountName, service, request).ConfigureAwait(false);
        }

        private async Task<bool> TrySendWithActivityForNt4AccountName<TRequest>(string nt4AccountName, string service, TRequest request)
        {
            // Wraps the request in an ActivityIdWrapper together with the current activity.
            return await this.server.TrySend(nt4AccountName, service, ActivityScope.Wrap(request)).ConfigureAwait(false);
        }

        private async Task<Request<TReply>> TryRequestWithActivity<TRequest, TReply>(string username, string service, TRequest request, bool noTimeout = false)
        {
            string nt4AccountName = this.connectedDesktopInterfaces.GetDesktopInterfaceNt4AccountName(username);
            // An infinite timeout when noTimeout is true, otherwise ConnectionLostTimeout.
            return await this.server.TryRequest<ActivityIdWrapper<TRequest>, TReply>(
                                nt4AccountName,
                                service,
                                ActivityScope.Wrap(request),
                                noTimeout ? Timeout.InfiniteTimeSpan : this.configuration.ConnectionLostTimeout).ConfigureAwait(false);
        }
    }
}
