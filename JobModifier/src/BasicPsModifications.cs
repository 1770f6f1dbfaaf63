/*
 * Emits one PostScript resource block at the "%%BeginProlog" insertion line. It defines four
 * boolean flags from the finishing options and applies the matching setpagedevice settings once.
 * It then redefines setpagedevice so that later calls from the job lose the keys the flags force.
 * The job's own page device requests therefore cannot undo the forced duplex, simplex, gray or
 * collate settings.
 */
using System.Collections.Generic;
using System.Text;
using Contracts;

namespace JobModifier
{
	public class BasicPsModifications: IHeaderModificationGroup
	{
		public List<HeaderModification> Modifications { get; }

		public string InsertionLinePrefix { get { return "%%BeginProlog"; } }

		public string StopDoingModificationsAfterThis { get; }

		public BasicPsModifications(PrintRequest request)
		{
			Modifications = new List<HeaderModification>();
			StringBuilder resultStringBuilder = new StringBuilder();
			FinishingOptions finishingOptions = request.PrintJob.FinishingOptions;

			resultStringBuilder.Append("\n%%BeginResource: Forcing options \n");
			// Each flag must be a PostScript boolean literal: bool.ToString gives "True" or
			// "False", which is lowercased here. For example, CopiesCount 2 gives "/NNForceCollate
			// true def", and no count gives false.
			resultStringBuilder.Append("/NNForceDuplex " + finishingOptions.Side.IsDuplex().ToString().ToLowerInvariant() + " def \n");
			resultStringBuilder.Append("/NNForceSimplex " + finishingOptions.Side.IsSimplex().ToString().ToLowerInvariant() + " def \n");
			resultStringBuilder.Append("/NNForceGray " + finishingOptions.ForceBw.ToString().ToLowerInvariant() + " def \n");
			resultStringBuilder.Append("/NNForceCollate " + finishingOptions.CopiesCount.HasValue.ToString().ToLowerInvariant() + " def \n");

			// These four lines apply the forced settings immediately, before any of the job's code
			// runs.
			resultStringBuilder.Append("   NNForceCollate { <</Collate true>> setpagedevice } if\n");
			resultStringBuilder.Append("   NNForceGray { <</ProcessColorModel /DeviceGray>> setpagedevice } if\n");
			resultStringBuilder.Append("   NNForceSimplex { <</Duplex false>> setpagedevice } if\n");
			resultStringBuilder.Append("   NNForceDuplex { <</Duplex true>> setpagedevice } if\n");

			// The original setpagedevice is stored in NoahDict so the replacement can still reach
			// it. The replacement takes the dictionary argument as tempDict and removes every key
			// whose flag is true.
			resultStringBuilder.Append(
				"                /NoahDict 5 dict def \n    NoahDict /setpagedevice /setpagedevice load put \n   " +
				"/setpagedevice { \n");
			resultStringBuilder.Append(
				"       /tempDict exch def \n       NNForceGray tempDict /ProcessColorModel known and { " +
				"tempDict /ProcessColorModel undef } if \n");
			resultStringBuilder.Append(
				"       NNForceSimplex tempDict /Duplex known and " +
				"{ tempDict /Duplex undef } if\n");
			resultStringBuilder.Append(
				"       NNForceDuplex tempDict /Duplex known and " +
				"{ tempDict /Duplex undef } if\n");
			resultStringBuilder.Append(
				"       NNForceCollate tempDict /Collate known and { " +
				"tempDict /Collate undef } if\n");
			// The saved operator is called only when at least one key remains. It runs inside
			// NoahDict so the name resolves to the original operator, not the replacement. A
			// dictionary emptied by the removals is dropped.
			resultStringBuilder.Append(
				"       tempDict length 1 ge " +
				"{ NoahDict begin tempDict setpagedevice end} if\n   } bind def\n   " +
				"%%EndResource\n");
			
			// Add uses a null pattern, so the whole block is inserted as new text and never
			// replaces an existing line.
			Modifications.Add(resultStringBuilder.ToString());
		}
	}
}
