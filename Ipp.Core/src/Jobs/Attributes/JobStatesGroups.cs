using System.Collections.Generic;

namespace Ipp.Core.Jobs.Attributes {
    /// <summary>
    /// Every read returns a new list, so callers may change what they get without affecting later
    /// reads; a JobState listed in neither group belongs to neither.
    /// </summary>
    public static class JobStatesGroups {
        public static System.Collections.Generic.IEnumerable<Ipp.Core.Jobs.Enums.JobState> CompletedStates {
            get {
                return new List<Enums.JobState>(){
                    Ipp.Core.Jobs.Enums.JobState.Aborted,
                    Ipp.Core.Jobs.Enums.JobState.Canceled,
                    Ipp.Core.Jobs.Enums.JobState.Completed
                };
            }
        }

        public static System.Collections.Generic.IEnumerable<Ipp.Core.Jobs.Enums.JobState> NotCompletedStates {
            get {
                return new List<Enums.JobState>(){
                    Ipp.Core.Jobs.Enums.JobState.Processing,
                    Ipp.Core.Jobs.Enums.JobState.ProcessingStopped,
                    Ipp.Core.Jobs.Enums.JobState.Pending,
                    Ipp.Core.Jobs.Enums.JobState.PendingHeld
                };
            }
        }
    }
}
