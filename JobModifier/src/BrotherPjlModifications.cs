/*
 * Sets the PJL variables USERNAME and LOGINUSER to the request's user name. Control characters and
 * double quotes are removed first, so the value stays inside the quoted setting.
 */
using System.Collections.Generic;
using System.Text;
using Contracts;

namespace JobModifier
{
	internal class BrotherPjlModifications: IHeaderModificationGroup
	{
		public List<HeaderModification> Modifications { get; }

		public string InsertionLinePrefix
		{
			get { return "@PJL ENTER"; }
		}

		public string StopDoingModificationsAfterThis { get; }

		public BrotherPjlModifications(PrintRequest printRequest)
		{
			Modifications = new List<HeaderModification>();

			string userName = ToHeaderValue(printRequest.User.UserName);
			Modifications.ReplaceQuotedValue("USERNAME", userName);
			Modifications.ReplaceQuotedValue("LOGINUSER", userName);
		}

		/// <summary>
		/// Returns null for null input. Otherwise it keeps every character except control
		/// characters and '"', so a name containing a quote and a tab comes out without both.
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
