/*
 * Filters messages by level against two thresholds and appends those that pass, with a timestamp,
 * to a log file in the application folder. Log decides whether a message is written and adds an
 * "ERROR: " prefix to error-level messages. LogMessage opens, writes and closes the file for each
 * message, so no handle is held between calls. The two thresholds are shared static state, set
 * through properties that clamp them.
 */
using System;
using System.IO;

namespace Priridex.Logging
{
    public static class LogManager
    {
        private static LoggingLevel curLoggingLevel;    // Actual logging level
        private static LoggingLevel minLoggingLevel;    // Minimum override level

        public static LoggingLevel CurrentLoggingLevel
        {
            get { return LogManager.curLoggingLevel; }
            set
            {
                // Any value below LOG_ERROR is stored as LOG_ERROR, so once this setter has run,
                // the threshold always lets error-level messages through.
                if (value < LoggingLevel.LOG_ERROR)
                {
                    LogManager.curLoggingLevel = LoggingLevel.LOG_ERROR;
                }
                else
                {
                    LogManager.curLoggingLevel = value;
                }
            }
        }
        public static LoggingLevel MinimumLoggingLevel
        {
            get { return LogManager.minLoggingLevel; }
            set
            {
                if (value < LoggingLevel.LOG_ERROR)
                {
                    LogManager.minLoggingLevel = LoggingLevel.LOG_ERROR;
                }
                else
                {
                    LogManager.minLoggingLevel = value;
                }
            }
        }


        public static void Log(LoggingLevel logLevel, String message)
        {
            if (logLevel != LoggingLevel.LOG_NONE)
            {
                // Either threshold is enough: with the current level at LOG_ERROR and the minimum
                // set higher, messages up to the minimum still pass.
                if ((logLevel <= curLoggingLevel) || (logLevel <= minLoggingLevel))
                {
                    if (logLevel == LoggingLevel.LOG_ERROR)
                    {
                        LogMessage("ERROR: "+message);
                    }
                    else
                    {
                        LogMessage(message);
                    }
                }
            }
        }

        private static void LogMessage(String message)
        {
            // Any failure is swallowed, including the fallback file also failing, so logging never
            // throws into the caller and that message is lost.
            try
            {
                StreamWriter sw;
                try
                {
                    // Append mode (second argument true) keeps earlier entries. An IOException
                    // here, such as the file being held open elsewhere, switches to the "_2.log"
                    // file beside it.
                    sw = new StreamWriter(Path.Combine(AppController.ApplicationFolder, AppController.RunningAppName + ".log"), true);
                }
                catch (IOException)
                {
                    sw = new StreamWriter(Path.Combine(AppController.ApplicationFolder, AppController.RunningAppName+"_2.log"), true);
                }
                // Null or empty messages are written without a timestamp.
                if (!String.IsNullOrEmpty(message))
                {
                    message = DateTime.Now + " " + message;
                }
                sw.WriteLine(message);
                sw.Flush();
                sw.Close();
            }
            catch (Exception)
            {
                // Too bad, oh well , game over....
            }
        }
    }
}
