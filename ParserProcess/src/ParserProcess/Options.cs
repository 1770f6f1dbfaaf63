/*
 * Turns the process's command-line arguments into an immutable set of rendering options. Four
 * arguments give a non-preview run; six give a preview run that also carries the job id and the
 * folder where the image is written.
 */
using System;

namespace ParserProcess
{
    class Options
    {
        public readonly Guid ActivityId;
        public readonly bool IsPreviewMode;
        public readonly int RenderingResolution;
        public readonly bool IsRenderedViaGhostScript;
        public readonly bool EnableGrayscaleRendering;
        public readonly Guid? JobId;
        public readonly string JobStorePath;

        private Options(Guid activityId, bool isPreviewMode, int renderingResolution, bool isRenderedViaGhostScript, bool enableGrayscaleRendering = false, Guid? jobId = default(Guid?), string jobStorePath = null)
        {
            ActivityId = activityId;
            IsPreviewMode = isPreviewMode;
            RenderingResolution = renderingResolution;
            IsRenderedViaGhostScript = isRenderedViaGhostScript;
            EnableGrayscaleRendering = enableGrayscaleRendering;
            JobId = jobId;
            JobStorePath = jobStorePath;
        }

        public static Options Parse(string[] args)
        {
            // Any other count, including 5, throws before anything is parsed.
            if (args.Length != 4 && args.Length != 6)
            {
                throw new ArgumentException($"Incorrect count of arguments [{args.Length}].");
            }

            // Only the activity id is parsed without trimming.
            if (!Guid.TryParse(args[0], out Guid activityId))
                throw new ArgumentException("Failed to parse activity ID [" + args[0] + "].");
            if (!int.TryParse(args[1].Trim(), out int renderingResolution))
                throw new ArgumentException("Failed to parse rendering resolution [" + args[1] + "].");

            // bool.Parse accepts only true or false, ignoring case, and throws a FormatException
            // on anything else, such as 1.
            var isRenderedViaGhostScript = bool.Parse(args[2].Trim());
            var enableGrayscaleRendering = bool.Parse(args[3].Trim());

            // For example, "G 300 false true" gives a non-preview job at resolution 300, not
            // rendered via GhostScript, with grayscale forced.
            if (args.Length == 4)
            {
                return new Options(activityId, isPreviewMode: false, renderingResolution,
                    isRenderedViaGhostScript, enableGrayscaleRendering);
            }

            if (!Guid.TryParse(args[4].Trim(), out Guid jobId))
                throw new ArgumentException("Failed to parse job guid [" + args[4] + "].");
            var jobStorePath = args[5].Trim();

            return new Options(activityId, isPreviewMode: true, renderingResolution,
                isRenderedViaGhostScript, enableGrayscaleRendering, jobId, jobStorePath);
        }
    }
}
