/*
 * Replaces the copy count in the PostScript setup when the job requests copies. Both edits pass
 * false for adding when not found, so a missing line stays missing.
 */
using System.Collections.Generic;
using Contracts;

namespace JobModifier
{
	public class EpsonPsModifications: IHeaderModificationGroup
	{
		public List<HeaderModification> Modifications { get; }

		public string InsertionLinePrefix => "%%EndSetup";

		public string StopDoingModificationsAfterThis { get; }

		public EpsonPsModifications(PrintRequest request)
		{
			Modifications = new List<HeaderModification>();

			// Without a copy count, the group keeps an empty list.
			if (request.PrintJob.FinishingOptions?.CopiesCount == null)
			{ return; }

			int? copies = request.PrintJob.FinishingOptions.CopiesCount;
			Modifications.Replace($@"NumCopies \d+", $@"NumCopies {copies}", false);
			// The doubled braces are interpolation escapes. The pattern becomes escaped regex
			// braces and the substitution becomes literal braces, so 3 copies yields "3
			// /languagelevel where {pop languagelevel}{1} ifelse".
			Modifications.Replace($@"\d+\s\s/languagelevel where \{{pop languagelevel\}}\{{1\}} ifelse", $@"{copies}  /languagelevel where {{pop languagelevel}}{{1}} ifelse", false);
		}
	}
}
