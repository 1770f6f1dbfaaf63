namespace Ipp.Core.Extensions {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    public static class StatusCodeExtensions {
        /// <summary>
        /// Built once per process and only read afterwards.
        /// </summary>
        private static readonly HashSet<StatusCode> successfulCodes = new HashSet<StatusCode>(){
            StatusCode.SuccessfulOk,
            StatusCode.SuccessfulOkButCancelSubscription,
            StatusCode.SuccessfulOkConflictingAttributes,
            StatusCode.SuccessfulOkEventsComplete,
            StatusCode.SuccessfulOkIgnoredNotifications,
            StatusCode.SuccessfulOkIgnoredOrSubstitutedAttributes,
            StatusCode.SuccessfulOkIgnoredSubscriptions,
            StatusCode.SuccessfulOkTooManyEvents
        };

        /// <summary>
        /// A membership test against the fixed set above; any other StatusCode value counts as not
        /// successful.
        /// </summary>
        public static bool IsSuccessful(this StatusCode statusCode) {
            return successfulCodes.Contains(statusCode);
        }
    }
}
