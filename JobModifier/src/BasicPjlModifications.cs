/*
 * Builds generic PJL header edits from the job's finishing options: duplex and binding, forced
 * grayscale, and copy counts. Each edit is a HeaderModification entry aimed at the "@PJL ENTER"
 * insertion line. The constructor runs each Apply step only when its option is set. The steps
 * append in a fixed order (side, then colour, then copies), so the list follows that order. The
 * factory creates this group only when ForceBasic is set, and keeps it only when the job carries
 * PJL.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using Contracts;
using Common;
using NLog;

namespace JobModifier
{
	public class BasicPjlModifications: IHeaderModificationGroup
	{
		public List<HeaderModification> Modifications { get; }
		
		public string InsertionLinePrefix { get { return "@PJL ENTER"; } }
		
		/// <summary>
		/// Never assigned in this class, so it stays null.
		/// </summary>
		public string StopDoingModificationsAfterThis { get; }

		public BasicPjlModifications(PrintRequest printRequest)
		{
			Modifications = new List<HeaderModification>();
			FinishingOptions finishingOptions = printRequest.PrintJob.FinishingOptions;

			if (finishingOptions.Side != SideFinishingOption.None)
			{
				ApplySide(finishingOptions.Side);
			}
			
			if (finishingOptions.ForceBw)
			{
				ApplyForceBw();
			}
			
			// Copy counts are written only when the request reports that the job will not contain
			// XCPT. Otherwise no COPIES or QTY edit is produced.
			if (finishingOptions.CopiesCount != null && !printRequest.JobWillContainXcpt())
			{
				ApplyCopies(finishingOptions.CopiesCount.Value, printRequest.Printer.Vendor);
			}
		}

		private void ApplySide(SideFinishingOption sideModification)
		{
			if (sideModification == SideFinishingOption.Simplex)
			{
				Modifications.ReplaceValue("DUPLEX", "OFF");
				return;
			}

			// Simplex has already returned above, so any duplex value sets DUPLEX=ON. Only
			// Vertical (LONGEDGE) and Horizontal (SHORTEDGE) also add a BINDING line; other duplex
			// values leave binding alone.
			if (sideModification.IsDuplex())
			{
				Modifications.ReplaceValue("DUPLEX", "ON");

				if (sideModification == SideFinishingOption.Vertical)
				{
					Modifications.ReplaceValue("BINDING", "LONGEDGE");
					return;
				}
				
				if (sideModification == SideFinishingOption.Horizontal)
				{
					Modifications.ReplaceValue("BINDING", "SHORTEDGE");
				}
			}
		}

		private void ApplyCopies(int copies, PrinterVendor vendor)
		{
			// The first vendor set gets COPIES=1 and QTY=n, so 3 copies become COPIES=1, QTY=3 and
			// the count lives only in QTY. The second set gets COPIES=n alone, and every other
			// vendor gets both set to n.
			switch (vendor)
			{
				case PrinterVendor.Xerox:
				case PrinterVendor.Sharp:
				case PrinterVendor.FujiXerox:
				case PrinterVendor.FujiXeroxC250_C:
				case PrinterVendor.FujiXeroxDC2045:
				case PrinterVendor.FujiXeroxDC2060:
				case PrinterVendor.HP:
				case PrinterVendor.Epson:
					Modifications.ReplaceValue("COPIES", "1");
					Modifications.ReplaceValue("QTY", $"{copies}");
					break;
				case PrinterVendor.Lexmark:
				case PrinterVendor.LexmarkVwps:
					Modifications.ReplaceValue("COPIES", $"{copies}");
					break;
				default:
					Modifications.ReplaceValue("COPIES", $"{copies}");
					Modifications.ReplaceValue("QTY", $"{copies}");
					break;
			}
		}

		private void ApplyForceBw()
		{
			Modifications.ReplaceValue("PLANESINUSE", "1");
			Modifications.ReplaceValue("RENDERMODE", "GRAYSCALE");
			Modifications.ReplaceValue("COLORMODE", "BW");
		}
	}
}
