/*
 * Defines a service-control interface and a wrapper that forwards each member to a
 * System.ServiceProcess.ServiceController for the named service, and the routines the verbs run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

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

    /// <summary>
    /// The routines behind the verbs. Service, printer and ACL routines are written for Windows;
    /// elsewhere they throw the platform's exception, which the verb's handler reports.
    /// </summary>
    public static class SystemUtilities
    {
        private static readonly TimeSpan serviceStopTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Prints the service's current status; a null controller means the real service.
        /// </summary>
        public static void GetServiceStatus(string serviceName, IServiceController controller)
        {
            controller = controller ?? new ServiceControllerWrapper(serviceName);
            controller.Refresh();
            Console.WriteLine(controller.Status);
        }

        /// <summary>
        /// Stops the service unless it is stopped already and waits until it reports Stopped.
        /// </summary>
        public static void StopService(string serviceName, IServiceController controller)
        {
            controller = controller ?? new ServiceControllerWrapper(serviceName);
            controller.Refresh();
            if (controller.Status == ServiceControllerStatus.Stopped)
            {
                Console.WriteLine($"Service {serviceName} is already stopped.");
                return;
            }
            controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, serviceStopTimeout);
            Console.WriteLine($"Service {serviceName} stopped.");
        }

        public static string ConvertToJson(string value) => JsonConvert.SerializeObject(value);

        public static object ConvertFromJson(string json) => JsonConvert.DeserializeObject(json);

        /// <summary>
        /// Prints the comparison of the versions like CompareTo: below 0 when the present version is
        /// older than the minimal update version, 0 when equal, above 0 when newer.
        /// </summary>
        public static void CompareVersions(string versionPresent, string minimalUpdateVersion) =>
            Console.WriteLine(new Version(versionPresent).CompareTo(new Version(minimalUpdateVersion)));

        /// <summary>
        /// Prints each setting of the configuration file as key=value.
        /// </summary>
        public static void ReadConfig(string path)
        {
            foreach (var setting in LoadConfig(path))
            {
                Console.WriteLine($"{setting.Key}={(setting.Value is JToken token ? token.ToString(Formatting.None) : setting.Value)}");
            }
        }

        /// <summary>
        /// Writes the installer's values into the configuration file under the keys the service
        /// reads, keeping every other setting. ServerHost, Spooling and FailoverConf have no key in
        /// the service's configuration; they are kept under their own names.
        /// </summary>
        public static void UpdateConfig(string path, string defaultPrintLayout, string noServerDiscovery, string serverHost,
            string spooling, string failoverConf, string serverSpoolerHost, int update, string brand, string updateLocations)
        {
            var config = LoadConfig(path);
            config["defaultPaperSize"] = defaultPrintLayout;
            config["serverDiscoveryEnabled"] = !IsTrue(noServerDiscovery);
            config["serverHost"] = serverHost;
            config["spooling"] = IsTrue(spooling);
            config["failoverConf"] = failoverConf;
            config["serverSpoolerAddresses"] = serverSpoolerHost.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            config["automaticUpdatesEnabled"] = update != 0;
            config["brand"] = brand;
            config["updateLocations"] = IsTrue(updateLocations);
            // The service reads the file with backslashes unescaped, so it is written the same way.
            File.WriteAllText(path, JsonConvert.SerializeObject(config, Formatting.Indented).Replace("\\\\", "\\"));
        }

        /// <summary>
        /// Reads the configuration file as the service does: backslashes in it are not escaped.
        /// </summary>
        private static Dictionary<string, object> LoadConfig(string path) =>
            new Dictionary<string, object>(JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path).Replace("\\", "\\\\")),
                StringComparer.OrdinalIgnoreCase);

        private static bool IsTrue(string value) => value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

        public static void StopProcessByName(string processName)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                process.Kill();
                process.WaitForExit();
                Console.WriteLine($"Process {processName} ({process.Id}) stopped.");
            }
        }

        /// <summary>
        /// Deletes, with their content, the directories that match the pattern's last part
        /// (wildcards * and ?) inside the pattern's parent directory.
        /// </summary>
        public static void RemoveSpoolerDirectories(string pathPattern)
        {
            foreach (var directory in Directory.GetDirectories(Path.GetDirectoryName(pathPattern), Path.GetFileName(pathPattern)))
            {
                Directory.Delete(directory, true);
                Console.WriteLine($"Removed {directory}");
            }
        }

        /// <summary>
        /// Counts the certificates with the thumbprint in the machine's personal store, where the
        /// HTTP server installs its certificate.
        /// </summary>
        public static int CountCertificatesByThumbprint(string thumbprint)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count;
            }
            finally
            {
                store.Close();
            }
        }

        public static void RemoveCertificatesByThumbprint(string thumbprint)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                store.RemoveRange(certificates);
                Console.WriteLine($"Removed {certificates.Count} certificate(s) with thumbprint {thumbprint}.");
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Prints the number of printer queues whose name starts with the printer name (copies of a
        /// queue get a suffix such as " (Copy 1)").
        /// </summary>
        public static void CountPrinterQueues(string printerName)
        {
            using (var printers = new ManagementObjectSearcher("SELECT Name FROM Win32_Printer").Get())
            {
                Console.WriteLine(printers.Cast<ManagementObject>().Count(printer =>
                    ((string)printer["Name"]).StartsWith(printerName, StringComparison.OrdinalIgnoreCase)));
            }
        }

        /// <summary>
        /// Lets the local Users group modify the folder, its subfolders and files.
        /// </summary>
        public static void SetAccessRulesForUsers(string folderPath)
        {
            var directory = new DirectoryInfo(folderPath);
            var security = directory.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            directory.SetAccessControl(security);
        }

        /// <summary>
        /// Saves the directory's present access rules as its own: inherited rules become explicit
        /// and changes to the parent no longer reach it.
        /// </summary>
        public static void SaveAcl(DirectorySecurity security, string path)
        {
            security.SetAccessRuleProtection(true, true);
            Directory.SetAccessControl(path, security);
        }

        /// <summary>
        /// Removes the printers that use the driver or a spooler port, then the spooler's ports:
        /// those named after the configured port identifier and those that point at the local
        /// LPR port. The configuration's values win over the defaults given.
        /// </summary>
        public static void RemovePrinterAndPorts(string config, string driverName, string defaultPortName, int defaultLprPort)
        {
            var settings = LoadConfig(config);
            string portName = settings.TryGetValue("queuePortIdentificator", out var name) ? Convert.ToString(name) : defaultPortName;
            int lprPort = settings.TryGetValue("SQLPRPrt", out var port) ? Convert.ToInt32(port) : defaultLprPort;
            using (var printers = new ManagementObjectSearcher("SELECT * FROM Win32_Printer").Get())
            {
                foreach (ManagementObject printer in printers)
                {
                    if ((string)printer["DriverName"] == driverName || ((string)printer["PortName"]).StartsWith(portName, StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine($"Removing printer {printer["Name"]}");
                        printer.Delete();
                    }
                }
            }
            using (var ports = new ManagementObjectSearcher("SELECT * FROM Win32_TCPIPPrinterPort").Get())
            {
                foreach (ManagementObject printPort in ports)
                {
                    if (((string)printPort["Name"]).StartsWith(portName, StringComparison.OrdinalIgnoreCase) ||
                        (Convert.ToInt32(printPort["PortNumber"]) == lprPort && string.Equals((string)printPort["HostAddress"], PrintPort.Host, StringComparison.OrdinalIgnoreCase)))
                    {
                        Console.WriteLine($"Removing port {printPort["Name"]}");
                        printPort.Delete();
                    }
                }
            }
        }
    }
}
