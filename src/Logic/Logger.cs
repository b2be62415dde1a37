/*
 * Writes timestamped log lines to the MainLogic console callback and, once Init has opened it, to
 * an append-only file in the working directory. Log filters messages against the debug level from
 * the local settings, except ALWAYS_LOG messages, which pass unconditionally. Shutdown closes the
 * file, after which messages only reach the console.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LanraRia
{
    static class Logger
    {
        public enum DEBUGLEVEL
        {
            ALWAYS_LOG = -1,
            MIN = 0,
            MED = 1,
            MAX = 2
        }

        private const string LOGFILE = "./fw_launcher.log";

        private static List<string> _log = new List<string>();
        private static StreamWriter _wLog = null;

        public static void Init()
        {
            try
            {
                _wLog = File.AppendText(LOGFILE);
            }
            catch (Exception ex)
            {
                _wLog = null;
                Log(ex.Message);
            }
        }

        public static void Shutdown()
        {
            if (_wLog != null)
                _wLog.Close();

            _wLog = null;
        }

        /// <summary>
        /// Appends a message to the log list/file and 
        /// calls the MainLogic to also show it on the console
        /// </summary>
        /// <param name="logMessage"></param>
        /// <param name="debugLevel"></param>
        public static void Log(string logMessage, DEBUGLEVEL debugLevel = DEBUGLEVEL.MED)
        {
            // The short-circuit lets ALWAYS_LOG skip reading the settings, so it works before they
            // are loaded. Otherwise, with DebugLevel 1, MIN and MED pass and MAX is dropped.
            if (debugLevel == DEBUGLEVEL.ALWAYS_LOG || debugLevel <= (DEBUGLEVEL)Data.Settings.LocalModSettings.LauncherSettings.DebugLevel)
            {
                // Log to console
                var consoleMsg = String.Format("[{1} {0}]: {2}", DateTime.Now.ToLongTimeString(),
                                                    DateTime.Now.ToShortDateString(), logMessage);

                // Only MIN messages also pass their raw text as the second argument; all others
                // pass null.
                MainLogic.LogMsgCB(consoleMsg, debugLevel == DEBUGLEVEL.MIN ? logMessage : null);

                // Log to log file
                if (_wLog != null)
                {
                    _wLog.WriteLine(consoleMsg);
                    // Flushing each line keeps the file current even if the process ends without
                    // Shutdown.
                    _wLog.Flush();
                }
            }
        }
    }
}
