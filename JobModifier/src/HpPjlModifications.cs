/*
 * Builds PJL edits for one vendor. It writes the user name and job id into USERNAME, JOBNAME and
 * the JobAcct1 attribute, and can rewrite DMINFO as a comment. It then adds finishing edits from
 * lookup tables for folding, stapling, punching and binding. Folding, stapling and punching each
 * write the same PROCESSINGACTION, PROCESSINGTYPE, PROCESSINGOPTION and PROCESSINGBOUNDARY
 * variables, in that order. When several are requested, the list holds one entry per call for each
 * of those variables.
 */
using Configuration;
using Contracts;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text;

namespace JobModifier
{
	public class HpPjlModifications: IHeaderModificationGroup 
	{
		public List<HeaderModification> Modifications { get; }
		
		public string InsertionLinePrefix { get { return "@PJL ENTER"; } }
		
		public string StopDoingModificationsAfterThis { get; }
		
		/// <summary>
		/// Maps fold kinds to PJL option names; DocumentFold and LetterFold share V_IN_TOP.
		/// </summary>
		private readonly ImmutableDictionary<Folding, string> foldingOptions = new Dictionary<Folding, string>
		{
			{ Folding.StandardCZFold, "C_IN_TOP" },
			{ Folding.DocumentFold, "V_IN_TOP" },
			{ Folding.LetterFold, "V_IN_TOP" },
			{ Folding.None, "NONE" }
		}.ToImmutableDictionary();
		
		/// <summary>
		/// Stapling.None is listed, but ApplyStapling returns before any lookup for it.
		/// </summary>
		private readonly ImmutableDictionary<Stapling, string> staplingOptions = new Dictionary<Stapling, string>
		{
			{ Stapling.Left, "LEFT_1PT_ANGLED" },
			{ Stapling.Right, "RIGHT_1PT_ANGLED" },
			{ Stapling.LeftTwisted, "LEFT_2PT" },
			{ Stapling.RightTwisted, "RIGHT_2PT" },
			{ Stapling.Top, "TOP_2PT" },
			{ Stapling.None, "NONE" }
		}.ToImmutableDictionary();

		/// <summary>
		/// Only these two binding values map to an option; any other binding produces no BINDING
		/// edit.
		/// </summary>
		private readonly ImmutableDictionary<Binding, string> bindingOptions = new Dictionary<Binding, string>
		{
			{ Binding.One, "LONGEDGE" },
			{ Binding.Two, "SHORTEDGE" }
		}.ToImmutableDictionary();

		public HpPjlModifications(IDeliveryConfiguration deliveryConfiguration, PrintRequest request)
		{
			Modifications = new List<HeaderModification>();
			string userName = ToHeaderValue(request.User.UserName);

			Modifications.ReplaceQuotedValue("USERNAME", userName);
			// JOBNAME carries the job id, not the title.
			Modifications.ReplaceQuotedValue("JOBNAME", request.PrintJob.JobId.ToString());
			Modifications.ReplaceValue("JOBATTR=\"JobAcct1", userName + "\"");

			// Replace appends ".*\n" to the pattern, so the rest of the DMINFO line is dropped.
			// "@PJL DMINFO abc" becomes "@PJL COMMENT DMINFO".
			if (deliveryConfiguration.RemovePjlDminfoForHp)
			{
				Modifications.Replace("@PJL DMINFO", "@PJL COMMENT DMINFO");
			}

			FinishingOptions finishingOptions = request.PrintJob.FinishingOptions;

			ApplyFolding(finishingOptions.Folding);
			ApplyStapling(finishingOptions.Stapling);
			ApplyPunching(finishingOptions.Punching);
			ApplyBinding(finishingOptions.Binding);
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
		
		private void ApplyStapling(Stapling stapling)
		{
			if (stapling == Stapling.None) { return; }

			Modifications.ReplaceValue("PROCESSINGACTION", "APPEND");
			Modifications.ReplaceQuotedValue("PROCESSINGTYPE", "STAPLING");

			string position;
			// A stapling value missing from the table still gets action, type and boundary, just
			// without PROCESSINGOPTION.
			if (staplingOptions.TryGetValue(stapling, out position))
			{
				Modifications.ReplaceQuotedValue("PROCESSINGOPTION", position);
			}

			Modifications.ReplaceValue("PROCESSINGBOUNDARY", "MOPY");
		}
		
		private void ApplyFolding(Folding folding)
		{
			if (folding == Folding.None) { return; }

			Modifications.ReplaceValue("PROCESSINGACTION", "APPEND");
			Modifications.ReplaceQuotedValue("PROCESSINGTYPE", "FOLDING");

			string position;
			// A mapped fold uses boundary SET; an unmapped fold falls back to MOPY and gets no
			// option line.
			if (foldingOptions.TryGetValue(folding, out position))
			{
				Modifications.ReplaceQuotedValue("PROCESSINGOPTION", position);
				Modifications.ReplaceValue("PROCESSINGBOUNDARY", "SET");
			}
			else
			{
				Modifications.ReplaceValue("PROCESSINGBOUNDARY", "MOPY");
			}

			// LetterFold sets 5 sheets per set; every other fold sets 1.
			Modifications.ReplaceQuotedValue("SHEETSPERSET", folding == Folding.LetterFold ? "5" : "1");
		}

		private void ApplyBinding(Binding binding)
		{
			string position;
			if (bindingOptions.TryGetValue(binding, out position))
			{
				Modifications.ReplaceQuotedValue("BINDING", position);
			}
		}
		
		private void ApplyPunching(Punching punching)
		{
			if (punching == Punching.None) { return; }

			Modifications.ReplaceValue("PROCESSINGACTION", "APPEND");
			Modifications.ReplaceQuotedValue("PROCESSINGTYPE", "PUNCH");
			
			// The position and hole parts are joined. Left5To31 gives "LEFT" + "_3PT_US" =
			// "LEFT_3PT_US". A value missing from both switches gives an empty string, which is
			// sent as NONE.
			string attributeValue = GetPunchingPosition(punching) + GetPunchingHoles(punching);
			
			Modifications.ReplaceQuotedValue("PROCESSINGOPTION", 
											 attributeValue != string.Empty 
												? attributeValue 
												: "NONE");

			Modifications.ReplaceValue("PROCESSINGBOUNDARY", "MOPY");
		}
		
		/// <summary>
		/// Any value not listed returns an empty string.
		/// </summary>
		private string GetPunchingPosition(Punching punching)
		{
			switch (punching)
			{
				case Punching.Left4To20:
				case Punching.Left5To31:
				case Punching.Left5To37:
					return "LEFT";

				case Punching.Right4To20:
				case Punching.Right5To31:
				case Punching.Right5To37:
					return "RIGHT";

				case Punching.Top2To7:
				case Punching.Top3To8:
				case Punching.Top3To12:
					return "TOP";

				default:
					return string.Empty;
			}
		}
		
		/// <summary>
		/// The suffix starts with an underscore, so the joined result forms one token.
		/// </summary>
		private string GetPunchingHoles(Punching punching)
		{
			switch (punching)
			{
				case Punching.Left4To20:
				case Punching.Right4To20:
				case Punching.Top2To7:
					return "_2PT_DIN";

				case Punching.Left5To31:
				case Punching.Right5To31:
				case Punching.Top3To8:
					return "_3PT_US";

				case Punching.Left5To37:
				case Punching.Right5To37:
				case Punching.Top3To12:
					return "_4PT_DIN";

				default:
					return string.Empty;
			}
		}
	}
}
