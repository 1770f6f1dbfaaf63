/*
 * Parses the command line into one verb and its positional values, then runs the matching handler.
 * CommandLineParser picks the options class whose Verb name equals the first argument and fills
 * its Value properties from the words that follow. MapResult then hands that object to one Run
 * method. Each Run method calls a SystemUtilities or PrintPort routine and yields 0 on success, or
 * 1 after printing an error. A parse failure (unknown verb, missing value, non-numeric int) never
 * reaches a handler and yields 1.
 */
using CommandLine;
using System;
namespace InstallCommander
{
    public class Program
    {
        /// <summary>
        /// Each nested class defines one verb, and each Value(n) property takes the n-th word after
        /// the verb, counting from zero. For example, "servicestatus Spooler" sets ServiceName to
        /// "Spooler"; because Required is true, a bare "servicestatus" fails parsing instead.
        /// </summary>
        [Verb("servicestatus", HelpText = "Get service status")]
        class ServiceStatusOptions
        {
            [Value(0, Required = true, HelpText = "Service name to check status.")]
            public string ServiceName { get; set; }
        }
        [Verb("stopservice", HelpText = "Stop a service.")]
        class StopServiceOptions
        {
            [Value(0, Required = true, HelpText = "Service name to stop.")]
            public string ServiceName { get; set; }
        }
        [Verb("converttojson", HelpText = "Convert an object to JSON.")]
        class ConvertToJsonOptions
        {
            [Value(0, Required = true, HelpText = "Object to convert to JSON.")]
            public string Object { get; set; }
        }
        [Verb("convertfromjson", HelpText = "Convert a JSON string to an object.")]
        class ConvertFromJsonOptions
        {
            [Value(0, Required = true, HelpText = "JSON string to deserialize.")]
            public string JsonString { get; set; }
        }
        /// <summary>
        /// The two versions are positional, so "compareversions 1.2.0 1.3.0" sets VersionPresent to
        /// "1.2.0" and MinimalUpdateVersion to "1.3.0"; swapping the words swaps the roles.
        /// </summary>
        [Verb("compareversions", HelpText = "Compare two version strings.")]
        class CompareVersionsOptions
        {
            [Value(0, Required = true, HelpText = "Current version.")]
            public string VersionPresent { get; set; }

            [Value(1, Required = true, HelpText = "Minimal update version.")]
            public string MinimalUpdateVersion { get; set; }
        }
        [Verb("countprinterqueues", HelpText = "Count the printer queues.")]
        class CountPrinterQueuesOptions
        {
            [Value(0, Required = true, HelpText = "Name of the printer.")]
            public string PrinterName { get; set; }
        }
        [Verb("setaccessrulesforusers", HelpText = "Set access rules for users on a folder.")]
        class SetAccessRulesForUsersOptions
        {
            [Value(0, Required = true, HelpText = "Path to the folder.")]
            public string FolderPath { get; set; }
        }
        [Verb("saveacl", HelpText = "Save ACL of a directory.")]
        class SaveAclOptions
        {
            [Value(0, Required = true, HelpText = "Path to the directory.")]
            public string Path { get; set; }
        }
        /// <summary>
        /// All ten values are required and positional, so every call must supply them in exactly
        /// this order, even ones the caller does not want to change. RunUpdateConfig forwards them
        /// to UpdateConfig in the same order.
        /// </summary>
        [Verb("updateconfig", HelpText = "Update configuration settings.")]
        class UpdateConfigOptions
        {
            [Value(0, Required = true, HelpText = "Configuration settings.")]
            public string Config { get; set; }

            [Value(1, Required = true, HelpText = "Default print layout.")]
            public string DefaultPrintLayout { get; set; }

            [Value(2, Required = true, HelpText = "No server discovery.")]
            public string NoServerDiscovery { get; set; }

            [Value(3, Required = true, HelpText = "Server host.")]
            public string ServerHost { get; set; }

            [Value(4, Required = true, HelpText = "Spooling settings.")]
            public string Spooling { get; set; }

            [Value(5, Required = true, HelpText = "Failover configuration.")]
            public string FailoverConf { get; set; }

            [Value(6, Required = true, HelpText = "Server spooler host.")]
            public string ServerSpoolerHost { get; set; }

            /// <summary>
            /// Because Update is an int, a word that is not a whole number (for example "yes")
            /// makes parsing fail, and the errs branch returns 1.
            /// </summary>
            [Value(7, Required = true, HelpText = "Update settings.")]
            public int Update { get; set; }

            [Value(8, Required = true, HelpText = "Brand information.")]
            public string Brand { get; set; }

            [Value(9, Required = true, HelpText = "Update locations.")]
            public string UpdateLocations { get; set; }
        }

        [Verb("addprintport", HelpText = "Add print port")]
        class AddPrintPortOptions
        {
            /// <summary>
            /// Port stays a string here and reaches PrintPort.AddPrintPort unparsed, so no numeric
            /// check happens at parse time.
            /// </summary>
            [Value(0, Required = true, HelpText = "Port name")]
            public string Name { get; set; }
            [Value(1, Required = true, HelpText = "Port number")]
            public string Port { get; set; }
        }

        [Verb("readconfig", HelpText = "Read configuration settings from a file.")]
        class ReadConfigOptions
        {
            [Value(0, Required = true, HelpText = "Path to the configuration file.")]
            public string Config { get; set; }
        }

        [Verb("removeprinterandports", HelpText = "Remove printers and associated ports.")]
        class RemovePrinterAndPortsOptions
        {
            [Value(0, Required = true, HelpText = "Path to the configuration file.")]
            public string Config { get; set; }

            [Value(1, Required = true, HelpText = "Name of the printer driver.")]
            public string DriverName { get; set; }

            [Value(2, Required = true, HelpText = "Default port name.")]
            public string DefaultPortName { get; set; }

            /// <summary>
            /// Like Update, this value must parse as an integer or the whole command is rejected
            /// before any printer or port is touched.
            /// </summary>
            [Value(3, Required = true, HelpText = "Default LPR port number.")]
            public int DefaultLprPort { get; set; }
        }
        [Verb("stopprocess", HelpText = "Stop a process by name.")]
        class StopProcessByNameOptions
        {
            [Value(0, Required = true, HelpText = "Process name to stop.")]
            public string ProcessName { get; set; }
        }

        [Verb("removedirectories", HelpText = "Remove directories matching the specified path pattern.")]
        class RemoveDirectoriesOptions
        {
            /// <summary>
            /// The pattern is passed through unchanged to RemoveSpoolerDirectories; nothing here
            /// expands or validates it.
            /// </summary>
            [Value(0, Required = true, HelpText = "Path pattern to match directories to remove.")]
            public string PathPattern { get; set; }
        }
        [Verb("countcerts", HelpText = "Count certificates by thumbprint.")]
        class CountCertificatesOptions
        {
            [Value(0, Required = true, HelpText = "Thumbprint to match.")]
            public string Thumbprint { get; set; }
        }

        [Verb("removecerts", HelpText = "Remove certificates by thumbprint.")]
        class RemoveCertificatesOptions
        {
            [Value(0, Required = true, HelpText = "Thumbprint to match.")]
            public string Thumbprint { get; set; }
        }
        public static int Main(string[] args)
        {
            // ParseArguments only recognises the verb types listed here, and MapResult needs one
            // lambda per listed type. A verb class added above must be added in both places, or it
            // is either not parsed or has no handler.
            return CommandLine.Parser.Default.ParseArguments<StopServiceOptions, ConvertToJsonOptions,
                ConvertFromJsonOptions, CompareVersionsOptions, CountPrinterQueuesOptions, SetAccessRulesForUsersOptions,
                SaveAclOptions, UpdateConfigOptions, AddPrintPortOptions, ServiceStatusOptions, ReadConfigOptions,
                RemovePrinterAndPortsOptions, StopProcessByNameOptions, RemoveDirectoriesOptions, CountCertificatesOptions,
                RemoveCertificatesOptions>(args)
              .MapResult(
                (StopServiceOptions opts) => RunStopService(opts),
                (ConvertToJsonOptions opts) => RunConvertToJson(opts),
                (ConvertFromJsonOptions opts) => RunConvertFromJson(opts),
                (CompareVersionsOptions opts) => RunCompareVersions(opts),
                (CountPrinterQueuesOptions opts) => RunCountPrinterQueues(opts),
                (SetAccessRulesForUsersOptions opts) => RunSetAccessRulesForUsers(opts),
                (SaveAclOptions opts) => RunSaveAcl(opts),
                (UpdateConfigOptions opts) => RunUpdateConfig(opts),
                (AddPrintPortOptions opts) => AddPrintPort(opts),
                (ServiceStatusOptions opts) => GetServiceStatus(opts),
                (ReadConfigOptions opts) => RunReadConfig(opts),
                (RemovePrinterAndPortsOptions opts) => RunRemovePrinterAndPorts(opts),
                (StopProcessByNameOptions opts) => RunStopProcessByName(opts),
                (RemoveDirectoriesOptions opts) => RunRemoveDirectories(opts),
                (CountCertificatesOptions opts) => RunCountCertificates(opts),
                (RemoveCertificatesOptions opts) => RunRemoveCertificates(opts),
                errs => 1);
        }

        /// <summary>
        /// The handlers that wrap their call in try/catch turn any exception into a one-line
        /// message plus 1. The handlers without a try let exceptions escape Main.
        /// </summary>
        private static int RunStopService(StopServiceOptions opts)
        {
            try
            {
                SystemUtilities.StopService(opts.ServiceName, null);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to stop service {opts.ServiceName}. Error: {ex.Message}");
                return 1;
            }
        }

        /// <summary>
        /// This handler has no try, so a failure in ConvertToJson ends the process with an
        /// unhandled exception rather than returning 1.
        /// </summary>
        private static int RunConvertToJson(ConvertToJsonOptions opts)
        {
            Console.WriteLine(SystemUtilities.ConvertToJson(opts.Object));
            return 0;
        }

        private static int RunConvertFromJson(ConvertFromJsonOptions opts)
        {
            var deserializedObject = SystemUtilities.ConvertFromJson(opts.JsonString);
            // The result is serialized again with indentation so the printed text is readable
            // JSON, not the object's ToString output.
            Console.WriteLine("Deserialized object: {0}", Newtonsoft.Json.JsonConvert.SerializeObject(deserializedObject, Newtonsoft.Json.Formatting.Indented));
            return 0;
        }

        private static int RunCompareVersions(CompareVersionsOptions opts)
        {
            // Whatever CompareVersions reports, it reports itself; this handler returns 0 whenever
            // the call does not throw, and it does not catch exceptions.
            SystemUtilities.CompareVersions(opts.VersionPresent, opts.MinimalUpdateVersion);
            return 0;
        }

        private static int RunCountPrinterQueues(CountPrinterQueuesOptions opts)
        {
            // As with CompareVersions, 0 is returned whenever the call completes, and exceptions
            // are not caught here.
            SystemUtilities.CountPrinterQueues(opts.PrinterName);
            return 0;
        }

        private static int RunSetAccessRulesForUsers(SetAccessRulesForUsersOptions opts)
        {
            SystemUtilities.SetAccessRulesForUsers(opts.FolderPath);
            return 0;
        }

        /// <summary>
        /// The existence check comes first so that a wrong path gives its own message and 1 without
        /// calling GetAccessControl. If the directory vanishes after the check, the general catch
        /// below reports it.
        /// </summary>
        private static int RunSaveAcl(SaveAclOptions opts)
        {
            string path = opts.Path;
                // Check if the directory exists
                if (!System.IO.Directory.Exists(path))
                {
                    Console.WriteLine("Error: The directory '" + path + "' does not exist.");
                    return 1;
                }
                // Attempt to access the DirectorySecurity object
                // This may throw an UnauthorizedAccessException if you don't have permission
                try
                {
                    // GetAccessControl reads the directory's current security descriptor; that
                    // object and the path are both handed to SaveAcl.
                    System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(path);
                    SystemUtilities.SaveAcl(di.GetAccessControl(), path);
                    return 0;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Console.WriteLine("Access Denied. You do not have permission to modify the ACLs of '" + path + "': " + ex.Message);
                    return 1;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred when trying to save ACL for '" + path + "': " + ex.Message);
                    return 1;
                }
        }

        private static int RunUpdateConfig(UpdateConfigOptions opts)
        {
            try
            {
                // The ten option values are forwarded in declaration order; a reordered Value
                // index above changes which argument lands in which parameter.
                SystemUtilities.UpdateConfig(opts.Config, opts.DefaultPrintLayout, opts.NoServerDiscovery, opts.ServerHost,
                    opts.Spooling, opts.FailoverConf, opts.ServerSpoolerHost, opts.Update, opts.Brand, opts.UpdateLocations);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to update config. Error: {ex.Message}");
                return 1;
            }
        }

        private static int RunReadConfig(ReadConfigOptions opts)
        {
            try
            {
                SystemUtilities.ReadConfig(opts.Config);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error reading config. Error: {ex.Message}");
                return 1;
            }
        }
        /// <summary>
        /// Unlike the other wrappers, success falls through to the return after the try block; any
        /// exception from PrintPort.AddPrintPort is printed and gives 1.
        /// </summary>
        private static int AddPrintPort(AddPrintPortOptions options)
        {
            try
            {
                PrintPort.AddPrintPort(options.Name, options.Port);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to add printer. Error: " + ex.Message);
                return 1;
            }
            return 0;
        }
        private static int GetServiceStatus(ServiceStatusOptions options)
        {
            try
            {
                // Any status output comes from SystemUtilities.GetServiceStatus itself; this
                // wrapper only turns an exception into 1.
                SystemUtilities.GetServiceStatus(options.ServiceName, null);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Cannot get service status. Error: {ex.Message}");
            }
            // This return is reached only through the catch block, since the success path returns
            // 0 inside the try.
            return 1;
        }
        private static int RunRemovePrinterAndPorts(RemovePrinterAndPortsOptions opts)
        {
            try
            {
                // Config, driver name, default port name and LPR port are forwarded in that order;
                // a parse failure on DefaultLprPort means this is never called.
                SystemUtilities.RemovePrinterAndPorts(opts.Config, opts.DriverName,
                    opts.DefaultPortName, opts.DefaultLprPort);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to remove printers and ports. Error: {ex.Message}");
                return 1;
            }
        }

        private static int RunStopProcessByName(StopProcessByNameOptions opts)
        {
            try
            {
                SystemUtilities.StopProcessByName(opts.ProcessName);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to stop process {opts.ProcessName}. Error: {ex.Message}");
                return 1;
            }
        }

        private static int RunRemoveDirectories(RemoveDirectoriesOptions opts)
        {
            try
            {
                SystemUtilities.RemoveSpoolerDirectories(opts.PathPattern);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to remove directories. Error: {ex.Message}");
                return 1;
            }
        }


        private static int RunCountCertificates(CountCertificatesOptions opts)
        {
            try
            {
                // Finding no matching certificate still succeeds: it prints a count of 0 and
                // returns 0, so callers must read the printed number rather than the result.
                int count = SystemUtilities.CountCertificatesByThumbprint(opts.Thumbprint);
                Console.WriteLine($"Number of certificates with thumbprint {opts.Thumbprint}: {count}");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to count certificates. Error: {ex.Message}");
                return 1;
            }
        }

        private static int RunRemoveCertificates(RemoveCertificatesOptions opts)
        {
            try
            {
                // The exit value here only reflects whether RemoveCertificatesByThumbprint threw,
                // not how many certificates it removed.
                SystemUtilities.RemoveCertificatesByThumbprint(opts.Thumbprint);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to remove certificates. Error: {ex.Message}");
                return 1;
            }
        }
    }
}
