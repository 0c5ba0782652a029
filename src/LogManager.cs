/*
 * Writes each log line to the console as a timestamp, level, source and message; Error appends the
 * exception's string form.
 */
using System;

namespace Velneto.RISr2.Lib.LogWriter {
    public static class LogManager {
        public static void Debug(string source, string message) {
            Write("DEBUG", source, message);
        }

        public static void Warn(string source, string message) {
            Write("WARN", source, message);
        }

        public static void Error(string source, string message, Exception e) {
            Write("ERROR", source, message + ": " + e);
        }

        private static void Write(string level, string source, string message) {
            // The "O" format gives a round-trip ISO 8601 timestamp that includes the local offset.
            Console.WriteLine("{0:O} {1} {2} {3}", DateTime.Now, level, source, message);
        }
    }
}
