namespace Alsaren.Infrastructure {
    using System;

    /// <summary>
    /// Writes each message as one line to standard error.
    /// </summary>
    public static class Logger {
        public static void ForceWriteLine(string format, params object[] args) {
            Console.Error.WriteLine(format, args);
        }

        public static void WriteLineError(string format, params object[] args) {
            Console.Error.WriteLine(format, args);
        }
    }
}
