/*
 * Adds the printer port through which print queues hand their jobs to the local spooler over LPR.
 * Written for Windows (WMI); elsewhere it throws the platform's exception.
 */
using System.Management;

namespace InstallCommander
{
    public static class PrintPort
    {
        internal const string Host = "localhost";
        private const uint lprProtocol = 2;

        /// <summary>
        /// Creates a standard TCP/IP port of the given name that sends over LPR to the spooler on
        /// this machine at the given port number, with the port name as the LPR queue.
        /// </summary>
        public static void AddPrintPort(string name, string port)
        {
            using (var portClass = new ManagementClass("Win32_TCPIPPrinterPort"))
            using (var printPort = portClass.CreateInstance())
            {
                printPort["Name"] = name;
                printPort["Protocol"] = lprProtocol;
                printPort["HostAddress"] = Host;
                printPort["PortNumber"] = uint.Parse(port);
                printPort["Queue"] = name;
                printPort["SNMPEnabled"] = false;
                printPort.Put();
            }
        }
    }
}
