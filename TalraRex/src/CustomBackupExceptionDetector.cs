/*
 * Turns a NoBrowserInputException into a prompt for the user and reports any other exception as
 * not recognized.
 */
using System;

namespace TalraRex
{
    using Container;

    class CustomBackupExceptionDetector : BackupExceptionDetector
    {
        public override bool TryGetFriendlyMessage(Exception ex, out string message)
        {
            bool found = true;
            // When false is returned, message is empty, not null.
            message = string.Empty;

            if (ex is NoBrowserInputException)
            {
                message = "Please input your credentials on opened web page.";
            }

            else
                found = false;

            return found;
        }
    }
}
