/*
 * Caches the device list from a loader delegate for a set expiry. InitializesDevices must run
 * before GetDevices; otherwise GetDevices invokes a null delegate and throws.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Contracts;
using NLog;

namespace RemoteProxies
{
    public class ServerCache : IServerCache
    {
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public string[] ControllerIps { get; set; }

        /// <summary>
        /// A single-slot semaphore makes concurrent callers wait for one load instead of each
        /// fetching, and unlike lock it can be awaited.
        /// </summary>
        private readonly SemaphoreSlim deviceCacheLock = new SemaphoreSlim(1);
        private List<Device> devices;
        private Func<Task<List<Device>>> getDevices;
        private TimeSpan devicesExpiry;
        /// <summary>
        /// MinValue makes the first call always load.
        /// </summary>
        private DateTime devicesLastLoaded = DateTime.MinValue;

        public void InitializesDevices(Func<Task<List<Device>>> getDevices, TimeSpan expiry)
        {
            this.getDevices = getDevices;
            devicesExpiry = expiry;
        }

        public async Task<List<Device>> GetDevices()
        {
            await deviceCacheLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (DateTime.Now - devicesLastLoaded >= devicesExpiry)
                {
                    logger.Debug("Devices cache has expired, getting new Devices from the server.");
                    var loadedDevices = await getDevices().ConfigureAwait(false);
                    // A null result keeps the previous list and timestamp, so the next call tries
                    // again; before any successful load the method returns null.
                    if (loadedDevices != null)
                    {
                        devices = loadedDevices;
                        devicesLastLoaded = DateTime.Now;
                    }
                }
            }
            finally
            {
                // Released even when getDevices throws; the exception then propagates to the
                // caller.
                deviceCacheLock.Release();
            }
            return devices;
        }
    }
}
