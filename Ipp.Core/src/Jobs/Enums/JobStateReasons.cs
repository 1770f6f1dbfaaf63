using System;

namespace Ipp.Core.Jobs.Enums {
    /// <summary>
    /// Static readonly rather than const, so these values cannot be used as switch case labels or
    /// attribute arguments; matching is by string value.
    /// </summary>
    public static class JobStateReasons {
        public static readonly String None = "none";
        public static readonly String JobIncoming = "job-incoming";
        public static readonly String JobDataInsufficient = "job-data-insufficient";
        public static readonly String DocumentAccessError = "document-access-error";
        public static readonly String DocumentFormatError = "document-format-error";
        public static readonly String SubmissionInterrupted = "submission-interrupted";
        public static readonly String JobOutgoing = "job-outgoing";
        public static readonly String JobHoldUntilSpecified = "job-hold-until-specified";
        public static readonly String QueuedInDevice = "queued-in-device";
        public static readonly String JobCompletedSuccessfully = "job-completed-successfully";
        public static readonly String JobCanceledByUser = "job-canceled-by-user";
        public static readonly String JobAbortedBySystem = "aborted-by-system";
    }
}
