/*
 * Writes a format string and its arguments to standard output.
 */
using System;

namespace SMUtilities
{
    public static class SMLogging
    {
        public static void Log(String format, Object[] args)
        {
            Console.WriteLine(format, args);
        }
    }
}
