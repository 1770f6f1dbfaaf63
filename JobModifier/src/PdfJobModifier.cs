/*
 * Runs the base initialization and then, if both page-range bounds are set, activates the Aspose
 * license and extracts those pages into a memory stream. That stream is rewound to its start and
 * replaces the job stream. If Extract fails, an exception is thrown, and without a full range the
 * base stream is returned unchanged.
 */
using System;
using Configuration;
using Contracts;
using System.IO;
using Aspose.Pdf.Facades;
using Common;
using Performance;

namespace JobModifier
{
    public class PdfJobModifier : JobModifier
    {
        public PdfJobModifier(IDeliveryConfiguration deliveryConfiguration, IHeaderModifier headerModifier,
            IXcptModifier xcptModifier, IJobDeliveryProgressSource jobDeliveryProgressSource, IPerformance performance) :
            base(deliveryConfiguration, headerModifier, xcptModifier, jobDeliveryProgressSource, performance)
        {
        }

        protected override Stream Initialize(Stream jobData)
        {
            var initializedStream = base.Initialize(jobData);

            var pageRange = request.PrintJob.FinishingOptions.PageRange;
            // A range with only one bound is ignored and the whole document passes through.
            if (pageRange.First != null && pageRange.Last != null)
            {
                AsposeLicense.LicenseActivator.Activate();

                var outputStream = new MemoryStream();
                if (!new PdfFileEditor().Extract(initializedStream, pageRange.First.Value, pageRange.Last.Value, outputStream))
                {
                    throw new ApplicationException("Failed to apply page range");
                }
                outputStream.Seek(0, SeekOrigin.Begin);
                return outputStream;
            }
            return initializedStream;
        }
    }
}
