/*
 * Collects user name and job title from LPR control-file lines: P, T and N each overwrite one
 * value with the operands joined by spaces, and other codes are ignored.
 */
using NLog;

namespace JobListener
{
    public class ControlFile
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public string Username { get; private set; } = "";
        private string jobName;
        private string jobTitle;

        /// <summary>
        /// A T line wins over N; with neither, the title is empty.
        /// </summary>
        public string JobTitle => jobTitle ?? jobName ?? "";

        public void SetAttributeFromCommand(LprCommand command)
        {
            string operands = string.Join(" ", command.Operands);
            logger.Trace($"Processing LPR command [{command}].");
            if (command.Code == 'P')
            {
                Username = operands;
            }
            if (command.Code == 'T')
            {
                jobTitle = operands;
            }
            if (command.Code == 'N')
            {
                jobName = operands;
            }
        }
    }
}
