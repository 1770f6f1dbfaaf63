using System;

namespace Ipp.Core.Jobs {
    /// <summary>
    /// Either end may be null; ToString prints a null end as empty brackets, giving for example
    /// First=[3], Last=[].
    /// </summary>
    public class Range {
        public readonly Int32? First;
        public readonly Int32? Last;

        public Range(Int32? first, Int32? last) {
            First = first;
            Last = last;
        }

        public override string ToString() {
            return String.Format("First=[{0}], Last=[{1}]", First, Last);
        }
    }
}
