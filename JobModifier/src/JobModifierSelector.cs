/*
 * A Castle typed-factory selector that picks which job modifier class to build from a factory
 * call's arguments. Only calls with three arguments are inspected. A PrintRequest3D gets
 * JobModifier3D. A PrintRequest with a Job is checked in order: the V3d driver gets the Hcprender
 * modifier, a job including PDF gets the PDF modifier, and a job needing finishing options in a
 * parser-supported, parsable language gets the parser-based modifier. Any other PrintRequest gets
 * the plain JobModifier, and all other calls fall back to the default selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Castle.Facilities.TypedFactory;
using Contracts;

namespace JobModifier
{
    public class JobModifierSelector : DefaultTypedFactoryComponentSelector
    {
        protected override Type GetComponentType(MethodInfo method, object[] arguments)
        {
            if (arguments.Length != 3)
                return base.GetComponentType(method, arguments);

            switch (arguments[0])
            {
                case PrintRequest3D _:
                    return typeof(JobModifier3D);
                case PrintRequest printRequest:
                    // Without a Job as the second argument there is no language or driver to
                    // inspect, so the plain modifier is used.
                    if (!(arguments[1] is Job job))
                        return typeof(JobModifier);

                    if (job.JobInfo.Driver == Driver.V3d)
                        return typeof(JobModifierHcprender);

                    var jobLanguages = job.JobInfo.JobLanguages;

                    // PDF takes precedence even when the job also lists a parser-supported
                    // language.
                    if (jobLanguages.Contains(JobLanguage.Pdf))
                        return typeof(PdfJobModifier);

                    var parserJobLanguages = jobLanguages.Intersect(parserSupportedLanguagesForModification);

                    if (PclXpsModificationNeeded(printRequest) && parserJobLanguages.Any() && job.JobInfo.IsParsable)
                        return typeof(PclXpsJobModifier);

                    return typeof(JobModifier);
            }

            return base.GetComponentType(method, arguments);
        }

        /// <summary>
        /// This is true when any option the parser-based modifier applies is requested. For
        /// example, a duplex side alone makes it true.
        /// </summary>
        private bool PclXpsModificationNeeded(PrintRequest printRequest)
        {
            var finishingOptions = printRequest.PrintJob.FinishingOptions;
            return finishingOptions.ForceBw ||
                   finishingOptions.Side != SideFinishingOption.Simplex ||
                   finishingOptions.Watermark != null ||
                   finishingOptions.CopiesCount != null;
        }

        private readonly List<JobLanguage> parserSupportedLanguagesForModification = new List<JobLanguage>
        {
            JobLanguage.Pclxl,
            JobLanguage.Pcl,
            JobLanguage.Xps,
            JobLanguage.Oxps,
            JobLanguage.Text
        };
    }
}
