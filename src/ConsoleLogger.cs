/*
 * Writes timestamped console lines with a coloured symbol for each severity level. Each level
 * method goes through Write, which holds the shared lock like Header does. Exception calls Error
 * twice, so another thread's line can fall between its two lines.
 */
using System;

namespace DormeLor
{
    public static class ConsoleLogger
    {
        /// <summary>
        /// Console colour is process-wide state, so setting a colour and writing with it must
        /// happen under one lock.
        /// </summary>
        private static readonly object _lock = new object();

        public static void Ok(string message)
        {
            Write(message, ConsoleColor.Green, "✓");
        }

        public static void Info(string message)
        {
            Write(message, ConsoleColor.Cyan, "●");
        }

        public static void Warn(string message)
        {
            Write(message, ConsoleColor.Yellow, "⚠");
        }

        public static void Error(string message)
        {
            Write(message, ConsoleColor.Red, "✗");
        }

        /// <summary>Vypíše zprávu výjimky s kontextem; vnořená výjimka jde na další řádek.</summary>
        public static void Exception(string context, System.Exception ex)
        {
            Error($"{context}: {ex.Message}");

            if (ex.InnerException != null)
            {
                Error($"  └ {ex.InnerException.Message}");
            }
        }

        public static void Alarm(string message)
        {
            Write(message, ConsoleColor.Magenta, "🔔");
        }

        public static void Debug(string message)
        {
            Write(message, ConsoleColor.DarkGray, "◌");
        }

        public static void Header(string message)
        {
            lock (_lock)
            {
                Console.ForegroundColor = ConsoleColor.DarkCyan;
                Console.WriteLine();
                Console.WriteLine($"  {message}");
                // The rule is the message length plus two, capped at 60: a 10-character message
                // gives 12 dashes.
                Console.WriteLine($"  {new string('─', Math.Min(message.Length + 2, 60))}");
                Console.ResetColor();
            }
        }

        private static void Write(string message, ConsoleColor color, string prefix)
        {
            lock (_lock)
            {
                // The timestamp is always dark gray; the level colour covers only the prefix
                // symbol.
                Console.ForegroundColor = ConsoleColor.DarkGray;
                Console.Write($"[{DateTime.Now:HH:mm:ss}] ");
                Console.ForegroundColor = color;
                Console.Write($"{prefix} ");
                // Resetting before the message prints it in the default colour.
                Console.ResetColor();
                Console.WriteLine(message);
            }
        }
    }
}
