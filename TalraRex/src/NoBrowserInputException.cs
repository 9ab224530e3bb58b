/*
 * Exception the detector turns into a prompt to enter credentials.
 */
using System;

namespace TalraRex
{
    public class NoBrowserInputException : Exception
    {
        public NoBrowserInputException(string message)
            : base(message)
        {
        }
    }
}
