using System;
using System.IO;

namespace NorvovanCamsHandle
{
    public static class Utils
    {
        private static readonly object logLock = new object();

        /// <summary>
        /// Writes a timestamped "[tag] message" line to the console and appends it to plugin.log in
        /// the application directory. Connections log from several threads, so writes are locked.
        /// </summary>
        public static void LOG(string tag, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + tag + "] " + message;
            lock (logLock)
            {
                Console.WriteLine(line);
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin.log"), line + Environment.NewLine);
            }
        }

        public static void OSVersion(string name)
        {
            LOG("OSVersion", "Windows " + name);
        }
    }
}
