using System;

namespace Container
{
    /// <summary>
    /// Maps the exceptions a program knows to messages for the user.
    /// </summary>
    public abstract class BackupExceptionDetector
    {
        public abstract bool TryGetFriendlyMessage(Exception ex, out string message);
    }
}
