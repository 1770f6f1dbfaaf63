/*
 * Sets AUTHENTICATIONUSERNAME to the cleaned user name and the job id joined by '|', and sets
 * USERCODE to "0".
 */
using System.Collections.Generic;
using System.Text;
using Contracts;

namespace JobModifier
{
	public class RicohSopPjlModifications: IHeaderModificationGroup
	{
		public List<HeaderModification> Modifications { get; }

		public string InsertionLinePrefix
		{
			get { return "@PJL ENTER"; }
		}

		public string StopDoingModificationsAfterThis { get; }

		public RicohSopPjlModifications(PrintRequest printRequest)
		{
			Modifications = new List<HeaderModification>();

			// User name user1 and job id 17 give @PJL SET AUTHENTICATIONUSERNAME="user1|17".
			Modifications.ReplaceQuotedValue("AUTHENTICATIONUSERNAME", $"{ToHeaderValue(printRequest.User.UserName)}|{printRequest.PrintJob.JobId}");
			Modifications.ReplaceQuotedValue("USERCODE", "0");
		}

		/// <summary>
		/// Removes control characters and double quotes, so the value cannot close the quotes
		/// written by ReplaceQuotedValue.
		/// </summary>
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
