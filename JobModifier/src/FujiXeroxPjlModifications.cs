/*
 * Writes the cleaned job title, user name and job id into the PJL JOBNAME, JOBATTR and COMMENT
 * DNAME lines, and names "%!PS" as its stop line. The title is cleaned once and reused: JOBNAME
 * and the @ACNA attribute receive shortened copies. The user name and job id go into their own
 * JOBATTR lines.
 */
using System.Collections.Generic;
using System.Text;
using Contracts;
using Common;

namespace JobModifier
{
	internal class FujiXeroxPjlModifications: IHeaderModificationGroup
	{
		internal const int pjlJobNameMaxByteCount = 64;
		internal const int jobAttrTitleMaxByteCount = 32;

		public List<HeaderModification> Modifications { get; }

		public string InsertionLinePrefix
		{
			get { return "@PJL ENTER"; }
		}

		public string StopDoingModificationsAfterThis
		{
			get { return "%!PS"; }
		}

		public FujiXeroxPjlModifications(PrintRequest printRequest)
		{
			Modifications = new List<HeaderModification>();
			string jobTitle = ToHeaderValue(printRequest.PrintJob.JobTitle);
			Modifications.ReplaceQuotedValue("JOBNAME", jobTitle.Truncate(pjlJobNameMaxByteCount, printRequest.Printer.JobEncoding));
			// As with the next two lines, the pattern already contains the opening quote of the
			// attribute value, so the substitution supplies only the closing quote.
			Modifications.ReplaceValue(@"JOBATTR=""@ACNA", jobTitle.Truncate(jobAttrTitleMaxByteCount, printRequest.Printer.JobEncoding) + "\"");
			Modifications.ReplaceValue(@"JOBATTR=""@JOAU", ToHeaderValue(printRequest.User.UserName) + "\"");
			Modifications.ReplaceValue(@"JOBATTR=""@DAID", $@"{printRequest.PrintJob.JobId}""");
			// The pattern is anchored to the line start. DNAME receives the full cleaned title,
			// unlike the two shortened fields above.
			Modifications.Replace(@"^@PJL\s+COMMENT\s+DNAME", $@"@PJL COMMENT DNAME=""{jobTitle}""");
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
