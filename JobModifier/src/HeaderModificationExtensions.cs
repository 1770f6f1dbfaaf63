using System.Collections.Generic;
using Contracts;
using Common;

namespace JobModifier
{
	internal static class HeaderModificationExtensions
	{
		public static void Replace(this List<HeaderModification> modifications, string pattern, string substitution, bool addWhenNotFoundBeforeInsertionLine = true)
		{
			// When terminating newline is not in substitution, puts some invalid characters after current setting.
			// Same happens for unterminated comment line missing "\n"!
			modifications.Add(new HeaderModification(pattern + ".*\n", substitution + "\n", addWhenNotFoundBeforeInsertionLine));
		}

		public static void ReplaceQuotedValue(this List<HeaderModification> modifications, string variableName, string newValue, bool addWhenNotFoundBeforeInsertionLine = true)
		{
			Replace(modifications, @".*@PJL\s+SET\s+" + variableName + @"\s*=", "@PJL SET " + variableName + "=\"" + newValue + "\"", addWhenNotFoundBeforeInsertionLine);
		}

		public static void ReplaceValue(this List<HeaderModification> modifications, string variableName, string newValue, bool addWhenNotFoundBeforeInsertionLine = true)
		{
			Replace(modifications, @".*@PJL\s+SET\s+" + variableName, "@PJL SET " + variableName + "=" + newValue, addWhenNotFoundBeforeInsertionLine);
		}

		public static void Add(this List<HeaderModification> modifications, string substitution)
		{
			// When terminating newline is not in substitution, puts some invalid characters after current setting.
			// Same happens for unterminated comment line missing "\n"!
			modifications.Add(new HeaderModification(null, substitution +"\n", true));
		}

		public static void Remove(this List<HeaderModification> modifications, string headerName)
		{
			Replace(modifications, @".*@PJL\s+SET\s+" + headerName, string.Empty, false);
		}

		public static void AddPjlModification(this List<IHeaderModificationGroup> modifications, PrintRequest request, IHeaderModificationGroup modificationGroup)
		{
			if (request.JobWillContainPjl())
			{
				modifications.Add(modificationGroup);
			}
		}

		public static void AddPostScriptModification(this List<IHeaderModificationGroup> modifications, PrintRequest request, IHeaderModificationGroup modificationGroup)
		{
			if (request.PrintJob.JobLanguages.Contains(JobLanguage.PS))
			{
				modifications.Add(modificationGroup);
			}
		}
	}
}
