using System;

namespace SelveNor
{
    /// <summary>
    /// Which received messages a download asks for: those of the last hours, or those sent after
    /// a date.
    /// </summary>
    public struct MessageRequestFilter
    {
        public int? LastHours { get; set; }

        public DateTime? SinceDate { get; set; }

        public bool HasValue => LastHours.HasValue || SinceDate.HasValue;
    }
}
