using System;
using System.IO;

namespace BriveriaWin32API
{
    /// <summary>
    /// Writes the program's log lines (time, class, method, message) into one file.
    /// The levels are a bit mask: 1 info, 2 trace, -1 all of them.
    /// Nothing is written before init, nor for a level that is not enabled.
    /// </summary>
    public static class Logger
    {
        public const int LEVEL_INFO = 1;
        public const int LEVEL_TRACE = 2;

        private static readonly object g_Lock = new object();
        private static StreamWriter g_Writer = null;
        private static int g_EnabledLevels = 0;

        public static void init(string name, string directory)
        {
            lock (g_Lock)
            {
                try
                {
                    close();
                    Directory.CreateDirectory(directory);
                    g_Writer = new StreamWriter(Path.Combine(directory, name + ".log"), true);
                    g_Writer.AutoFlush = true;
                }
                catch (Exception ex)
                {
                    g_Writer = null;
                }
            }
        }

        public static void enable(int levels)
        {
            lock (g_Lock)
            {
                g_EnabledLevels |= levels;
            }
        }

        public static void disable(int levels)
        {
            lock (g_Lock)
            {
                g_EnabledLevels &= ~levels;
            }
        }

        public static void close()
        {
            lock (g_Lock)
            {
                if (g_Writer != null)
                {
                    g_Writer.Close();
                }
                g_Writer = null;
            }
        }

        public static void log_info(string message, string className, string methodName)
        {
            write(LEVEL_INFO, "INFO", message, className, methodName);
        }

        public static void log_trace(string message, string className, string methodName)
        {
            write(LEVEL_TRACE, "TRACE", message, className, methodName);
        }

        private static void write(int level, string levelName, string message, string className, string methodName)
        {
            lock (g_Lock)
            {
                if (g_Writer == null || (g_EnabledLevels & level) == 0)
                    return;
                try
                {
                    g_Writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}.{3} : {4}", DateTime.Now, levelName, className, methodName, message);
                }
                catch (Exception ex)
                {
                }
            }
        }
    }
}
