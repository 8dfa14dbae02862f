// Stands in for Sitecore: its log writes each entry as one line on standard output.
using System;

namespace Sitecore.Diagnostics
{
    public static class Log
    {
        public static void Info(string message, object owner)
        {
            Write("INFO", message);
        }

        public static void Warn(string message, object owner)
        {
            Write("WARN", message);
        }

        public static void Error(string message, object owner)
        {
            Write("ERROR", message);
        }

        public static void Error(string message, Exception exception, object owner)
        {
            Write("ERROR", $"{message} Exception: {exception.Message}");
        }

        private static void Write(string level, string message)
        {
            Console.Out.WriteLine($"{level} {message}");
        }
    }
}
