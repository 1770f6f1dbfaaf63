using System.Collections.Generic;

namespace SpoolerInterface
{
    public interface ISpooler
    {
        /// <summary>
        /// A domain automatically created for the Spooler by the .NET. It is intended to be used for deletion of temporary files.
        /// </summary>
        System.AppDomain Domain { get; }

        /// <summary>
        /// Initialization procedures before start of the Spooler service.
        /// </summary>
        bool Initialize();

        /// <summary>
        /// Starts the Spooler service.
        /// </summary>
        /// <param name="uiPath">Full path to the user interface executable file (usually JallaZo.exe) to be started in user session. If the value is null or empty, the Spooler is started in the main user session.</param>
        /// <param name="userNameCache">    Cached names for already known SIDs - will be merged, no explicit cleanup is provided.
        ///                                 Supplied cache also should be provided back in StopCommunication (recalculating/updating it 
        ///                                 there if needed), so that it's reusable even when the Spooler is running in a different appdomain on next start. </param>
        bool Start(string uiPath, Dictionary<string, string> userNameCache = null);

        /// <summary>
        /// Run the routine for interrupted job recovery. 
        /// </summary>
        void RunJobRecovery();

        /// <summary>
        /// Finish handling all regular requests and prepare for handover of the Spooler communication to new SC ensuring no messages are left behind.
        /// </summary>
        /// <param name="finishingRequestHandling">Do nothing more other than finishing handling regular requests and call <seealso cref="RemoteTask.SetCompleted"/> afterwards. The regular requests handling should be stopped!</param>
        /// <param name="surrogateNotifier">  If not null, this surrogate notifier is supposed to take over sending print notifications (e.g. for printing of setup job).
        ///                             Cached notifications should be re-sent via this interface as well and then the original notifier stopped both before
        ///                             calling <seealso cref="RemoteTask.SetCompleted"/>. If null, regular notifier should be cached and probably also stopped.</param>
        /// <param name="newUiPath">    Full path to the user interface executable file (usually JallaZo.exe) to be started in user session. If the value is empty, the Spooler provides notifications to anyone who is willing to accept them. If null, nothing changes. </param>
        /// <returns> SID mapping for print data extension. Could be made obsolete, but also could evolve in general caching of SIDs in Spooler. </returns>
        Dictionary<string, string> StopCommunication(RemoteTask finishingRequestHandling, string newUiPath = "", IPrintNotifier surrogateNotifier = null);

        /// <summary>
        /// Stop the Spooler service the way it was started.
        /// </summary>
        void Stop(RemoteTask stopping);

        /// <summary>
        /// Remoting proxy object for client to get/stop print notifications.
        /// </summary>
        IPrintNotifier PrintNotificationQueue { get; }
    }
}
