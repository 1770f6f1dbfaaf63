/*
 * Chooses which header modification groups apply to a print request. A switch on the printer
 * vendor adds that vendor's PJL group and, for some vendors, a PostScript group. The generic basic
 * groups and a replacement group are then added when the finishing options ask for them. Every
 * addition goes through AddPjlModification or AddPostScriptModification. These keep a group only
 * when the job will contain PJL, or lists PS among its languages, so the returned list may be
 * empty. Each group is constructed before that check runs. The result order is vendor groups, then
 * basic, then replacement.
 */
using Configuration;
using Contracts;
using System.Collections.Generic;
using Common;
using NLog;

namespace JobModifier
{
	public class HeaderModificationFactory: IHeaderModificationFactory
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private readonly IDeliveryConfiguration deliveryConfiguration;
		private readonly IReceiveConfiguration receiveConfiguration;

		public HeaderModificationFactory(IDeliveryConfiguration deliveryConfiguration, IReceiveConfiguration receiveConfiguration)
		{
			this.deliveryConfiguration = deliveryConfiguration;
			this.receiveConfiguration = receiveConfiguration;
		}

		public List<IHeaderModificationGroup> Create(PrintRequest request)
		{
			List<IHeaderModificationGroup> result = new List<IHeaderModificationGroup>();

			// Several enum values share one group type. The delivery and receive configurations
			// reach only the groups whose constructors take them.
			switch (request.Printer.Vendor)
			{
				case PrinterVendor.Konica:
				case PrinterVendor.KonicaWF:
				case PrinterVendor.KonicaClassic:
				case PrinterVendor.KonicaEL:
					result.AddPjlModification(request, new KonicaPjlModifications(request));
					break;
				case PrinterVendor.Xerox:
					result.AddPjlModification(request, new XeroxPjlModifications(request, this.receiveConfiguration));
					result.AddPostScriptModification(request, new XeroxPsModifications(request));
					break;
				case PrinterVendor.FujiXerox:
				case PrinterVendor.FujiXeroxC250_C:
				case PrinterVendor.FujiXeroxDC2045:
				case PrinterVendor.FujiXeroxDC2060:
					result.AddPjlModification(request, new FujiXeroxPjlModifications(request));
					break;
				case PrinterVendor.Toshiba:
				case PrinterVendor.ToshibaGWpr:
				case PrinterVendor.ToshibaM5e:
					result.AddPjlModification(request, new ToshibaPjlModifications(this.deliveryConfiguration, request));
					break;
				case PrinterVendor.Sharp:
					result.AddPjlModification(request, new SharpPjlModifications(request));
					break;
				case PrinterVendor.Ricoh:
					result.AddPjlModification(request, new RicohPjlModifications(request));
					result.AddPostScriptModification(request, new RicohPsModifications(request));
					break;
					
				case PrinterVendor.RicohSop:
					result.AddPjlModification(request, new RicohSopPjlModifications(request));
					break;
					
				case PrinterVendor.Samsung: 
					result.AddPjlModification(request, new SamsungPjlModifications(request));
					break;

				case PrinterVendor.Lexmark:
				case PrinterVendor.LexmarkVwps:
					result.AddPjlModification(request, new LexmarkPjlModifications(request));
					break;
					
				case PrinterVendor.HP:
					result.AddPjlModification(request, new HpPjlModifications(this.deliveryConfiguration, request));
					break;
					
				case PrinterVendor.Epson:
					result.AddPjlModification(request, new EpsonPjlModifications(request));
					result.AddPostScriptModification(request, new EpsonPsModifications(request));
					break;

				case PrinterVendor.KonicaBsi:
					result.AddPjlModification(request, new KonicaBsiPjlModifications(request));
					break;

				case PrinterVendor.Brother:
					result.AddPjlModification(request, new BrotherPjlModifications(request));
					break;

				// An unlisted vendor gets no vendor group but still goes through the ForceBasic
				// and PjlReplace checks below.
				default:
					logger.Info("Printer vendor [{0}] - no vendor specific PJL modifications will be applied.", request.Printer.Vendor);
					break;
			}

			// The basic groups are appended after any vendor groups, so their entries follow the
			// vendor ones in the list.
			if (request.PrintJob.FinishingOptions.ForceBasic)
			{
				result.AddPjlModification(request, new BasicPjlModifications(request));
				result.AddPostScriptModification(request, new BasicPsModifications(request));
			}

			// Any non-null PjlReplace adds the replacement group last.
			if (request.PrintJob.FinishingOptions.PjlReplace != null)
			{
				result.AddPjlModification(request, new RbePjlModifications(request));
			}

			return result;
		}
	}
}
