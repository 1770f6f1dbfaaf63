/*
 * Drives a native parser over a print job read from one stream. It configures the parser from
 * Options, feeds the input in 4096-byte chunks and flushes. Outside preview mode it then writes
 * the used printing languages and one line per page to the output stream. In preview mode the
 * parser instead renders to a PNG file under the job store path, and nothing is written to the
 * output. Render is called once after construction, parserHandle is the state every step shares,
 * and Dispose releases both streams and closes the handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Contracts;
using Parser;

namespace ParserProcess
{
    class JobRenderer : IDisposable
    {
        static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Zero until Initialize opens the parser; Dispose treats zero as nothing to close.
        /// </summary>
        IntPtr parserHandle = IntPtr.Zero;
        /// <summary>
        /// Passed to the parser as its page limit, and only in preview mode.
        /// </summary>
        const uint pageCountLimit = 1;

        readonly Stream input;
        readonly Options options;
        readonly StreamWriter output;

        const int bufferSize = 4096;
        const string previewFormat = "png";

        public JobRenderer(Stream input, Stream output, Options options)
        {
            this.input = input;
            // AutoFlush sends each written line to the consumer at once; disposing this writer
            // also disposes the given output stream.
            this.output = new StreamWriter(output, Encoding.ASCII, bufferSize) { AutoFlush = true };
            this.options = options;
        }
        public bool Render()
        {
            try
            {
                logger.Debug("Starting job rendering.");

                // A failed setup ends the job before any input is read, and the finally block
                // still runs.
                if (!Initialize()) return false;

                var buffer = new byte[bufferSize];

                int length;
                ParserReturnCode parserReturnCode = ParserReturnCode.OK;
                // Reading stops at end of input or as soon as the parser returns anything but OK.
                // An error code fails the job, while any other non-OK code just ends the loop and
                // skips the flush below.
                while (parserReturnCode == ParserReturnCode.OK && (length = input.Read(buffer, 0, bufferSize)) > 0)
                {
                    parserReturnCode = ProcessData(buffer, length);
                    if (ParserApi.IsParserErrorCode(parserReturnCode))
                        return false;
                }

                if (parserReturnCode == ParserReturnCode.OK)
                    Flush();

                // Preview output goes to the PNG file set up in Initialize, so only non-preview
                // runs report languages and pages.
                if (!options.IsPreviewMode)
                {
                    WriteJobLanguages();
                    WriteJobPages();
                }

                logger.Debug("Job rendering has finished.");
            }
            catch (Exception ex)
            {
                // Any exception, including one from a native call or a stream read, is logged and
                // turned into a false result.
                logger.Error(ex, "Failed to render job.");
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early false returns, and catches its own
                // failures so it cannot replace the result.
                FreeCairoStaticSharedMemory();
            }

            return true;
        }
        /// <summary>
        /// Passes one chunk of bufferLength bytes to the parser and logs error codes, leaving the
        /// decision to stop to Render.
        /// </summary>
        ParserReturnCode ProcessData(byte[] buffer, int bufferLength)
        {
            var returnCode = ParserApi.ProcessData(parserHandle, buffer, bufferLength);
            if (ParserApi.IsParserErrorCode(returnCode))
                logger.Error($"Parser failed processing data with error [{returnCode}].");
            return returnCode;
        }
        bool Initialize()
        {
            var returnCode = ParserReturnCode.OK;
            parserHandle = ParserApi.ParserInit(ParserApi.FontPath, null, ref returnCode);
            // Negative codes count as a failed start.
            if (returnCode < 0)
            {
                logger.Error($"Failed to initialize Parser with error [{returnCode}].");
                return false;
            }

            // Each step is combined with &=, so the remaining settings are still tried after one
            // fails and the result is true only if all succeeded. Only the && pairs skip their
            // second call when the first one fails.
            var success = true;

            if (options.IsPreviewMode)
            {
                // For example, store path D and job id G give D combined with G.png.
                var outputFilePath = Path.Combine(options.JobStorePath, $"{options.JobId}.{previewFormat}");

                success &= SetOutputDevice(previewFormat)
                           && SetParam("outfile", outputFilePath, ParserParamType.PT_STRING);
                success &= SetPageLimit();
                // Preview always passes dpi, even when the resolution is 0.
                success &= SetParam("dpi", options.RenderingResolution.ToString(), ParserParamType.PT_STRING);
            }
            else
            {
                success &= SetOutputDevice("none");

                // A resolution of 0 turns rendering off; any other value, such as 300, is passed
                // as the dpi.
                success &= options.RenderingResolution == 0
                           ? SetParam("render", "0", ParserParamType.PT_STRING)
                           : SetParam("dpi", options.RenderingResolution.ToString(), ParserParamType.PT_STRING);
                
                success &= SetParam("cmykicc", "EuroscaleCoated.icc", ParserParamType.PT_STRING);
                
                success &= SetParam("vectorrendering", "0", ParserParamType.PT_STRING)
                           && SetParam("rasterresampling", "0", ParserParamType.PT_STRING);
            }

            // Applies in both modes and sets two integer-typed parameters to 1.
            if (options.IsRenderedViaGhostScript)
            {
                logger.Info($"Job is being rendered by [{ParserApi.GetGhostScritpInfo()}].");
                success &= SetParam("ps1", "1", ParserParamType.PT_INT);
                success &= SetParam("pdf1", "1", ParserParamType.PT_INT);
            }

            logger.Debug($"Forcing BW rendering [{options.EnableGrayscaleRendering}].");
            success &= SetParam("rendergrayscale", options.EnableGrayscaleRendering ? "1" : "0", ParserParamType.PT_STRING);

            return success;
        }
        bool SetOutputDevice(string outputFormat)
        {
            if (ParserApi.SetOutputDevice(parserHandle, outputFormat))
                return true;

            logger.Error("Failed to set output device.");
            return false;
        }
        bool SetParam(string name, string value, ParserParamType type = ParserParamType.PT_STRING)
        {
            logger.Trace($"Setting parser parameter [{name}] to [{value}] in section [{type}].");
            if (ParserApi.SetParam(parserHandle, type, name, value))
                return true;

            logger.Error($"Failed to set [{name}] to [{value}] in section [{type}].");
            return false;
        }
        bool SetPageLimit()
        {
            if (ParserApi.SetPageLimit(parserHandle, pageCountLimit))
                return true;

            logger.Error("Failed to set page limit.");
            return false;
        }
        void Flush()
        {
            ParserApi.FlushData(parserHandle);
        }
        void WriteJobLanguages()
        {
            logger.Debug("Getting parsed job languages.");

            var languagesCount = ParserApi.GetPrintingLanguagesCount(parserHandle);
            var languages = new List<JobLanguage>();
            // Each index below the native count is read as a JobLanguage value, and only languages
            // the parser marks as used are kept. Their weight is only logged.
            for (int i = 0; i < languagesCount; i++)
            {
                bool used = false;
                double weight = 0;
                ParserApi.GetPrintingLanguageInfo(parserHandle, i, ref used, ref weight);
                if (used)
                {
                    logger.Trace($"Found job language [{(JobLanguage) i}({weight})].");
                    languages.Add((JobLanguage) i);
                }
            }

            // Two used languages A and B give the line "Printing Languages:A B"; if none were
            // used, only the prefix is written.
            output.WriteLine("Printing Languages:" + string.Join(" ", languages));
        }
        void WriteJobPages()
        {
            // One PageProperties object is refilled by each native call, so each line is written
            // before the next call overwrites it. A zero iterator means there are no more pages.
            var pageProperties = new PageProperties();

            var pageIterator = ParserApi.GetFirstPageProperties(parserHandle, pageProperties);
            while (pageIterator != IntPtr.Zero)
            {
                logger.Trace($"Page=[{pageProperties}].");
                output.WriteLine(pageProperties);
                pageIterator = ParserApi.GetNextPageProperties(parserHandle, pageIterator, pageProperties);
            }
        }
        void FreeCairoStaticSharedMemory()
        {
            try
            {
                logger.Debug("Freeing static data memory at the end of rendering.");
                ParserApi.FreeStaticSharedData();
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Failed to free static data memory at the end of rendering.");
            }
        }
        /// <summary>
        /// Input and output are disposed on every call. The handle is closed only once, because
        /// zeroing it makes a second Dispose skip ParserClose.
        /// </summary>
        public void Dispose()
        {
            input?.Dispose();
            output?.Dispose();
            if (parserHandle == IntPtr.Zero)
                return;

            ParserApi.ParserClose(parserHandle);
            parserHandle = IntPtr.Zero;
        }
    }
}
