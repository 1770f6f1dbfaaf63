/*
 * Watches DHCP option 9 (LprServers) on network interfaces and reads its current value through the
 * Windows DHCP client API. ListenForDhcpChanges registers a change notification per interface and
 * starts a long-running task that blocks on the returned handle and raises DhcpChanged each time
 * it is signalled. StopListeningForDhcpChanges removes and deregisters that handle. The handles
 * dictionary, keyed by interface id, is the state these methods share. GetDhcpPrintServerAddresses
 * queries the option with a size-then-fill pair of calls and decodes the reply into dotted IPv4
 * strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using NLog;

namespace RemoteProxies
{
    public class Dhcp : IDhcp
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Maps interface id to notification handle; IntPtr.Zero marks a registration that is still
        /// in progress.
        /// </summary>
        private readonly ConcurrentDictionary<string, IntPtr> handles = new ConcurrentDictionary<string, IntPtr>();
        /// <summary>
        /// Raised without arguments on the watcher task's thread, once per signal from any watched
        /// interface.
        /// </summary>
        public event Action DhcpChanged;

        public Dhcp()
        {
            logger.Debug("Initializing DHCP API.");
            // Runs once per Dhcp instance, before any other DHCP API call made by this class.
            DhcpNative.DhcpCApiInitialize(out var version);
            logger.Trace($"Initialized DHCP API with version [{version}].");
        }

        public bool ListenForDhcpChanges(string interfaceId)
        {
            // Claims the slot with a zero placeholder first, so a repeated or concurrent call for
            // the same interface returns true without registering twice.
            if (!handles.TryAdd(interfaceId, IntPtr.Zero))
                return true;

            logger.Debug($"Registering for watching DHCP changes on interface {interfaceId}.");

            IntPtr handle = IntPtr.Zero;
            if (!SubscribeForDhcpEvent(interfaceId, ref handle))
            {
                logger.Debug($"Cannot register for watching DHCP changes on interface {interfaceId}.");
                // Frees the slot so a later call can retry the registration.
                handles.TryRemove(interfaceId, out handle);
                return false;
            }

            // LongRunning asks for a dedicated thread, since the wait below blocks without a
            // timeout.
            Task.Factory.StartNew(() => WatchDhcpChange(interfaceId, handle), TaskCreationOptions.LongRunning);
            handles[interfaceId] = handle;
            return true;
        }

        private static bool SubscribeForDhcpEvent(string interfaceId, ref IntPtr handle)
        {
            // The Params memory allocated here is freed in the finally below on every path,
            // including a failed or throwing registration.
            var option9Parameters = GetOption9Parameters();

            try
            {
                // Only a zero return counts as registered; on success the native call writes the
                // event handle into handle.
                return DhcpNative.DhcpRegisterParamChange(1, IntPtr.Zero, interfaceId, IntPtr.Zero, option9Parameters, ref handle) == DhcpNative.Success;
            }
            catch (Exception exception)
            {
                logger.Trace(exception, $"Error occured when registering for watching DHCP changes on interface {interfaceId}.");
                return false;
            }
            finally
            {
                DhcpNative.FreeIfNotNull(option9Parameters.Params);
            }
        }

        private static DhcpNative.ParametersArray GetOption9Parameters()
        {
            // Requests one option with no data; each call allocates new unmanaged memory behind
            // Params, which the caller owns and must free with FreeIfNotNull.
            var request = new DhcpNative.Parameters
            {
                Data = IntPtr.Zero,
                Flags = 0,
                IsVendor = false,
                OptionId = DhcpNative.Option.LprServers,
                nBytesData = 0
            }.ToPtr();

            var parameters = new DhcpNative.ParametersArray
            {
                Params = request,
                nParams = 1
            };
            return parameters;
        }

        private void WatchDhcpChange(string interfaceId, IntPtr handle)
        {
            // Loops until a wait fails or throws, raising one DhcpChanged per signal.
            while (WaitUntilHandleIsRaised(interfaceId, handle))
            {
                DhcpChanged?.Invoke();
            }
        }

        private static bool WaitUntilHandleIsRaised(string interfaceId, IntPtr handle)
        {
            try
            {
                // Blocks with no timeout; only EventRaised continues the loop, and any other
                // return code stops watching this interface.
                var result = DhcpNative.WaitForSingleObject(handle, DhcpNative.Infinite);
                var isSuccess = result == DhcpNative.EventRaised;
                if (!isSuccess)
                {
                    logger.Debug($"Problem occured when waiting for DHCP changes on interface {interfaceId}, return code {result}. Stopping watching for DHCP changes on this interface.");
                }
                return isSuccess;
            }
            catch (Exception exception)
            {
                logger.Debug(exception, $"Error when waiting for DHCP changes on interface {interfaceId}. Stopping watching for DHCP changes on this interface.");
                return false;
            }
        }

        public bool StopListeningForDhcpChanges(string interfaceId)
        {
            // Unknown ids return false without any native call. The entry is removed before
            // deregistering, so after a failed deregistration a second call returns false.
            if (!handles.TryRemove(interfaceId, out var handle))
                return false;

            logger.Debug($"Unregistering from watching DHCP changes on interface {interfaceId}.");
            var unsubscribed = UnsubscribeFromDhcpEvent(interfaceId, handle);
            if (!unsubscribed)
                logger.Debug($"Cannot unregister from watching DHCP changes on interface {interfaceId}.");

            return unsubscribed;
        }

        private static bool UnsubscribeFromDhcpEvent(string interfaceId, IntPtr handle)
        {
            try
            {
                return DhcpNative.DhcpDeRegisterParamChange(1, IntPtr.Zero, handle) == DhcpNative.Success;
            }
            catch (Exception exception)
            {
                logger.Trace(exception, $"Error occured when unregistering from watching DHCP changes on interface {interfaceId}.");
                return false;
            }
        }

        public List<string> GetDhcpPrintServerAddresses(string interfaceId)
        {
            var addresses = new List<string>();

            // Resulting buffer size will be placed in this variable - so we don't have to hard code it
            uint bufferSize = 0;
            var buffer = IntPtr.Zero;
            var option9Parameters = GetOption9Parameters();
            try
            {
                // The first call passes no buffer and a zero size and expects MoreData with the
                // needed size written into bufferSize; any other result, Success included, ends
                // with an empty list.
                if (DhcpRequestParams(interfaceId, option9Parameters, ref bufferSize, IntPtr.Zero) != DhcpNative.MoreData)
                {
                    logger.Trace($"Dhcp9 request for interface {interfaceId} ended with result: No data awailable.");
                    return addresses;
                }
                // Allocates exactly the size the first call reported, then repeats the request
                // into that buffer.
                buffer = Marshal.AllocHGlobal((int) bufferSize);

                if (DhcpRequestParams(interfaceId, option9Parameters, ref bufferSize, buffer) != DhcpNative.Success)
                {
                    logger.Trace($"Dhcp9 request for interface {interfaceId} did not succeed. Cannot proceed");
                    return addresses;
                }

                // The received option is read from the Parameters block at Params, which
                // GetOption9Parameters allocated.
                if (option9Parameters.Params == IntPtr.Zero)
                {
                    logger.Trace($"Dhcp9 request for interface {interfaceId} did not recieve any data.");
                    return addresses;
                }

                var parameters = option9Parameters.Params.ToStructure<DhcpNative.Parameters>();
                // Data is copied into managed memory here, before the finally frees buffer and
                // Params.
                var dataBytes = parameters.Data.ToByteArray((int) parameters.nBytesData);
                for (var i = 0; i < dataBytes.Length / 4; i++)
                {
                    addresses.Add(new IPAddress(dataBytes.Skip(i * 4).Take(4).ToArray()).ToString());
                }
                return addresses;
            }
            catch (Exception exception)
            {
                // Every failure path returns the list built so far, never null.
                logger.Debug(exception, $"Dhcp9 request for interface {interfaceId} did not succeed.");
                return addresses;
            }
            finally
            {
                // Frees both blocks on every path; buffer is still IntPtr.Zero when the first call
                // returned early, and FreeIfNotNull skips it.
                DhcpNative.FreeIfNotNull(buffer);
                DhcpNative.FreeIfNotNull(option9Parameters.Params);
            }
        }

        private static uint DhcpRequestParams(string interfaceId, DhcpNative.ParametersArray recdParamsArray, ref uint bufferSize, IntPtr bufferPtr)
        {
            // No parameters are sent; the request is synchronous and passes no class id or request
            // id.
            var sendParamsAray = new DhcpNative.ParametersArray
            {
                nParams = 0,
                Params = IntPtr.Zero
            };
            return DhcpNative.DhcpRequestParams(DhcpNative.RequestMode.Synchronous, IntPtr.Zero, interfaceId, IntPtr.Zero, sendParamsAray, recdParamsArray, bufferPtr, ref bufferSize, IntPtr.Zero);
        }
    }
}
