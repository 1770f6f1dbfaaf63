/*
 * Rewrites the PJL JOB line to carry the job id and the cleaned job title, and sets the JobAcct1
 * job attribute to the cleaned user name.
 */
using System.Collections.Generic;
using System.Text;
using Contracts;

namespace JobModifier
{
	public class EpsonPjlModifications: IHeaderModificationGroup
	{
		public string InsertionLinePrefix { get; } = "@PJL ENTER";

		public string StopDoingModificationsAfterThis { get; }

		public List<HeaderModification> Modifications { get; }

		public EpsonPjlModifications(PrintRequest request)
		{
			Modifications = new List<HeaderModification>();
			// Replace appends ".*\n", so the whole "@PJL JOB" line is replaced. Job id 42 with
			// title Report gives @PJL JOB NAME="42__Report".
			Modifications.Replace(@"@PJL\s+JOB", $@"@PJL JOB NAME=""{request.PrintJob.JobId}__{ToHeaderValue(request.PrintJob.JobTitle)}""");
			// The variable name already opens the quoted value, so only the closing quote is
			// appended here.
			Modifications.ReplaceValue($@"JOBATTR=""JobAcct1", ToHeaderValue(request.User.UserName) + "\"");
		}

		private static string ToHeaderValue(string value)
		{
			if (value == null) { return null; }

			StringBuilder builder = new StringBuilder(value.Length);
			foreach (char c in value)
			{
				if (!char.IsControl(c) && c != '"') { builder.Append(c); }
			}
			return builder.ToString();
		}
	}
}
