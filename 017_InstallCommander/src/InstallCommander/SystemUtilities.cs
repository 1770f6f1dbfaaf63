/*
 * Defines a service-control interface and a wrapper that forwards each member to a
 * System.ServiceProcess.ServiceController for the named service.
 */
using System;
using System.ServiceProcess;

public interface IServiceController
{
    ServiceControllerStatus Status { get; }
    void Stop();
    void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout);
    void Refresh();
}

namespace InstallCommander
{
    public class ServiceControllerWrapper : IServiceController
    {
        private readonly ServiceController serviceController;
        public ServiceControllerWrapper(string serviceName) => serviceController = new ServiceController(serviceName);
        /// <summary>
        /// ServiceController keeps the status it last read until Refresh is called, so code polling
        /// Status must call Refresh between reads.
        /// </summary>
        public ServiceControllerStatus Status => serviceController.Status;
        public void Stop() => serviceController.Stop();
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout) => serviceController.WaitForStatus(desiredStatus, timeout);
        public void Refresh() => serviceController.Refresh();
    }
}
