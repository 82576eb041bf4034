/*
 * Each public method only picks a level tag and hands the text to write, which does all the file
 * work under one lock. The exception overload puts the exception's text on a new line.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace CourierUpdater
{
    /// <summary>
    /// Журнал утилиты: строки с отметкой времени в logs/updater.log каталога программы
    /// </summary>
    public static class RennefenLogger
    {
        private static readonly object sync = new object();

        public static void info(string message)
        {
            write("INFO", message);
        }

        public static void warn(string message)
        {
            write("WARN", message);
        }

        public static void error(string message)
        {
            write("ERROR", message);
        }

        public static void error(string message, Exception e)
        {
            write("ERROR", message + "\r\n" + e);
        }

        private static void write(string level, string message)
        {
            // The lock keeps lines from different threads whole. The folder is created on each
            // call if it is missing, and the file is opened, appended and closed for each line, so
            // no handle stays open.
            lock (sync)
            {
                string dir = Path.Combine(Application.StartupPath, "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "updater.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message + "\r\n", Encoding.UTF8);
            }
        }
    }
}
