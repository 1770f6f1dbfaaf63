/*
 * A job modifier that routes job data through a native parser in modification mode to apply
 * duplex, grayscale, watermark and copies. Initialize pins this instance with a GCHandle and opens
 * the parser with no output device and rendering off. It registers WriteModifiedBuffer as the
 * callback that receives modified bytes, sets the finishing options, and then runs the base
 * initialization. WriteOutput feeds each chunk to the parser instead of writing it, and the
 * parser's callback hands the modified bytes to the inherited writeOutput. Flush drains the parser
 * before the base flush, and Dispose frees the handle and closes the parser.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Common;
using Configuration;
using Contracts;
using Performance;
using Parser;
using NLog;
using NLog.Targets;

namespace JobModifier
{
    internal class PclXpsJobModifier : JobModifier
    {
        /// <summary>
        /// A zero value means the parser is not open or has been closed.
        /// </summary>
        private IntPtr parserHandle;
        /// <summary>
        /// This handle is passed to the parser as the callback's instance pointer and is freed in
        /// Dispose.
        /// </summary>
        private GCHandle instanceHandle;
        /// <summary>
        /// The delegate is kept in a field so the garbage collector does not reclaim it while
        /// native code holds its function pointer.
        /// </summary>
        private ParserApi.ModDeviceFilterCallback callback;

        public PclXpsJobModifier(IDeliveryConfiguration deliveryConfiguration, IHeaderModifier headerModifier,
            IXcptModifier xcptModifier, IJobDeliveryProgressSource jobDeliveryProgressSource, IPerformance performance) :
            base(deliveryConfiguration, headerModifier, xcptModifier, jobDeliveryProgressSource, performance)
        {
        }

        protected override System.IO.Stream Initialize(System.IO.Stream jobData)
        {
            instanceHandle = GCHandle.Alloc(this);

            logger.Info($"Initializing Parser for modification version [{ParserApi.GetParserVersion()}], font path [{ParserApi.FontPath}].");
            parserHandle = ParserApi.ParserInit(ParserApi.FontPath, null, out var parserReturnCode);
            // Return codes below OK are failures, and any code at or above OK is accepted.
            if (parserReturnCode < ParserReturnCode.OK)
                throw new ApplicationException($"Failed to initialize Parser with error [{parserReturnCode}].");

            if (!ParserApi.SetOutputDevice(parserHandle, "none"))
            {
                throw new ApplicationException("Failed to set output device.");
            }

            if (!ParserApi.SetParam(parserHandle, ParserParamType.PT_INT, "render", "0"))
            {
                throw new ApplicationException("Failed to turn the rendering off.");
            }

            if (!ParserApi.SetMode(parserHandle, false, true))
            {
                throw new ApplicationException("Failed to initialize Parser for modification.");
            }

            callback = WriteModifiedBuffer;
            var ptrFunc = Marshal.GetFunctionPointerForDelegate(callback);
            if (!ParserApi.SetModifierStreamCallback(parserHandle, ptrFunc, GCHandle.ToIntPtr(instanceHandle)))
            {
                throw new ApplicationException("Failed to set modification callback.");
            }
            // Each option that fails to set throws from SetParam, which aborts initialization
            // before the base stream is set up.
            SetFinishingOptinos(request.PrintJob.FinishingOptions);

            return base.Initialize(jobData);
        }

        private void SetFinishingOptinos(FinishingOptions finishingOptions)
        {
            if (finishingOptions.Side.IsSimplex())
            {
                SetFinishingOption("duplex", "off");
            }
            else if (finishingOptions.Side.IsDuplex())
            {
                // DuplexRotate180 maps to "horizontal" and every other duplex side maps to
                // "vertical". A side that is neither simplex nor duplex sets no duplex parameter.
                SetFinishingOption("duplex", finishingOptions.Side == SideFinishingOption.DuplexRotate180 ? "horizontal" : "vertical");
            }

            if (finishingOptions.ForceBw)
            {
                SetFinishingOption("colorspace", "grayscale");
            }

            if (finishingOptions.Watermark != null)
            {
                SetWatermark(finishingOptions.Watermark);
            }

            if (finishingOptions.CopiesCount != null)
            {
                SetFinishingOption("copies", $"{finishingOptions.CopiesCount}");
            }
        }

        /// <summary>
        /// The parser calls this from ProcessData or FlushData. It blocks on the asynchronous write
        /// because the callback must return synchronously. An exception is logged and turned into
        /// false for the parser rather than thrown through the native frame.
        /// </summary>
        private bool WriteModifiedBuffer(IntPtr ptrBuffer, uint bufferLength, IntPtr parserInstanceHandle)
        {
            try
            {
                // The bufferLength bytes are copied from native memory into a managed array before
                // being written.
                var buffer = new byte[(int)bufferLength];
                Marshal.Copy(ptrBuffer, buffer, 0, buffer.Length);
                writeOutput(buffer).ConfigureAwait(false).GetAwaiter().GetResult();
                return true;
            }
            catch (Exception e)
            {
                logger.ErrorWithDump(e, $"Failed to print modified data buffer.", deliveryConfiguration.DumpMemoryOnCrash);
                return false;
            }
        }

        private void SetFinishingOption(string finishingOption, string value)
        {
            logger.Info($"Setting finishing option [{finishingOption}] to [{value}].");

            SetParam(finishingOption, value);
        }

        private void SetParam(string name, string value)
        {
            if (ParserApi.SetParam(parserHandle, ParserParamType.PT_STRING, name, value))
                return;

            throw new ApplicationException(
                $"Failed to set modification parameter [{name}] value [{value}].");
        }

        private void SetWatermark(Watermark watermark)
        {
            logger.Info($"Setting watermark [{watermark}].");

            SetParam("watermark", "text");
            SetParam("watermark.text.string", watermark.Text);
            // Substring(1) drops the colour's first character, so "#00FF00" becomes "00FF00".
            SetParam("watermark.text.color", watermark.Color.Substring(1));
            SetParam("watermark.text.fontsize", watermark.FontSize.ToString());
            SetParam("watermark.text.align", watermark.Position.ToParserParameter());
            SetParam("watermark.text.rotation", watermark.Rotation.ToString());
        }

        /// <summary>
        /// Every chunk must return DoneSendMore, and any other code throws. The task is already
        /// complete because processing is synchronous, and the output appears through the callback.
        /// </summary>
        protected override Task WriteOutput(byte[] buffer)
        {
            logger.Trace(() => performance.PerformanceInfo($"Processing data in Parser started."));

            var parserReturnCode = ParserApi.ProcessData(parserHandle, buffer, buffer.Length);
            if (parserReturnCode != ParserReturnCode.DoneSendMore)
                throw new ApplicationException($"Failed to process data in Parser. Error: [{parserReturnCode}].");

            logger.Trace(() => performance.PerformanceInfo($"Processing data in Parser finished."));
            return Task.CompletedTask;
        }

        public override void Flush()
        {
            // The parser is flushed first so its remaining modified output reaches the callback
            // before the base flush.
            ParserApi.FlushData(parserHandle);

            base.Flush();
        }

        /// <summary>
        /// Freeing happens only when the handle is allocated and closing only when the parser
        /// handle is non-zero, after which the handle is zeroed.
        /// </summary>
        public override void Dispose()
        {
            if (instanceHandle.IsAllocated)
            {
                instanceHandle.Free();
            }

            if (parserHandle == IntPtr.Zero)
                return;

            logger.Debug($"Closing Parser.");
            ParserApi.ParserClose(parserHandle);
            parserHandle = IntPtr.Zero;
        }
    }
}
