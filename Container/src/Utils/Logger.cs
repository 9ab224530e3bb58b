using System;

namespace Utils
{
    /// <summary>
    /// Writes one line per entry, with time and level, to standard error. The message is formatted
    /// only when arguments are given, so a message without arguments may hold braces.
    /// </summary>
    public static class Logger
    {
        public static void Trace(string format, params object[] args)
        {
            Write("TRACE", format, args);
        }

        public static void Warn(string format, params object[] args)
        {
            Write("WARN", format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        private static void Write(string level, string format, object[] args)
        {
            string message = (args != null && args.Length > 0) ? String.Format(format, args) : format;
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, message);
        }
    }
}
