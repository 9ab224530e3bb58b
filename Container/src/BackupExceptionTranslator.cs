/*
 * Turns an exception into a message for the user through an optional BackupExceptionDetector;
 * without a detector, or when the detector knows no message, TryTranslate returns false.
 */
using System;

namespace Container
{
    public class BackupExceptionTranslator
    {
        private BackupExceptionDetector customDetector = null;

        /// <summary>
        /// customDetector may be null: then no exception is translated.
        /// </summary>
        public BackupExceptionTranslator(BackupExceptionDetector customDetector)
        {
            this.customDetector = customDetector;
        }

        public bool TryTranslate(Exception ex, out string friendlyMessage)
        {
            friendlyMessage = string.Empty;

            // With no detector, friendlyMessage stays the empty string; otherwise the detector
            // sets it.
            return this.customDetector != null && this.customDetector.TryGetFriendlyMessage(ex, out friendlyMessage);
        }
    }
}
