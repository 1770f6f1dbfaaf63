/*
 * Rewrites three PostScript accounting comment lines with the cleaned user name and job id. It
 * inserts at "%%XRXend" and names "%%BeginProlog" as its stop line. The user name is cleaned once
 * and shared by the user id line and the combined accounting line.
 */
using System.Collections.Generic;
using System.Text;
using Contracts;

namespace JobModifier
{
	public class XeroxPsModifications: IHeaderModificationGroup
	{
		/// <summary>
		/// Each pattern is anchored to the line start and ends at the comma or the opening quote.
		/// Replace appends ".*\n", so everything after that point on the line is rewritten.
		/// </summary>
		private const string acctid = @"^%%OID_ATT_ACCOUNTING_INFORMATION_AVP ""XRX_ACCTID,";
		private const string userid = @"^%%OID_ATT_ACCOUNTING_INFORMATION_AVP ""XRX_USERID,";
		private const string accounting = @"^%%OID_ATT_ACCOUNTING_INFORMATION """;

		public List<HeaderModification> Modifications { get; }

		public string InsertionLinePrefix => "%%XRXend";

		public string StopDoingModificationsAfterThis => "%%BeginProlog";

		public XeroxPsModifications(PrintRequest printRequest)
		{
			Modifications = new List<HeaderModification>();

			string userName = ToHeaderValue(printRequest.User.UserName);
			Modifications.Replace(userid, @"%%OID_ATT_ACCOUNTING_INFORMATION_AVP ""XRX_USERID," + userName);
			Modifications.Replace(acctid, $@"%%OID_ATT_ACCOUNTING_INFORMATION_AVP ""XRX_ACCTID,{printRequest.PrintJob.JobId}");
			// The combined line quotes the user name and job id: user1 and 17 give
			// %%OID_ATT_ACCOUNTING_INFORMATION "user1|17".
			Modifications.Replace(accounting, $@"%%OID_ATT_ACCOUNTING_INFORMATION ""{userName}|{printRequest.PrintJob.JobId}""");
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
