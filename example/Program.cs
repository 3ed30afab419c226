using System;

namespace MelviRix.Log.Example
{
    /// <summary>
    /// The library's example: logs a few entries to the folder given as the first argument.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // Settings come before the first access to Instance, which creates the folder.
            LogWriter.SetPath(args[0], "Log.txt");
            LogWriter.SetSoftwareName("Example");
            LogWriter.LogAppendedEvent += appendedLog => Console.WriteLine(appendedLog.GetMessage());

            LogWriter log = LogWriter.Instance;
            log.WriteToLog(EventLogEntryType.Information, "Example started");
            log.WriteToLog(EventLogEntryType.Warning, "Disk space is low");
            log.WriteToLog(EventLogEntryType.Error, "Connection lost");

            log.WriteDebugLog(EventLogEntryType.Information, "Not written: debug mode is off");
            LogWriter.SetMode(true);
            log.WriteDebugLog(EventLogEntryType.Information, "Written: debug mode is on");

            try
            {
                throw new InvalidOperationException("Something failed");
            }
            catch (Exception e)
            {
                log.WriteToLog(e);
            }

            log.FinalizeLog();
        }
    }
}
