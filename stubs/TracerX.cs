// Stand-in for the TracerX logging library, which is not served here. It holds only the members that
// OCREngine calls. Fatal writes the message to the console, the debug output and the event log that was
// handed in, each where its level lets a fatal message through. It writes no binary log file.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace TracerX
{
    /// <summary>
    /// A message passes an output when its level is at or below the output's level; Off lets none pass.
    /// </summary>
    public enum TraceLevel
    {
        Undefined,
        Off,
        Fatal,
        Error,
        Warn,
        Info,
        Debug,
        Verbose
    }

    public class Logger
    {
        private static readonly Dictionary<string, Logger> loggers = new Dictionary<string, Logger>();

        public static readonly Logger Root = new Logger("Root");

        private Logger(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public TraceLevel BinaryFileTraceLevel { get; set; }

        public TraceLevel ConsoleTraceLevel { get; set; }

        public TraceLevel DebugTraceLevel { get; set; }

        public TraceLevel EventLogTraceLevel { get; set; }

        public static class EventLogging
        {
            public static EventLog EventLog { get; set; }
        }

        /// <summary>
        /// Named loggers take their output levels from Root.
        /// </summary>
        public static Logger GetLogger(string name)
        {
            lock (loggers)
            {
                Logger logger;
                if (!loggers.TryGetValue(name, out logger))
                {
                    logger = new Logger(name);
                    loggers.Add(name, logger);
                }
                return logger;
            }
        }

        public void Fatal(object message)
        {
            string text = string.Format("{0} Fatal {1}: {2}", DateTime.Now.ToString("s"), Name, message);
            if (Passes(Root.ConsoleTraceLevel, TraceLevel.Fatal))
            {
                Console.WriteLine(text);
            }
            if (Passes(Root.DebugTraceLevel, TraceLevel.Fatal))
            {
                System.Diagnostics.Debug.WriteLine(text);
            }
            if (Passes(Root.EventLogTraceLevel, TraceLevel.Fatal) && EventLogging.EventLog != null)
            {
                EventLogging.EventLog.WriteEntry(string.Format("{0}: {1}", Name, message), EventLogEntryType.Error);
            }
        }

        private static bool Passes(TraceLevel outputLevel, TraceLevel messageLevel)
        {
            return outputLevel > TraceLevel.Off && messageLevel <= outputLevel;
        }
    }
}
