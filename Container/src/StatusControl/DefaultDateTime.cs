using System;

namespace Container.StatusControl
{
    public static class DefaultDateTime
    {
        /// <summary>
        /// The "not yet" time, earlier than any now.
        /// </summary>
        public static readonly DateTime Value = DateTime.MinValue;
    }
}
