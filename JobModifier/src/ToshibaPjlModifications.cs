/*
 * Builds the header rewrites for a print job's PJL and embedded PostScript header lines. The
 * constructor derives a cleaned job name and user name from the print request and delivery
 * configuration, then registers one regex-pattern-to-replacement-line pair per supported header
 * command on the Modifications list. PjlText and PsText prepare values for each syntax before they
 * are inserted.
 */
using Common;
using Configuration;
using Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JobModifier
{
    internal class ToshibaPjlModifications : IHeaderModificationGroup
    {
        /// <summary>
        /// Upper bound on the length of the rewritten job name, including the job id suffix.
        /// </summary>
        internal const int pjlJobNameMaxlength = 68;

        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix => "@PJL ENTER";
        public string StopDoingModificationsAfterThis { get; }

        public ToshibaPjlModifications(IDeliveryConfiguration deliveryConfiguration, PrintRequest printRequest)
        {
            var jobIdSuffix = "__" + printRequest.PrintJob.JobId;
            // The suffix is always kept, so the title gets whatever is left: job id "1234" gives
            // suffix "__1234" (6 chars), leaving 62 chars for the title.
            int randomlyAddedJobnameChars = pjlJobNameMaxlength - jobIdSuffix.Length;

            var jobTitle = PjlText(printRequest.PrintJob.JobTitle);
            var newJobName = $"{jobTitle.Truncate(randomlyAddedJobnameChars)}" + jobIdSuffix;
            // The at sign is swapped only when a replacement is configured and the name contains
            // one, so "jdoe@corp" with "_" becomes "jdoe_corp".
            var userName = PjlText(string.IsNullOrEmpty( deliveryConfiguration.LdapAtCharReplacement) || !printRequest.User.UserName.Contains("@")? 
                printRequest.User.UserName : printRequest.User.UserName.Replace("@", deliveryConfiguration.LdapAtCharReplacement));

            Modifications = new List<HeaderModification>();
            Modifications.Replace(@"@PJL\s+JOB", $"@PJL JOB NAME=\"{newJobName}\"");
            Modifications.Replace(@"^@PJL\s+COMMENT\s+DSSC\s+PRINT\s+USERLOGIN", $"@PJL COMMENT DSSC PRINT USERLOGIN={userName}");
            Modifications.Replace(@"^@PJL\s+COMMENT\s+DSSC\s+PRINT\s+NICKNAME", $"@PJL COMMENT DSSC PRINT NICKNAME=\"{userName}\"");
            Modifications.Replace(@"^@PJL\s+COMMENT\s+DSSC\s+PRINT\s+PRINTMODE", $"@PJL COMMENT DSSC PRINT PRINTMODE=NORMAL");
            Modifications.Replace(@"^@PJL\s+COMMENT\s+DSSC\s+PRINT\s+CERTIFIED", $"@PJL COMMENT DSSC PRINT CERTIFIED=1");
            // These lines sit inside PostScript string literals, so values also go through PsText,
            // and the replacement carries its own trailing newline.
            Modifications.Replace(@"^\t<</TSBPrivate\s+\(DSSC\s+PRINT\s+USERLOGIN", $"\t<</XXTSBPrivate (DSSC PRINT USERLOGIN=\"{PsText(userName)}\") >> setpagedevice\n", false);
            Modifications.Replace(@"^\t<</TSBPrivate\s+\(DSSC\s+JOB\s+NAME", $"\t<</XXTSBPrivate (DSSC JOB NAME=\"{PsText(newJobName)}\") >> setpagedevice\n", false);
            Modifications.Replace(@"^@PJL\s+COMMENT\s+ACCOUNTNAME", $"@PJL COMMENT ACCOUNTNAME=\"{userName}\" ACCOUNTTYPE=\"LDAP\"");
            Modifications.Replace(@"^@PJL\s+OKIAUXJOBINFO", $"@PJL OKIAUXJOBINFO DATA=\"UserName={userName}\"");
            Modifications.Replace(@"^@PJL\s+OKIJOBACCOUNTJOB", $@"@PJL OKIJOBACCOUNTJOB JOBACCOUNTID={printRequest.PrintJob.JobId} USERID=""{userName}"" JOBNAME=""{printRequest.PrintJob.JobId}_{jobTitle}""");
            Modifications.Replace(@"^@PJL\s+OKIACCESSCONTROL", $@"@PJL COMMENT OKIACCESSCONTROL"); //this is needed to avoid open prompts on printer due to unfinished jobaccound action in pjl header
            
            // The grayscale render mode rewrite is registered only for jobs that force black and
            // white.
            if (printRequest.PrintJob.FinishingOptions.ForceBw)
            {
               Modifications.Replace(@"^@PJL\s+COMMENT\s+DSSC\s+PRINT\s+RENDERMODE", $"@PJL COMMENT DSSC PRINT RENDERMODE=\"GRAYSCALE\"");
            }
        }

        private static string PjlText(string value)
        {
            // Dropping control characters and double quotes keeps a value from ending a quoted PJL
            // field or starting a new line; null passes through unchanged.
            return value == null ? null : new string(value.Where(c => !char.IsControl(c) && c != '"').ToArray());
        }

        private static string PsText(string value)
        {
            // Backslashes are doubled first, so the backslashes added before parentheses are not
            // doubled again.
            return value?.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }
    }
}
