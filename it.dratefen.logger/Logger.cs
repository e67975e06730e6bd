using System;
using System.Text;

namespace it.dratefen.logger
{
    /// <summary>Livello di una riga di log.</summary>
    public enum LogLevel
    {
        TRACE,
        INFORMATION,
        WARNING,
        ERROR,
    }

    /// <summary>
    /// Log del processo: ogni riga ha data, ora e livello, resta in memoria fino a
    /// <see cref="Clear"/> (chi la scarica su file la legge con <see cref="ToText"/>
    /// e poi toglie solo il testo letto)
    /// e va anche sulla console. Thread-safe.
    /// </summary>
    public static class Logger
    {
        //  Il nome breve del livello nella riga.
        private static readonly string[] LEVEL_NAMES = { "TRACE", "INFO", "WARN", "ERROR" };

        private static readonly object sync = new object();
        private static readonly StringBuilder lines = new StringBuilder();

        public static void Add(LogLevel level, string text, Exception exception = null)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + LEVEL_NAMES[(int)level] + "] " + text;
            if (exception != null)
            {
                line += " | " + exception.Message;
            }
            lock (sync)
            {
                lines.Append(line).Append(Environment.NewLine);
                Console.WriteLine(line);
            }
        }

        public static string ToText()
        {
            lock (sync)
            {
                return lines.ToString();
            }
        }

        public static void Clear(int length)
        {
            lock (sync)
            {
                lines.Remove(0, length);
            }
        }
    }
}
