using System.Collections.Generic;
using System.Threading.Tasks;
using NLog;

namespace JobReceiver
{
    public class JobReceiver : IJobReceiver
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IHttpServer httpServer;

        private readonly Dictionary<string, string> userNameCache = new Dictionary<string, string>();

        public JobReceiver(IHttpServer httpServer)
        {
            this.httpServer = httpServer;
        }

        public bool Start(string uiPath, Dictionary<string, string> userNameCache)
        {
            if (userNameCache != null)
            {
                foreach (var userName in userNameCache)
                {
                    this.userNameCache[userName.Key] = userName.Value;
                }
            }

            return httpServer.Start();
        }

        public void RunJobRecovery()
        {
        }

        public Dictionary<string, string> StopProcessingJobs(string newUiPath)
        {
            logger.Info("Stopping job processing.");
            return userNameCache;
        }

        public Task StopReceivingJobs()
        {
            logger.Info("Stopping job reception.");
            return httpServer.Stop();
        }
    }
}
