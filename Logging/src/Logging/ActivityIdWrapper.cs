/*
 * Pairs a payload with an activity id so both travel together.
 */
using System;

namespace Logging
{
    public class ActivityIdWrapper<T>
    {
        public Guid ActivityId;
        public T Payload;
    }
}
